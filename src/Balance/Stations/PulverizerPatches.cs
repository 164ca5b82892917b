/*
 * Patches the pulverizer's interaction, server tick, mechanical angle and Crush method.
 * Interaction is gated through StationRules.AllowInteract, a broken station skips its tick and
 * holds its angle at zero, and the Crush prefix passes a flag to its postfix. That flag decides
 * whether the crush wears the machine, using whether the owner is nearby.
 */
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// The pulverizer's own rules: a broken one neither works nor turns, and only a crush its
/// pounder can handle wears it. Layered with the ownership gate.
/// </summary>
[HarmonyPatch]
public static class PulverizerPatches
{
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BEPulverizer), "OnInteract")]
    public static bool OnInteract(BEPulverizer __instance, IPlayer byPlayer, ref bool __result)
    {
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();
        // Whether the player's active hotbar slot is empty is passed as the third argument.
        var allowed = StationRules.AllowInteract(station, byPlayer, byPlayer.InventoryManager.ActiveHotbarSlot.Empty);
        if (allowed)
        {
            return true;
        }

        // A refused interaction returns false and skips the original.
        __result = false;
        return false;
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BEPulverizer), "OnServerTick")]
    public static bool Work(BEPulverizer __instance)
    {
        // The tick is skipped only when Broken is true; a machine with no behaviour keeps working.
        return __instance.GetBehavior<BEBehaviorOwnedStation>()?.Broken != true;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BEBehaviorMPBase), "AngleRad", MethodType.Getter)]
    public static void Stalled(BEBehaviorMPBase __instance, ref float __result)
    {
        // The getter belongs to the shared mechanical power base class, so only pulverizer
        // behaviours on a broken station are pinned to angle zero.
        if (__instance is BEBehaviorMPPulverizer
            && __instance.Blockentity.GetBehavior<BEBehaviorOwnedStation>()?.Broken == true)
        {
            __result = 0;
        }
    }

    [HarmonyPrefix]
    [HarmonyPatch(typeof(BEPulverizer), "Crush")]
    public static void BeforeCrush(BEPulverizer __instance, int slot, int capTier, out bool __state)
    {
        var crushed = __instance.Inventory[slot].Itemstack;
        var properties = crushed?.Collectible.GetCrushingProperties(__instance.Api.World, crushed);
        // The flag is true only when the slot's item has crushing properties and its hardness tier
        // is at most capTier. For example, tier 3 against capTier 2 gives false, so that crush
        // causes no wear.
        __state = properties is not null && properties.HardnessTier <= capTier;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BEPulverizer), "Crush")]
    public static void AfterCrush(BEPulverizer __instance, bool __state)
    {
        if (!__state)
        {
            return;
        }

        if (__instance.GetBehavior<BEBehaviorOwnedStation>() is { } station)
        {
            // This is a machine wear, and it passes whether the owner is nearby.
            station.Wear(automated: true, station.OwnerNearby);
        }
    }
}
