/*
 * Speeds up mounts, and boats with sails unfurled, by 1.15 when the first controllable occupied
 * seat holds a character of the pouch class. Mount raises the gait speed modifier for a single
 * Move call, and Sail scales the X part of the motion computed from the seats.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Merchant;

/// <summary>
/// Швейный класс на управляющем сиденье ускоряет верхового зверя и лодку с
/// поднятым парусом в 1.15 раза. Лодки — ванильные и Shipwright, если он есть.
/// </summary>
public static class MerchantTravel
{
    const double MountSpeed = 1.15;
    const double SailSpeed = 1.15;

    static bool ControlledByMerchant(Entity vehicle)
    {
        var seats = vehicle?.GetBehavior<EntityBehaviorSeatable>()?.Seats;
        if (seats == null) return false;
        foreach (var seat in seats)
            if (seat is { Config.Controllable: true, Passenger: { } passenger })
                return MerchantPouch.IsMerchant(passenger);
        return false;
    }

    [HarmonyPatch(typeof(EntityBehaviorGait), "Move")]
    public static class Mount
    {
        public static void Prefix(EntityBehaviorGait __instance, out double __state)
        {
            // The original modifier is kept in __state, and the finalizer restores it even when
            // Move throws, so the boost never compounds: 1.0 becomes 1.15 for one call, then 1.0
            // again.
            __state = __instance.MoveSpeedModifier;
            if (ControlledByMerchant(__instance.entity))
                __instance.MoveSpeedModifier *= MountSpeed;
        }

        public static void Finalizer(EntityBehaviorGait __instance, double __state)
            => __instance.MoveSpeedModifier = __state;
    }

    [HarmonyPatch]
    public static class Sail
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(EntityBoat), "SeatsToMotion");
            var shipwrightBoatType = AccessTools.TypeByName("shipwright.EntityShipwrightBoat");
            if (shipwrightBoatType != null) yield return AccessTools.Method(shipwrightBoatType, "SeatsToMotion");
        }

        public static void Postfix(Entity __instance, Vec2d __result)
        {
            if (__result == null || !HasSails(__instance) || !ControlledByMerchant(__instance)) return;
            // Only X is scaled; Y keeps the value SeatsToMotion returned.
            __result.X *= SailSpeed;
        }

        static readonly ConcurrentDictionary<Type, FieldInfo> SailsField = new();

        /// <summary>
        /// The field lookup is cached per runtime boat type, a null result included; a type without
        /// unfurlSails, or a value that is not a bool, counts as no sails.
        /// </summary>
        static bool HasSails(Entity boat)
            => SailsField.GetOrAdd(boat.GetType(),
                    t => AccessTools.Field(t, "unfurlSails"))
                ?.GetValue(boat) is bool unfurled && unfurled;
    }
}
