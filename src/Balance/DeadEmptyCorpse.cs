/*
 * Makes an emptied corpse rot away about one in-game day after it was first seen empty. A Harmony
 * postfix on the dead-expire behaviour's AdvanceRot reads the corpse's contents behaviour through
 * reflection. It stamps the in-game hour into the entity's synced attributes the first time the
 * corpse is seen empty, and clears that stamp whenever contents are present again. Corpses that
 * still hold contents keep their normal rot.
 */
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Datastructures;

namespace IxdeTo.Balance;

/// <summary>
/// Пустая мёртвая туша сыплется за сутки. Тушу с содержимым не трогаем — мясо из неё растащить нужно.
/// </summary>
public static class DeadEmptyCorpse
{
    private const double EmptyDays = 1;

    public const string EmptySinceKey = "lhbalancesync:deadEmptySince";

    private static MethodInfo? isEmptyMethod;

    private static Type? ExpireType => AccessTools.TypeByName("Dead.Behaviors.EntityBehaviorDeadExpire");

    [HarmonyPatch]
    public static class AdvanceRot
    {
        /// <summary>
        /// When the dead-expire type is not loaded, returning false here makes Harmony skip the
        /// patch.
        /// </summary>
        private static bool Prepare() => ExpireType != null;

        private static MethodBase? TargetMethod() => AccessTools.Method(ExpireType!, "AdvanceRot");

        public static void Postfix(EntityBehavior __instance, ref double __result)
        {
            Entity entity = __instance.entity;
            EntityBehavior? behavior = entity.GetBehavior("deadcontents");
            if (behavior == null)
            {
                return;
            }
            // IsEmpty is resolved from the first contents behaviour met and cached for every later
            // call.
            isEmptyMethod ??= AccessTools.Method(behavior.GetType(), "IsEmpty");
            if (isEmptyMethod == null)
            {
                return;
            }
            SyncedTreeAttribute attrs = entity.Attributes;
            if (!(bool)isEmptyMethod.Invoke(behavior, null)!)
            {
                attrs.RemoveAttribute(EmptySinceKey);
                return;
            }
            IGameCalendar calendar = entity.World.Calendar;
            double now = calendar.TotalHours;
            if (!attrs.HasAttribute(EmptySinceKey))
            {
                attrs.SetDouble(EmptySinceKey, now);
                return;
            }
            // Example: with 24 hours per day and a stamp at hour 100, the rot is raised only from
            // hour 124 onward.
            if (now - attrs.GetDouble(EmptySinceKey, now) < EmptyDays * calendar.HoursPerDay)
            {
                return;
            }
            Traverse expire = Traverse.Create(__instance);
            float expireDays = expire.Field("deadMod").Property("Config").Property("BodyExpireDays").GetValue<float>();
            double targetRotHours = expire.Method("TargetRotHours", expireDays).GetValue<double>();
            // The result is only ever raised to the target rot hours for the configured
            // BodyExpireDays, so a corpse already past that value is never pulled back.
            if (__result < targetRotHours)
            {
                __result = targetRotHours;
            }
        }
    }
}
