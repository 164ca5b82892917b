/*
 * Patches the bellows' Interact so that pumping follows the owned-station rules and is refused on
 * a broken station. The station is worn after each pump that the original reports as successful.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

[HarmonyPatch]
public static class BellowsPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityBellows), nameof(BlockEntityBellows.Interact))]
    public static bool OnPump(BlockEntityBellows __instance, IPlayer byPlayer, ref bool __result)
    {
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        if (!StationRules.AllowInteract(station, byPlayer, allowedWhenBroken: false))
        {
            __result = false;
            return false;
        }

        return true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BlockEntityBellows), nameof(BlockEntityBellows.Interact))]
    public static void Pumped(
        BlockEntityBellows __instance,
        IPlayer byPlayer,
        bool __result
    )
    {
        // Only a successful pump by a known player wears the station, and the owner check uses
        // that player's UID.
        if (!__result || byPlayer == null) return;

        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        station?.Wear(automated: false, station.IsOwner(byPlayer.PlayerUID));
    }
}
