/*
 * Patches the helve hammer block and block entity. Interaction is gated by the station rules, and
 * a head added to an empty hammer is reported as an install. On break, the dropped head is
 * replaced by a worn copy or by scrap. Each 25 ms tick parks the hammer in a thread-static field
 * so that OnHit, which receives only the anvil, can find it and apply wear scaled by the metal
 * tier gap. The finalizer clears the field afterwards. A broken hammer also reports a fixed
 * resting angle.
 */
using System.Linq;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;
using Vintagestory.GameContent.Mechanics;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// The helve hammer's own rules: ownership gates its use, a broken one stops striking and rests,
/// and each strike wears it by how far the worked metal outranks the head.
/// </summary>
[HarmonyPatch]
public static class HelveHammerPatches
{
    // The angle a broken hammer rests at.
    private const float RestAngle = 0.046875f;

    // OnHit only sees the anvil, so the ticking hammer is parked here for the length of
    // onEvery25ms only.
    [System.ThreadStatic]
    private static BEHelveHammer _hitting;

    /// <summary>
    /// This must equal the "head" key in the helve hammer's MachineParts entry, or the drop lookup
    /// finds no part.
    /// </summary>
    private const string HeadKey = "head";

    /// <summary>
    /// Gates the hammer's interaction by the station rules and remembers whether the hammer
    /// had no head before it.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BlockHelveHammer), "OnBlockInteractStart")]
    public static bool OnInteract(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel,
        ref bool __result, out bool __state)
    {
        // An empty hammer before the interaction means a head put in now is a fresh install.
        __state = (world.BlockAccessor.GetBlockEntity(blockSel.Position) as BEHelveHammer)?.HammerStack is null;

        // The third argument is always false here.
        if (StationRules.AllowInteract(StationRules.Get(world, blockSel.Position), byPlayer, false))
        {
            return true;
        }

        __result = false;
        return false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(typeof(BlockHelveHammer), "OnBlockInteractStart")]
    public static void AfterInteract(IWorldAccessor world, BlockSelection blockSel, bool __state)
    {
        // Reports only when the hammer was empty before the interaction and holds a head
        // afterwards, so swaps or re-clicks on a fitted hammer report nothing.
        if (!__state || world.BlockAccessor.GetBlockEntity(blockSel.Position) is not BEHelveHammer hammer
            || hammer.HammerStack is null)
        {
            return;
        }

        hammer.GetBehavior<BEBehaviorOwnedStation>()?.OnPartInstalled(HeadKey, hammer.HammerStack);
    }

    /// <summary>
    /// Before the block entity drops its head, swaps it for what survives the break: the head
    /// with its remaining durability, or metal scrap once none is left.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BEHelveHammer), "OnBlockBroken")]
    public static void DropHead(BEHelveHammer __instance, IPlayer byPlayer)
    {
        var head = __instance.HammerStack;
        var station = __instance.GetBehavior<BEBehaviorOwnedStation>();
        // Runs only on the server and only while the rules are enabled; otherwise the original
        // head drops unchanged.
        if (head is null || station is null || __instance.Api.Side != EnumAppSide.Server || !StationRules.Enabled)
        {
            return;
        }

        var part = MachineParts.For(station.StationType).FirstOrDefault(candidate => candidate.Key == HeadKey);
        if (part is null)
        {
            return;
        }

        // Fractional durability rounds up, so 12.3 left becomes 13 and any positive remainder
        // keeps the head.
        float durability = station.PartDurabilityAfterBreak(HeadKey, byPlayer);
        ItemStack left;
        if (durability <= 0)
        {
            // With multiplier 1 this is the full scrap quantity; if no scrap code resolves, the
            // field becomes null and no head is left.
            left = part.ScrapFor(__instance.Api.World, head, 1).FirstOrDefault();
        }
        else
        {
            left = head.Clone();
            left.Collectible.SetDurability(left, (int)System.Math.Ceiling(durability));
        }

        // Overwrites the private field that the original OnBlockBroken reads, so the replacement
        // is what drops.
        Traverse.Create(__instance).Field("hammerStack").SetValue(left);
    }

    /// <summary>
    /// Parks the hammer for the length of its tick so OnHit can find it; the finalizer clears
    /// it again even when the tick throws.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BEHelveHammer), "onEvery25ms")]
    public static void BeforeTick(BEHelveHammer __instance) => _hitting = __instance;

    /// <summary>
    /// Returning the exception unchanged rethrows it after the field is cleared.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch(typeof(BEHelveHammer), "onEvery25ms")]
    public static System.Exception AfterTick(System.Exception __exception)
    {
        _hitting = null;
        return __exception;
    }

    /// <summary>
    /// Called when the helve hammer strikes the anvil. A broken hammer does not strike; otherwise
    /// each hit on a work piece wears the hammer, more so when the metal outranks the head.
    /// </summary>
    public static bool OnHit(BlockEntityAnvil anvil)
    {
        // Outside a tick the field is null, so hits from elsewhere pass through without wear.
        BEHelveHammer helve = _hitting;
        var station = helve?.GetBehavior<BEBehaviorOwnedStation>();
        if (station is null)
        {
            return true;
        }

        if (station.Broken)
        {
            return false;
        }

        // No work piece on the anvil: nothing is forged, so nothing wears.
        if (anvil.WorkItemStack is null)
        {
            return true;
        }

        // A failure while applying wear is logged, and the strike still goes ahead.
        try
        {
            station.Wear(automated: true, station.OwnerNearby, TierMultiplier(anvil, helve));
        }
        catch (System.Exception failure)
        {
            anvil.Api.Logger.Error("[lhbalancesync] Helve hammer wear failed: {0}", failure);
        }

        return true;
    }

    /// <summary>
    /// A broken hammer rests at <see cref="RestAngle"/> instead of lifting.
    /// </summary>
    [HarmonyPrefix]
    [HarmonyPatch(typeof(BEHelveHammer), nameof(BEHelveHammer.Angle), MethodType.Getter)]
    public static bool Angle(BEHelveHammer __instance, ref float __result)
    {
        // Any state other than Broken being true, including a missing behaviour, leaves the
        // original getter in charge.
        if (__instance.GetBehavior<BEBehaviorOwnedStation>()?.Broken is not true)
        {
            return true;
        }

        __result = RestAngle;
        return false;
    }

    private static float TierMultiplier(BlockEntityAnvil anvil, BEHelveHammer helve)
    {
        int work = Tier(anvil.Api, MetalOf(anvil.WorkItemStack));
        int hammer = Tier(anvil.Api, MetalOf(helve.HammerStack));
        // Unknown tiers (0) or a head at least as strong give 1. With HelveTierWear at 0.5, work
        // tier 4 against head tier 2 gives 1 + 0.5 × 2 = 2.
        return work <= 0 || hammer <= 0 || work <= hammer
            ? 1f
            : 1f + StationRules.Config.HelveTierWear * (work - hammer);
    }

    /// <summary>
    /// The stack's metal variant, or iron for a bloom.
    /// </summary>
    private static string MetalOf(ItemStack stack)
    {
        var collectible = stack?.Collectible;
        if (collectible?.Code is null)
        {
            return null;
        }

        // A "metal" variant wins over the bloom check.
        if (collectible.Variant.TryGetValue("metal", out var metal))
        {
            return metal;
        }

        // Any other stack without a metal variant has no metal, so its tier is 0.
        return collectible.Code.Path.StartsWith("ironbloom") ? "iron" : null;
    }

    /// <summary>
    /// Looks the metal up in SurvivalCoreSystem's metalsByCode; a null metal, a missing system or
    /// an unknown code gives tier 0.
    /// </summary>
    private static int Tier(ICoreAPI api, string metal) =>
        metal is not null
        && api.ModLoader.GetModSystem<SurvivalCoreSystem>(true)?.metalsByCode?.TryGetValue(metal, out var variant) == true
            ? variant.Tier
            : 0;
}
