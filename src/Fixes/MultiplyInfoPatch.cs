/*
 * Keeps the multiply behaviour's info text from failing on entities that have no "multiply"
 * attribute tree. The prefix skips the method when the tree is absent, and the finalizer swallows
 * a NullReferenceException thrown while the tree is missing. Other exceptions pass through.
 */
using System;
using HarmonyLib;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IxdeTo.Fixes;

[HarmonyPatch(typeof(EntityBehaviorMultiply), nameof(EntityBehaviorMultiply.GetInfoText))]
public static class MultiplyInfoPatch
{
    /// <summary>
    /// A single static flag, so only the first affected entity in the process is ever logged.
    /// </summary>
    private static bool _logged;

    [HarmonyPrefix]
    [HarmonyPriority(Priority.First)]
    public static bool SkipWithoutTree(EntityBehaviorMultiply __instance)
    {
        if (HasTree(__instance.entity))
        {
            return true;
        }

        LogOnce(__instance.entity);
        return false;
    }

    [HarmonyFinalizer]
    public static Exception SwallowMissingTree(Exception __exception, EntityBehaviorMultiply __instance)
    {
        // An exception is suppressed only when it is a null reference and the tree is still
        // absent. Any other failure is returned and rethrown.
        if (__exception is not NullReferenceException || HasTree(__instance.entity))
        {
            return __exception;
        }

        LogOnce(__instance.entity);
        return null;
    }

    private static bool HasTree(Entity entity)
    {
        return entity.WatchedAttributes.GetTreeAttribute("multiply") != null;
    }

    private static void LogOnce(Entity entity)
    {
        if (_logged)
        {
            return;
        }

        _logged = true;
        IxdeToModSystem.Api?.Logger.Warning(
            "[IxdeTo] {0}: нет дерева multiply, строка о размножении пропущена", entity.Code);
    }
}
