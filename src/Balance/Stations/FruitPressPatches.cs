/*
 * Harmony prefixes that hold the fruit press to the owned-station rules, both for block
 * interaction and for the screw packets that clients send. The press is worn once when a screw run
 * starts on mash that still holds juice.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.GameContent;
using Vintagestory.Server;

namespace IxdeTo.Balance.Stations;

[HarmonyPatch]
public static class FruitPressPatches
{
    /// <summary>
    /// Only these two packet ids are checked; any other id runs the original unchanged.
    /// </summary>
    const int ScrewStartPacket = 1002;
    const int ScrewContinuePacket = 1004;

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityFruitPress), nameof(BlockEntityFruitPress.OnBlockInteractStart))]
    public static bool OnInteract(
        BlockEntityFruitPress __instance,
        IPlayer byPlayer,
        EnumFruitPressSection section,
        ref bool __result
    )
    {
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        // Unscrewing and empty-handed use still work on a broken press.
        bool harmlessUse = section == EnumFruitPressSection.Screw
            ? __instance.CanUnscrew
            : byPlayer.InventoryManager.ActiveHotbarSlot.Empty;

        // harmlessUse is passed as allowedWhenBroken, so a broken press refuses screw use when it
        // cannot unscrew, and refuses any use with an item in hand.
        if (!StationRules.AllowInteract(station, byPlayer, harmlessUse))
        {
            __result = false;
            return false;
        }

        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityFruitPress), nameof(BlockEntityFruitPress.OnReceivedClientPacket))]
    public static bool OnPacket(
        BlockEntityFruitPress __instance,
        IPlayer fromPlayer,
        int packetid
    )
    {
        switch (packetid)
        {
            case ScrewStartPacket:
            case ScrewContinuePacket:
                break;

            default:
                return true;
        }

        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        // Without a station behavior or a sending player, the packet is handled as normal.
        if (station == null || fromPlayer == null) return true;

        // TryUse is asked first; a refused use or a broken press drops the packet.
        if (!station.TryUse(fromPlayer) || station.Broken) return false;

        // Starting the screw on mash that still holds juice wears the press once.
        if (packetid == ScrewStartPacket && HasJuice(__instance))
            station.Wear(automated: false, station.IsOwner(fromPlayer.PlayerUID));

        return true;
    }

    static bool HasJuice(BlockEntityFruitPress press)
    {
        if (press.MashSlot.Empty) return false;

        // The remaining juice is read from a non-public property by name. If that property is
        // missing or is not a double, HasJuice returns false, and 0.01 litres or less counts as
        // dry.
        var left = Traverse.Create(press).Property("juiceableLitresLeft").GetValue();

        return left is double juice && juice > 0.01;
    }
}
