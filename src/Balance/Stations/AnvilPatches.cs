/*
 * Harmony patches that put the vanilla anvil under the owned-station rules. Block interaction,
 * use-over, client packets and helve hammer hits are all checked, and finishing a work item wears
 * the anvil once. Only plain block interaction can go through on a broken anvil; every other entry
 * point refuses it.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.MathTools;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Stations;

[HarmonyPatch]
public static class AnvilPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockAnvil), nameof(BlockAnvil.OnBlockInteractStart))]
    public static bool OnInteract(
        IWorldAccessor world,
        IPlayer byPlayer,
        BlockSelection blockSel,
        ref bool __result
    )
    {
        // Let the vanilla block deal with its own interactions.
        if (blockSel == null) return true;

        var slot = byPlayer.InventoryManager.ActiveHotbarSlot;

        // True when the player is not sneaking and the held item is not a hammer, an empty hand
        // included. Only then is a broken anvil still usable, so sneaking at it or hammering it is
        // refused.
        bool plainUse = !byPlayer.Entity.Controls.ShiftKey
            && slot.Itemstack?.Collectible.GetTool(slot) != EnumTool.Hammer;

        var station = StationRules.Get(world, blockSel.Position);

        if (!StationRules.AllowInteract(station, byPlayer, allowedWhenBroken: plainUse))
        {
            __result = false;
            return false;
        }

        return true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.OnUseOver), typeof(IPlayer), typeof(Vec3i), typeof(BlockSelection))]
    public static bool OnUseOver(BlockEntityAnvil __instance, IPlayer byPlayer)
    {
        // Returning false skips the original, so the use on the work item does not happen.
        return StationRules.AllowInteract(__instance.GetBehavior<BEBehaviorOwnedStation>(),
                                          byPlayer, allowedWhenBroken: false);
    }

    // Packets from the client are held to the same rules.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.OnReceivedClientPacket))]
    public static bool OnClientPacket(BlockEntityAnvil __instance, IPlayer player)
    {
        return StationRules.AllowInteract(__instance.GetBehavior<BEBehaviorOwnedStation>(),
                                          player, allowedWhenBroken: false);
    }

    // A broken anvil takes no helve hammer hits.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.OnHelveHammerHit))]
    public static bool OnHelveHit(BlockEntityAnvil __instance)
    {
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        if (station != null && station.Broken)
            return false;

        // When the anvil is not broken, HelveHammerPatches.OnHit decides whether the original hit
        // runs.
        return HelveHammerPatches.OnHit(__instance);
    }

    // Finishing a work item wears the anvil once.
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.CheckIfFinished))]
    public static void BeforeFinish(BlockEntityAnvil __instance, out bool __state)
    {
        // Records whether a work item was on the anvil before the check.
        __state = __instance.WorkItemStack != null;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BlockEntityAnvil), nameof(BlockEntityAnvil.CheckIfFinished))]
    public static void AfterFinish(BlockEntityAnvil __instance, IPlayer byPlayer, bool __state)
    {
        // Wear applies only when a work item was there before and is gone afterwards, that is,
        // when the check finished it.
        if (!__state || __instance.WorkItemStack != null) return;

        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();

        if (station == null) return;

        // With no player, the finish counts as automated and ownership falls back to OwnerNearby.
        bool owner = byPlayer == null
            ? station.OwnerNearby
            : station.IsOwner(byPlayer.PlayerUID);

        station.Wear(automated: byPlayer == null, owner);
    }
}
