/*
 * Postfixes three WeaversCraft skill methods, resolved by name, and overwrites their results only
 * for players with the tailor trait, while everyone else keeps the original values. Prepare makes
 * Harmony skip each patch when the skills type can't be found. The spin multiplier is replaced
 * with a constant, and both rolls are redrawn from the world's random source instead of using the
 * original outcome.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Integrations
{
    /// <summary>
    /// Tailor trait tuning for Weavers Craft: a fixed spin time multiplier and fixed chances for
    /// steady hands and double rows.
    /// </summary>
    public static class WeaversCraftPatch
    {
        // Code of the Tailor trait.
        private const string TraitCode = "tailor";

        /// <summary>
        /// The computed multiplier is replaced rather than scaled, so a tailor always gets 0.55,
        /// whatever the original returned.
        /// </summary>
        private const float SpinTimeMultiplier = 0.55f;
        private const double SteadyHandsChance = 0.75;
        private const double DoubleRowChance = 0.3;

        private static Type? SkillsType => AccessTools.TypeByName("WeaversCraft.NoWeavingSkills");
        private static MethodBase? Target(string name) => AccessTools.Method(SkillsType, name);

        private static bool IsTailor(IPlayer? player)
        {
            var entity = player?.Entity;
            // A player with no characterClass attribute counts as a non-tailor, and
            // CharacterSystem is never consulted for them.
            if (entity?.WatchedAttributes.GetString("characterClass") is null) return false;
            return entity.Api.ModLoader.GetModSystem<CharacterSystem>()?.HasTrait(player!, TraitCode) == true;
        }

        /// <summary>
        /// NextDouble returns values in [0, 1), so a chance of 0.3 succeeds for draws below 0.3,
        /// about three times in ten.
        /// </summary>
        private static bool Roll(IPlayer player, double chance) =>
            player.Entity.World.Rand.NextDouble() < chance;

        [HarmonyPatch]
        public static class SpinTime
        {
            private static bool Prepare() => SkillsType != null;
            private static MethodBase? TargetMethod() => Target("SpinTimeMultiplier");
            private static void Postfix(IPlayer? player, ref float __result)
            {
                if (IsTailor(player)) __result = SpinTimeMultiplier;
            }
        }

        [HarmonyPatch]
        public static class SteadyHands
        {
            private static bool Prepare() => SkillsType != null;
            private static MethodBase? TargetMethod() => Target("RollSteadyHands");
            private static void Postfix(IPlayer? player, ref bool __result)
            {
                // For tailors, the original roll is discarded and a fresh draw decides.
                if (IsTailor(player)) __result = Roll(player!, SteadyHandsChance);
            }
        }

        [HarmonyPatch]
        public static class DoubleRow
        {
            private static bool Prepare() => SkillsType != null;
            private static MethodBase? TargetMethod() => Target("RollDoubleRow");
            private static void Postfix(IPlayer? player, ref bool __result)
            {
                if (IsTailor(player)) __result = Roll(player!, DoubleRowChance);
            }
        }
    }
}
