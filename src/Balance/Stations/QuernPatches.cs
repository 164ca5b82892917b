/*
 * Harmony patches that put the vanilla quern under the owned-station rules. Interaction goes
 * through StationRules.AllowInteract, and a broken quern reports a grind speed of zero. Every
 * grindInput call that actually uses up input wears the station once. The wear patch pairs a
 * prefix and a postfix through Harmony's __state, which carries the input stack size across the
 * original call.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

[HarmonyPatch]
public static class QuernPatches
{
    // Using a quern is subject to owning the station.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockQuern), nameof(BlockQuern.OnBlockInteractStart))]
    public static bool OnInteract(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel,
        ref bool __result
    )
    {
        // Let the vanilla block deal with its own interactions.
        if (blockSel == null) return true;

        var station = StationRules.Get(world, blockSel.Position);

        // A broken quern still lets through interactions on every selection box except index 1.
        if (!StationRules.AllowInteract(station, byPlayer, blockSel.SelectionBoxIndex != 1))
        {
            __result = false;
            return false;
        }

        return true;
    }

    // A broken quern does not grind.
    [HarmonyPostfix]
    [HarmonyPatch(typeof(BlockEntityQuern), nameof(BlockEntityQuern.GrindSpeed), MethodType.Getter)]
    public static void GrindSpeed(
        BlockEntityQuern __instance,
        ref float __result
    )
    {
        // A quern that is already at zero speed is left alone.
        if (__result <= 0) return;

        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        if (station != null && station.Broken)
            __result = 0;
    }

    // Each item ground wears the quern.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityQuern), "grindInput")]
    public static void BeforeGrind(BlockEntityQuern __instance, out int __state)
    {
        __state = __instance.InputSlot.StackSize;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BlockEntityQuern), "grindInput")]
    public static void AfterGrind(
        BlockEntityQuern __instance,
        int ___quantityPlayersGrinding,
        Dictionary<string, long> ___playersGrinding,
        int __state
    )
    {
        // Nothing is worn when the stack did not shrink, for example 5 before and 5 after.
        if (__instance.InputSlot.StackSize >= __state) return;

        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        if (station == null) return;

        // With no players grinding, the wear counts as automated and ownership depends on
        // OwnerNearby; otherwise it is enough that any grinding player's UID belongs to the owner.
        bool automated = ___quantityPlayersGrinding == 0;

        bool owner = automated
            ? station.OwnerNearby
            : ___playersGrinding.Keys.Any(station.IsOwner);

        station.Wear(automated, owner);
    }
}
