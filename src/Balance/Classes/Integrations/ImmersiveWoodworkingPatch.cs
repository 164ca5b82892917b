/*
 * Gives players with the carpenter trait a fixed sawing speed in the Immersive Woodworking mod. A
 * Harmony postfix on the mod system's TryGetSwiftsawFactor overrides that method's speed output
 * and its result for carpenters. The mod system type is looked up by name when patching, so the
 * whole patch is skipped if that mod is not loaded.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Integrations;

public static class ImmersiveWoodworkingPatch
{
    private const string TraitCode = "carpenter";
    /// <summary>
    /// Written over whatever factor the woodworking mod computed, so every carpenter gets this same
    /// value.
    /// </summary>
    private const float SwiftHandsSpeed = 0.35f;

    private static Type ModSystemType
    {
        get { return AccessTools.TypeByName("ImmersiveWoodworking.ImmersiveWoodworkingModSystem"); }
    }

    private static MethodBase Target(string name)
    {
        return AccessTools.Method(ModSystemType, name);
    }

    /// <summary>
    /// A player with no entity or no characterClass watched attribute counts as a non-carpenter
    /// before CharacterSystem is queried; a missing CharacterSystem also gives false.
    /// </summary>
    private static bool IsCarpenter(IPlayer player)
    {
        EntityPlayer entityPlayer = player?.Entity;
        if (entityPlayer == null)
            return false;

        if (entityPlayer.WatchedAttributes.GetString("characterClass") == null)
            return false;

        return entityPlayer.Api.ModLoader.GetModSystem<CharacterSystem>(true)?.HasTrait(player, TraitCode) ?? false;
    }

    [HarmonyPatch]
    public static class SwiftHands
    {
        /// <summary>
        /// Returning false when the type is absent makes Harmony skip this patch instead of failing
        /// on a null target method.
        /// </summary>
        private static bool Prepare()
        {
            return ModSystemType != null;
        }

        private static MethodBase TargetMethod()
        {
            return Target("TryGetSwiftsawFactor");
        }

        /// <summary>
        /// Runs after the original; for carpenters it forces a true result, so the caller uses
        /// speedFraction even when the original found no swiftsaw factor.
        /// </summary>
        private static void Postfix(IPlayer player, ref float speedFraction, ref bool __result)
        {
            if (!IsCarpenter(player))
                return;

            speedFraction = SwiftHandsSpeed;
            __result = true;
        }
    }
}
