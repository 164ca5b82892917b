/*
 * Lets animals whose multiply behaviour says they need not eat still go for animal-trap bait.
 * Before ShouldExecute runs, the eatAnyway flag is set so the original food search goes ahead, and
 * the behaviour is handed through Harmony's __state. Afterwards the flag is cleared and the target
 * is forced to be a trap: the original one is kept if it is a trap, otherwise the nearest suitable
 * trap is used, and if there is none the task does not start. ContinueExecute sets the flag again
 * only while a trap is the target. The finalizers clear it even when the original method throws.
 */
using System;
using System.Collections;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IxdeTo.Fixes;

[HarmonyPatch(typeof(AiTaskSeekFoodAndEat))]
public static class HenTrapBaitPatch
{
    /// <summary>
    /// Radius passed to GetNearestPoi when looking for a trap to replace a non-trap target.
    /// </summary>
    private const double PoiSearchRange = 48;
    private static readonly AccessTools.FieldRef<AiTaskSeekFoodAndEat, EntityBehaviorMultiplyBase> MultiplyRef =
        AccessTools.FieldRefAccess<AiTaskSeekFoodAndEat, EntityBehaviorMultiplyBase>("bhMultiply");
    private static readonly AccessTools.FieldRef<AiTaskSeekFoodAndEat, IAnimalFoodSource> TargetRef =
        AccessTools.FieldRefAccess<AiTaskSeekFoodAndEat, IAnimalFoodSource>("targetPoi");
    private static readonly AccessTools.FieldRef<AiTaskSeekFoodAndEat, POIRegistry> PoiRegistryRef =
        AccessTools.FieldRefAccess<AiTaskSeekFoodAndEat, POIRegistry>("porregistry");
    private static readonly AccessTools.FieldRef<AiTaskSeekFoodAndEat, IDictionary> FailedRef =
        AccessTools.FieldRefAccess<AiTaskSeekFoodAndEat, IDictionary>("failedSeekTargets");
    private static readonly AccessTools.FieldRef<EntityBehaviorMultiplyBase, bool> EatAnywayRef =
        AccessTools.FieldRefAccess<EntityBehaviorMultiplyBase, bool>("eatAnyway");
    /// <summary>
    /// FailedAttempt is looked up by name so its Count and LastTryMs fields can be read from the
    /// objects stored in failedSeekTargets.
    /// </summary>
    private static readonly Type FailedType = AccessTools.TypeByName("Vintagestory.GameContent.FailedAttempt");
    private static readonly AccessTools.FieldRef<object, int> FailedCountRef = AccessTools.FieldRefAccess<int>(FailedType, "Count");
    private static readonly AccessTools.FieldRef<object, long> FailedLastRef = AccessTools.FieldRefAccess<long>(FailedType, "LastTryMs");

    /// <summary>
    /// True only when a multiply behaviour exists, eatAnyway is not already set and ShouldEat is
    /// false. This is the only case the patch changes, so animals that want food behave as before.
    /// </summary>
    private static bool Blocked(AiTaskSeekFoodAndEat task, out EntityBehaviorMultiplyBase bh)
    {
        bh = MultiplyRef(task);
        return bh != null && !EatAnywayRef(bh) && !bh.ShouldEat;
    }

    [HarmonyPrefix]
    [HarmonyPatch("ShouldExecute")]
    public static void ShouldExecutePrefix(AiTaskSeekFoodAndEat __instance, out EntityBehaviorMultiplyBase __state)
    {
        __state = null;
        if (!Blocked(__instance, out EntityBehaviorMultiplyBase bh))
        {
            return;
        }

        // Forcing the flag lets the original ShouldExecute search for food. __state records that
        // this prefix changed the flag, so only that flag gets reset.
        EatAnywayRef(bh) = true;
        __state = bh;
    }

    [HarmonyPostfix]
    [HarmonyPatch("ShouldExecute")]
    public static void ShouldExecutePostfix(AiTaskSeekFoodAndEat __instance, ref bool __result, EntityBehaviorMultiplyBase __state)
    {
        if (__state == null)
        {
            return;
        }

        // The flag is cleared straight after the original method, so the behaviour's own state is
        // not left changed.
        EatAnywayRef(__state) = false;
        // Nothing to adjust if the original found no target or already picked a trap.
        if (!__result || TargetRef(__instance) is BlockEntityAnimalTrap)
        {
            return;
        }

        BlockEntityAnimalTrap trap = FindTrap(__instance);
        if (trap == null)
        {
            // A non-trap food target is refused, because this animal is only allowed to eat bait.
            __result = false;
            return;
        }

        TargetRef(__instance) = trap;
    }

    /// <summary>
    /// Postfixes do not run when the original throws, so this finalizer also clears the flag. When
    /// the postfix has already cleared it, setting it false again has no effect.
    /// </summary>
    [HarmonyFinalizer]
    [HarmonyPatch("ShouldExecute")]
    public static Exception ShouldExecuteFinalizer(Exception __exception, EntityBehaviorMultiplyBase __state)
    {
        if (__state != null)
        {
            EatAnywayRef(__state) = false;
        }
        // The exception is returned unchanged, so Harmony rethrows it.
        return __exception;
    }

    [HarmonyPrefix]
    [HarmonyPatch("ContinueExecute")]
    public static void ContinueExecutePrefix(AiTaskSeekFoodAndEat __instance, out EntityBehaviorMultiplyBase __state)
    {
        __state = null;
        // The flag is raised during ContinueExecute only when the current target is a trap.
        // Ordinary food targets keep the behaviour's normal rule.
        if (!(TargetRef(__instance) is BlockEntityAnimalTrap))
        {
            return;
        }

        if (!Blocked(__instance, out EntityBehaviorMultiplyBase bh))
        {
            return;
        }

        EatAnywayRef(bh) = true;
        __state = bh;
    }

    [HarmonyFinalizer]
    [HarmonyPatch("ContinueExecute")]
    public static Exception ContinueExecuteFinalizer(Exception __exception, EntityBehaviorMultiplyBase __state)
    {
        if (__state != null)
        {
            EatAnywayRef(__state) = false;
        }
        return __exception;
    }

    private static BlockEntityAnimalTrap FindTrap(AiTaskSeekFoodAndEat task)
    {
        EntityAgent entity = task.entity;
        POIRegistry registry = PoiRegistryRef(task);
        if (registry == null)
        {
            return null;
        }

        IDictionary failed = FailedRef(task);
        long now = entity.World.ElapsedMilliseconds;

        return registry.GetNearestPoi(entity.Pos.XYZ, (float)PoiSearchRange, poi =>
        {
            if (poi is not BlockEntityAnimalTrap trap || poi.Type != "food")
            {
                return false;
            }

            if (!trap.IsSuitableFor(entity, task.Diet))
            {
                return false;
            }

            // A trap is skipped while it has at least 4 failed attempts and the last one was under
            // 60 s ago. For example, Count 4 with the last try 30000 ms ago excludes it, and the
            // same trap becomes eligible again once more than 60000 ms have passed.
            object attempt = failed?[trap];
            return attempt == null || FailedCountRef(attempt) < 4 || FailedLastRef(attempt) < now - 60000L;
        }) as BlockEntityAnimalTrap;
    }
}
