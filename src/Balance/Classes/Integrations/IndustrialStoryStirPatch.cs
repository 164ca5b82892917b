/*
 * Hooks another mod's reaction vessel through reflection so that instantaneous recipes wait for a
 * stir. A sneaking player holding a stick who clicks the vessel, or the stove or stove top that
 * hosts it, goes through TryStir. On the server, TryStir checks that the vessel is idle and
 * matches a stirrable recipe, then records the vessel in a weak table. The StartReaction prefix
 * lets such a recipe start only while that mark is present, and its postfix clears the mark, so
 * each stir allows one start, which OneBatch caps at one batch. MatchRecipe is shared by the gate,
 * the stir check and the hover hint, so all three judge the contents the same way.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;

namespace IxdeTo.Balance.Classes.Integrations;

public static class IndustrialStoryStirPatch
{
    /// <summary>
    /// Only this exact item code counts as a stir tool, because HoldsStick compares the full
    /// domain-qualified code string.
    /// </summary>
    public const string StickCode = "game:stick";

    private static readonly AssetLocation StirSound = new("game", "sounds/effect/squish");

    /// <summary>
    /// Holds vessels that were stirred but have not yet gone through a TryStartReaction call. Weak
    /// keys let an unloaded vessel entity drop out without cleanup, and since only presence
    /// matters, every entry holds the same Mark object.
    /// </summary>
    private static readonly ConditionalWeakTable<BlockEntity, object> Stirred = new();
    private static readonly object Mark = new();

    /// <summary>
    /// Filled by MatchVesselRecipe on the first successful lookup; it stays null, and the lookup is
    /// retried, while the method can't be found.
    /// </summary>
    private static MethodInfo? matchVesselRecipe;

    /// <summary>
    /// Each of these looks its type up by name on every access and yields null when it isn't
    /// loaded; the Prepare methods test them before any patch is applied.
    /// </summary>
    private static Type? VesselType => AccessTools.TypeByName("IndustrialStory.ApparatusReactionVesselEntity");
    private static Type? VesselBlockType => AccessTools.TypeByName("IndustrialStory.ApparatusReactionVessel");
    private static Type? StoveBlockType => AccessTools.TypeByName("IndustrialStory.BlockStove");
    private static Type? StoveTopBlockType => AccessTools.TypeByName("IndustrialStory.BlockStoveTop");
    private static Type? StoveEntityType => AccessTools.TypeByName("IndustrialStory.BlockEntityStove");
    private static Type? RecipeSystemType => AccessTools.TypeByName("IndustrialStory.ApparatusRecipeSystem");
    private static Type? StateType => AccessTools.TypeByName("IndustrialStory.VesselInitiationState");

    private static MethodInfo? MatchVesselRecipe =>
        matchVesselRecipe ??= AccessTools.Method(RecipeSystemType, "MatchVesselRecipe");

    /// <summary>
    /// True only when the player is sneaking and the active hotbar stack's code equals StickCode; a
    /// null player, entity or empty slot gives false, so the normal interaction runs.
    /// </summary>
    private static bool HoldsStick(IPlayer? player) =>
        player?.Entity?.Controls.Sneak == true &&
        player.InventoryManager?.ActiveHotbarSlot?.Itemstack?.Collectible?.Code?.ToString() == StickCode;

    /// <summary>The vessel's live recipe match: rebuild the initiation state from ignition and
    /// temperature and run the recipe system's match on the first three slots.</summary>
    private static object? MatchRecipe(BlockEntity vessel)
    {
        var t = Traverse.Create(vessel);
        // No inventory means no match, which every caller reads as not stirrable.
        if (t.Field("inventory").GetValue<InventoryBase>() is not { } inventory) return null;
        // Builds the initiation state through its (bool, float) constructor from the ignition flag
        // and the current heat temperature, as the input to the match.
        var state = Activator.CreateInstance(StateType!,
            t.Field("isIgnited").GetValue<bool>(),
            t.Property("HeatTemperature").GetValue<float>());
        // The match method is static, hence the null target; it gets slots 0 to 2 as an array plus
        // the state, and a null match gives a null recipe.
        return MatchVesselRecipe!.Invoke(null, [new[] { inventory[0], inventory[1], inventory[2] }, state!]) is { } match
            ? Traverse.Create(match).Property("Recipe").GetValue()
            : null;
    }

    /// <summary>Only an "instantaneous" recipe is stirrable.</summary>
    private static bool IsStirRecipe(object? recipe) =>
        recipe is not null && Traverse.Create(recipe).Field("initiationType").GetValue<string>() == "instantaneous";

    private static BlockEntity? HostedVessel(IWorldAccessor world, BlockPos stovePos) =>
        world.BlockAccessor.GetBlockEntity(stovePos) is { } stove && StoveEntityType!.IsInstanceOfType(stove)
            ? Traverse.Create(stove).Field("hostedVessel").GetValue<BlockEntity>()
            : null;

    private static bool TryStir(IWorldAccessor world, IPlayer player, BlockEntity vessel, BlockPos soundPos)
    {
        // The client returns true without any checks, so the click counts as handled there too;
        // all checks, messages, marking and sound happen on the server.
        if (world.Side != EnumAppSide.Server) return true;

        string? error = null;
        // A reacting vessel is reported as busy before its recipe is matched; otherwise, contents
        // that match no instantaneous recipe report that there is nothing to stir.
        if (Traverse.Create(vessel).Field("isReacting").GetValue<bool>()) error = "vessel-stir-busy";
        else if (!IsStirRecipe(MatchRecipe(vessel))) error = "vessel-stir-nothing";

        if (error is not null)
        {
            (player as IServerPlayer)?.SendIngameError($"lhbalancesync-{error}",
                Lang.Get($"lhbalancesync:{error}"));
            // A refused stir still returns true, so the click is consumed instead of falling back
            // to the block's own handling.
            return true;
        }

        // Marking does not start the reaction; it only lets the next TryStartReaction call pass
        // the StartReaction prefix, and AddOrUpdate lets a repeated stir overwrite the entry
        // instead of failing on a duplicate key.
        Stirred.AddOrUpdate(vessel, Mark);
        // The sound is centered on the block, with randomized pitch, a 16-block range and 0.6
        // volume.
        world.PlaySoundAt(StirSound, soundPos.X + 0.5, soundPos.Y + 0.5, soundPos.Z + 0.5, null, true, 16f, 0.6f);
        return true;
    }

    /// <summary>
    /// Prepare needs all three types because the prefix matches recipes; when Prepare returns
    /// false, Harmony skips this patch.
    /// </summary>
    [HarmonyPatch]
    public static class StartReaction
    {
        private static bool Prepare() => VesselType != null && RecipeSystemType != null && StateType != null;

        private static MethodBase? TargetMethod() => AccessTools.Method(VesselType, "TryStartReaction");

        /// <summary>A stir recipe only starts once the vessel has been stirred; any other
        /// recipe starts as before.</summary>
        private static bool Prefix(BlockEntity __instance) =>
            Stirred.TryGetValue(__instance, out _) || !IsStirRecipe(MatchRecipe(__instance));

        /// <summary>
        /// Runs after every TryStartReaction call, so one mark allows exactly one start attempt; if
        /// that start fails, the vessel must be stirred again.
        /// </summary>
        private static void Postfix(BlockEntity __instance) => Stirred.Remove(__instance);
    }

    /// <summary>
    /// Example: a computed 3 batches becomes 1, while 0 stays 0, so a stir never adds a batch the
    /// vessel didn't compute.
    /// </summary>
    [HarmonyPatch]
    public static class OneBatch
    {
        private static bool Prepare() => VesselType != null;

        private static MethodBase? TargetMethod() =>
            AccessTools.Method(VesselType, "ComputeInstantaneousBatches");

        /// <summary>One stir = one batch: an instantaneous reaction yields at most one batch.</summary>
        private static void Postfix(ref int __result) => __result = Math.Min(__result, 1);
    }

    [HarmonyPatch]
    public static class StirVessel
    {
        private static bool Prepare() => VesselBlockType != null && VesselType != null;

        private static MethodBase? TargetMethod() =>
            AccessTools.Method(VesselBlockType, "OnBlockInteractStart");

        private static bool Prefix(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
        {
            // Any player who isn't a sneaking stick holder falls through to the original handler,
            // as does a block entity that is missing or is not a vessel.
            if (blockSel == null || !HoldsStick(byPlayer)) return true;
            if (world.BlockAccessor.GetBlockEntity(blockSel.Position) is not { } vessel || !VesselType!.IsInstanceOfType(vessel)) return true;
            __result = TryStir(world, byPlayer, vessel, blockSel.Position);
            // Returning false skips the original OnBlockInteractStart, so a stick click never
            // reaches the vessel's own handling.
            return false;
        }
    }

    [HarmonyPatch]
    public static class StirOnStove
    {
        private static bool Prepare() => StoveBlockType != null && StoveEntityType != null;

        private static MethodBase? TargetMethod() =>
            AccessTools.Method(StoveBlockType, "OnBlockInteractStart");

        private static bool Prefix(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
        {
            if (blockSel == null || !HoldsStick(byPlayer)) return true;
            if (HostedVessel(world, blockSel.Position) is not { } vessel) return true;
            // The vessel sits one block above the stove, so the sound plays there rather than at
            // the clicked stove.
            __result = TryStir(world, byPlayer, vessel, blockSel.Position.UpCopy());
            return false;
        }
    }

    [HarmonyPatch]
    public static class StirOnStoveTop
    {
        private static bool Prepare() => StoveTopBlockType != null && StoveEntityType != null;

        private static MethodBase? TargetMethod() =>
            AccessTools.Method(StoveTopBlockType, "OnBlockInteractStart");

        private static bool Prefix(IWorldAccessor world, IPlayer byPlayer, BlockSelection blockSel, ref bool __result)
        {
            if (blockSel == null || !HoldsStick(byPlayer)) return true;
            // The stove is looked up one block down; the sound plays at the clicked position, the
            // same spot the stove path uses.
            if (HostedVessel(world, blockSel.Position.DownCopy()) is not { } vessel) return true;
            __result = TryStir(world, byPlayer, vessel, blockSel.Position);
            return false;
        }
    }

    [HarmonyPatch]
    public static class StirHint
    {
        private static bool Prepare() => VesselType != null && RecipeSystemType != null && StateType != null;

        private static MethodBase? TargetMethod() =>
            AccessTools.Method(VesselType, "GetBlockInfo");

        /// <summary>Adds a stir hint to the hover info while the vessel is idle and its contents
        /// match a stirrable recipe.</summary>
        private static void Postfix(BlockEntity __instance, StringBuilder dsc)
        {
            // Any reflection or match failure is swallowed, so a broken lookup only drops the hint
            // and never breaks the hover text.
            try
            {
                // A reacting vessel shows no hint, in line with TryStir's busy refusal.
                if (Traverse.Create(__instance).Field("isReacting").GetValue<bool>()) return;
                if (IsStirRecipe(MatchRecipe(__instance))) dsc.AppendLine(Lang.Get("lhbalancesync:vessel-stir-hint"));
            }
            catch (Exception) { /* hint only */ }
        }
    }
}
