/*
 * Speeds up hammer crushing from the IndustrialStory mod in two ways. ApplyHammerCrushSpeed,
 * called once the world's collectibles are loaded, divides the stored processTime of every
 * hammer-based ground-processing behaviour by HammerCrushSpeed for all players. The SmithCrushing
 * prefix then also scales the seconds passed to each interaction step for players that
 * SmithAnimPatch.IsSmith accepts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Integrations;

public static class IndustrialStoryPatch
{
    public const float HammerCrushSpeed = 3f;

    private static Type BehaviorType
    {
        get { return AccessTools.TypeByName("IndustrialStory.BehaviorAdvancedGroundProcessable"); }
    }

    public static void ApplyHammerCrushSpeed(ICoreAPI api)
    {
        var behaviorType = BehaviorType;
        if (behaviorType == null)
            return;

        // Behaviour instances can be shared between collectibles, so the set makes sure each
        // instance is divided only once per call. Calling the method a second time would divide
        // again.
        var seen = new HashSet<object>();
        int count = 0;

        foreach (CollectibleObject c in api.World.Collectibles)
        {
            if (c?.CollectibleBehaviors == null)
                continue;

            foreach (CollectibleBehavior b in c.CollectibleBehaviors)
            {
                if (b == null || !behaviorType.IsInstanceOfType(b) || !seen.Add(b))
                    continue;

                Traverse traverse = Traverse.Create(b);
                object tool = traverse.Property("ProcessingTool").GetValue();
                if (tool is not EnumTool.Hammer)
                    continue;

                Traverse processTime = traverse.Field("processTime");
                // Example: a 6 second crush becomes 2 seconds.
                processTime.SetValue(processTime.GetValue<float>() / HammerCrushSpeed);
                count++;
            }
        }

        api.Logger.Notification("[IxdeTo] Дробление молотом ускорено в {0} раза: {1} предметов", HammerCrushSpeed, count);
    }

    [HarmonyPatch]
    public static class SmithCrushing
    {
        private static bool Prepare()
        {
            return BehaviorType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(BehaviorType, "OnContainedInteractStep");
        }

        /// <summary>
        /// Multiplying secondsUsed makes each step see more elapsed time. Example: 1 real second
        /// counts as 1.96 seconds, on top of the processTime that has already been divided.
        /// </summary>
        private static void Prefix(object __instance, IPlayer byPlayer, ref float secondsUsed)
        {
            if (!SmithAnimPatch.IsSmith(byPlayer?.Entity))
                return;

            object tool = Traverse.Create(__instance).Property("ProcessingTool").GetValue();
            if (tool is not EnumTool.Hammer)
                return;

            secondsUsed *= 1.96f;
        }
    }
}
