/*
 * Defers healing from food. While an eat method runs on the current thread, Heal-type damage to a
 * player on the server goes into a float attribute on the entity instead of being applied. A
 * server tick every TickMs moves at most HealPerTick from that pool into health, and death removes
 * the pool. Eating tracks the nesting depth and whether the current outermost eat has stored a
 * heal yet, and StoreHeal reads both.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Healing;

/// <summary>
/// Еда лечит не сразу: лечение от еды копится в пуле, и каждые 2 секунды
/// из него восполняется не больше 1 хп. Пул сбрасывается при смерти.
/// </summary>
public class FoodHealing : ModSystem
{
    private const float HealPerTick = 1f;
    private const int TickMs = 2000;

    private const string PoolKey = "lhbalancesync:foodHeal";

    /// <summary>
    /// Per-thread nesting depth of patched eat methods; StoreHeal acts only while it is above zero.
    /// </summary>
    [ThreadStatic] static int _eating;
    /// <summary>
    /// Set at the start of an outermost eat, so the first heal stored afterwards replaces the pool
    /// instead of adding to it.
    /// </summary>
    [ThreadStatic] static bool _fresh;

    ICoreServerAPI _sapi;

    public override bool ShouldLoad(EnumAppSide forSide) => forSide == EnumAppSide.Server;

    public override void StartServerSide(ICoreServerAPI api)
    {
        _sapi = api;

        api.Event.RegisterGameTickListener(_ => Tick(), TickMs);
        api.Event.OnEntityDeath += (entity, _) =>
            entity.Attributes.RemoveAttribute(PoolKey);
    }

    void Tick()
    {
        foreach (var player in _sapi.World.AllOnlinePlayers)
        {
            if (player.Entity is not {Alive: true} entity) continue;
            var pool = entity.Attributes.GetFloat(PoolKey);
            if (pool <= 0f) continue;

            // The pool shrinks even when health is already full, so no healing is held back at
            // full health. Example: a pool of 2.5 pays 1, 1, then 0.5 over three ticks and is then
            // removed.
            var spend = Math.Min(HealPerTick, pool);
            pool -= spend;

            var health = entity.GetBehavior<EntityBehaviorHealth>();
            if (health != null && health.Health < health.MaxHealth)
                health.Health = Math.Min(health.Health + spend, health.MaxHealth);

            // Leftovers of 0.001 or less are removed, so float residue does not keep the entry
            // alive.
            if (pool > 0.001f)
                entity.Attributes.SetFloat(PoolKey, pool);
            else
                entity.Attributes.RemoveAttribute(PoolKey);
        }
    }

    /// <summary>
    /// Отмечает время поедания: ванильные пути еды и, если есть,
    /// ItemExpandedFood из A Culinary Artillery.
    /// </summary>
    [HarmonyPatch]
    public static class Eating
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            var list = new List<MethodBase>
            {
                AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.tryEatStop)),
                AccessTools.Method(typeof(BlockLiquidContainerBase), nameof(BlockLiquidContainerBase.tryEatStop)),
                AccessTools.Method(typeof(BlockMeal), "Consume"),
            };
            var expandedFoodType = AccessTools.TypeByName("ACulinaryArtillery.ItemExpandedFood");
            if (expandedFoodType != null)
                list.Add(AccessTools.Method(expandedFoodType, nameof(CollectibleObject.OnHeldInteractStop)));
            // Methods that were not found are dropped, and the rest are logged by type and name.
            list.RemoveAll(m => m == null);
            IxdeToModSystem.Api?.Logger.Notification("[IxdeTo] FoodHealing: перехват еды — {0}",
                string.Join(", ", list.Select(m => m.DeclaringType?.Name + "." + m.Name)));
            return list;
        }

        /// <summary>
        /// First priority raises the depth before other prefixes on these methods run.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Enter()
        {
            if (_eating++ == 0) _fresh = true;
        }

        [HarmonyFinalizer]
        public static Exception Exit(Exception __exception)
        {
            // The finalizer lowers the depth even when the method throws and returns the same
            // exception, so the depth never stays raised.
            _eating--;
            return __exception;
        }
    }

    /// <summary>
    /// Лечащий урон игроку во время еды уходит в пул, хп сразу не прибавляется.
    /// </summary>
    [HarmonyPatch(typeof(Entity), nameof(Entity.ReceiveDamage))]
    public static class StoreHeal
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static bool Prefix(Entity __instance, DamageSource damageSource, float damage, ref bool __result)
        {
            // Only positive heals to players on the server during eating are diverted; everything
            // else reaches ReceiveDamage.
            if (_eating == 0 || damageSource?.Type != EnumDamageType.Heal || damage <= 0) return true;
            if (__instance is not EntityPlayer || __instance.World.Side != EnumAppSide.Server) return true;
            // Example: 5 is left in the pool and a new meal heals 8. The first heal sets the pool
            // to 8, not 13, and a second heal in the same meal adds to it.
            var current = _fresh ? damage : __instance.Attributes.GetFloat(PoolKey) + damage;
            _fresh = false;
            __instance.Attributes.SetFloat(PoolKey, current);
            // Skipping the original with __result true reports the damage as received, while
            // health stays unchanged until the tick pays it out.
            __result = true;
            return false;
        }
    }
}
