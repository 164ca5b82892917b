/*
 * Applies Harmony patches that wrap every eating and drinking path (whole items, liquid
 * containers, meal bowls, finishing a meal) with a shared EatContext carrying a food-quality
 * verdict. The satiety and thirst-gain patches then read that context and route each gain through
 * FoodZoneSystem.Gain, which trims or boosts it near the top of the bar. Each entry patch pushes a
 * context only when none exists and records that in __state. Its finalizer clears
 * EatContext.Current only when it did the push, so nested calls reuse the outer verdict and the
 * context is cleared even when the original throws.
 */
using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.FoodZones;

/// <summary>
/// Диетическая зона: патчи, задающие контекст вердикта еды и питья и ограничивающие
/// прирост сытости и жажды у края шкалы (см. FoodZoneSystem.Gain).
/// </summary>
public static class FoodZonePatches
{
    /// <summary>Предмет поедается целиком: контекст вердикта + простая жижа отсекается на входе.</summary>
    [HarmonyPatch]
    public static class EatItem
    {
        /// <summary>
        /// Always targets the core tryEatStop, and adds the expanded-food OnHeldInteractStop only
        /// when that type resolves at runtime.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(CollectibleObject), nameof(CollectibleObject.tryEatStop));
            var expanded = AccessTools.TypeByName("ACulinaryArtillery.ItemExpandedFood");
            var interactStop = expanded == null ? null : AccessTools.DeclaredMethod(expanded, "OnHeldInteractStop");
            if (interactStop != null) yield return interactStop;
        }

        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static bool Prefix(float secondsUsed, ItemSlot slot, EntityAgent byEntity, out bool __state)
        {
            __state = false;
            // Also skips when a context already exists, so an outer eat owns the verdict, and
            // ignores calls with under 0.95 seconds used.
            if (!FoodZoneSystem.Active || EatContext.Current != null || secondsUsed < 0.95f) return true;
            if (byEntity is not EntityPlayer || byEntity.World.Side != EnumAppSide.Server) return true;

            var stack = slot?.Itemstack;
            if (stack?.Collectible == null || !IsFood(byEntity, stack)) return true;

            // Push's result goes into __state so the finalizer clears only a context this prefix
            // opened.
            __state = EatContext.Push(FoodQuality.OfStack(byEntity.World, stack));
            // Eating proceeds for food with good satiety or for simple food that still has use;
            // only useless simple food falls through to the block below.
            if (EatContext.Current.Verdict.GoodSatiety || !FoodZoneSystem.SimpleFoodUseless(byEntity, stack)) return true;

            EatContext.Current.Blocked = true;
            FoodZoneSystem.Notify(byEntity, "foodzones-simplefood");
            // Returning false skips the original eat, so the stack is not consumed; the finalizer
            // still runs and clears the pushed context.
            return false;
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) EatContext.Current = null;
            return __exception;
        }

        /// <summary>
        /// Counts as food if it has nutrition properties or carries an expandedSats attribute.
        /// </summary>
        private static bool IsFood(EntityAgent eater, ItemStack stack) =>
            stack.Collectible.GetNutritionProperties(eater.World, stack, eater) != null
            || stack.Attributes?.HasAttribute("expandedSats") == true;
    }

    /// <summary>Питьё из ёмкости: вердикт по содержимому, только на сервере.</summary>
    [HarmonyPatch(typeof(BlockLiquidContainerBase), nameof(BlockLiquidContainerBase.tryEatStop))]
    public static class Drink
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Prefix(BlockLiquidContainerBase __instance, float secondsUsed, ItemSlot slot, EntityAgent byEntity, out bool __state)
        {
            __state = false;
            if (!FoodZoneSystem.Active || EatContext.Current != null || secondsUsed < 0.95f) return;
            if (byEntity is not EntityPlayer || byEntity.World.Side != EnumAppSide.Server || slot?.Itemstack == null) return;

            // The verdict is taken from the liquid inside the container, not from the container
            // stack.
            var contents = __instance.GetContent(slot.Itemstack);
            if (contents?.Collectible == null) return;

            __state = EatContext.Push(FoodQuality.OfStack(byEntity.World, contents), drinking: true);
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) EatContext.Current = null;
            return __exception;
        }
    }

    /// <summary>Еда из миски: вердикт по содержимому; порции сверх места в зоне
    /// не съедаются и возвращаются вызывающему.</summary>
    [HarmonyPatch(typeof(BlockMeal), nameof(BlockMeal.Consume))]
    public static class EatMeal
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Prefix(BlockMeal __instance, IWorldAccessor world, IPlayer eatingPlayer, ItemSlot inSlot,
            ItemStack[] contentStacks, ref float remainingServings, bool mulwithStackSize, out State __state)
        {
            __state = null;
            var existing = EatContext.Current;
            // Runs when there is no context or an existing meal context; any other existing
            // context means another eating path owns this call.
            if (!FoodZoneSystem.Active || (existing is { Meal: false }) || world.Side != EnumAppSide.Server) return;
            if (eatingPlayer?.Entity is not { } player) return;

            // Reuses an outer meal verdict when one exists and pushes a new context only when none
            // existed.
            var verdict = existing?.Verdict ?? FoodQuality.OfMeal(world, inSlot?.Itemstack, contentStacks);
            __state = new State { Pushed = existing == null && EatContext.Push(verdict) };

            if (player.GetBehavior<EntityBehaviorHunger>() is not { } hunger) return;

            var mul = __instance.GetNutritionHealthMul(null, inSlot, player);
            var props = BlockMeal.GetContentNutritionProperties(world, inSlot, contentStacks, player, mulwithStackSize, mul[0], mul[1]);
            // Null property entries are skipped and a null list gives 0, which leaves the servings
            // uncapped.
            var full = props?.Where(p => p != null).Sum(p => p.Satiety) ?? 0f;
            if (full <= 0f) return;

            var cfg = FoodZoneSystem.Config;
            // covered is how many servings fit in the remaining room: with room 150 and 300
            // satiety per serving, covered is 0.5.
            var covered = FoodZoneSystem.RawRoom(hunger.Saturation, hunger.MaxSaturation, verdict.Good, cfg.ZoneBorder,
                              cfg.BaseGainMultiplier, cfg.PremiumGainMultiplier) / full;
            if (covered >= remainingServings) return;   // под лимитом

            // Жидкая еда при неполной жажде не ограничивается.
            if (contentStacks != null
                && contentStacks.Any(c => FoodZoneSystem.HydrationOf(c) > 0f)
                && FoodZoneSystem.ThirstNotFull(player)) return;

            // With 2 servings left and covered 0.5, 1.5 servings are held back and only 0.5 are
            // eaten.
            __state.Held = remainingServings - covered;
            remainingServings = covered;
            // The notice appears only when nothing fits and the food is not good.
            if (covered <= 0f && !verdict.Good) FoodZoneSystem.Notify(player, "foodzones-simplefood");
        }

        [HarmonyPostfix]
        public static void Postfix(ref float __result, State __state)
        {
            // Adds the held-back servings to the returned value so they stay in the bowl.
            if (__state is { Held: > 0f }) __result += __state.Held;
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, State __state)
        {
            if (__state is { Pushed: true }) EatContext.Current = null;
            return __exception;
        }

        public sealed class State
        {
            public bool Pushed;
            public float Held;
        }
    }

    /// <summary>Доедание миски: контекст вердикта по содержимому контейнера.</summary>
    [HarmonyPatch(typeof(BlockMeal), nameof(BlockMeal.tryFinishEatMeal))]
    public static class FinishMeal
    {
        [HarmonyPrefix, HarmonyPriority(Priority.First)]
        public static void Prefix(ItemSlot slot, EntityAgent byEntity, out bool __state)
        {
            __state = false;
            if (!FoodZoneSystem.Active || EatContext.Current != null) return;
            if (byEntity is not EntityPlayer || byEntity.World.Side != EnumAppSide.Server) return;

            var stack = slot?.Itemstack;
            if (stack?.Collectible is not IBlockMealContainer block) return;

            var contents = block.GetNonEmptyContents(byEntity.World, stack);
            // The finish flag marks this context as coming from finishing a meal.
            __state = EatContext.Push(FoodQuality.OfMeal(byEntity.World, stack, contents), meal: true);
        }

        [HarmonyFinalizer]
        public static Exception Finalizer(Exception __exception, bool __state)
        {
            if (__state) EatContext.Current = null;
            return __exception;
        }
    }

    /// <summary>Прирост сытости ограничивается зоной; хорошая еда получает премиальный
    /// множитель. Сытность хороших напитков копится в контексте для диеты.</summary>
    [HarmonyPatch(typeof(EntityBehaviorHunger), "OnEntityReceiveSaturation")]
    public static class Saturation
    {
        [HarmonyPrefix]
        public static bool Prefix(EntityBehaviorHunger __instance, ref float saturation, EnumFoodCategory foodCat, ref float nutritionGainMultiplier)
        {
            if (!FoodZoneSystem.Active || saturation <= 0f) return true;
            if (__instance.entity is not EntityPlayer || __instance.entity.World.Side != EnumAppSide.Server) return true;

            var ctx = EatContext.Current;
            // A blocked context cancels the whole saturation gain.
            if (ctx is { Blocked: true }) return false;   // простая еда: уведомление уже показано

            if (ctx is { Verdict: { Drink: true, Good: true } })
            {
                // Satiety from good drinks is accumulated here and turned into diet later by the
                // thirst patch's DrinkDiet.
                ctx.DrinkSatiety += saturation;
                ctx.DrinkCategory = foodCat;
            }

            var cfg = FoodZoneSystem.Config;
            var gain = FoodZoneSystem.Gain(__instance.Saturation, __instance.MaxSaturation,
                saturation, ctx?.Verdict.GoodSatiety == true, cfg.ZoneBorder,
                cfg.BaseGainMultiplier, cfg.PremiumGainMultiplier, out var end);

            // When the zone allows no gain, the original is skipped and saturation stays
            // unchanged.
            if (gain <= 0f) return false;   // прироста нет

            // Rescales the multiplier so diet follows end rather than gain: with gain 40, end 20,
            // premium 1.5 and multiplier 1, it becomes 0.75, and 40 × 0.75 gives 30, which is 20 ×
            // 1.5.
            nutritionGainMultiplier *= end * cfg.PremiumDietMultiplier / gain;
            saturation = gain;
            return true;
        }
    }

    /// <summary>Прирост жажды (HydrateOrDiedrate) ограничивается зоной; питьё хороших
    /// жидкостей добавляет диету в категорию напитка.</summary>
    [HarmonyPatch]
    public static class Thirst
    {
        private static MethodBase Target() =>
            AccessTools.TypeByName("HydrateOrDiedrate.EntityBehaviorThirst") is { } type
                ? AccessTools.Method(type, "ModifyThirst")
                : null;

        /// <summary>
        /// Harmony skips this patch when Prepare returns false, so it applies only when the thirst
        /// behaviour type and method exist.
        /// </summary>
        private static bool Prepare() => Target() != null;

        private static MethodBase TargetMethod() => Target();

        [HarmonyPrefix]
        public static bool Prefix(EntityBehavior __instance, ref float amount)
        {
            if (!FoodZoneSystem.Active || amount <= 0f) return true;
            if (__instance.entity is not EntityPlayer || __instance.entity.World.Side != EnumAppSide.Server) return true;
            // Players whose thirst level cannot be read keep the original behaviour.
            if (!FoodZoneSystem.TryGetThirst(__instance, out var level, out var max)) return true;

            var ctx = EatContext.Current;
            if (ctx is { Blocked: true }) return false;

            var cfg = FoodZoneSystem.Config;
            var gain = FoodZoneSystem.Gain(level, max, amount, ctx?.Verdict.GoodHydration == true, cfg.ZoneBorder,
                cfg.ThirstBaseMultiplier, cfg.ThirstPremiumMultiplier, out var end);

            // end / amount is the share of the drink that counts, so diet is credited even when
            // the thirst gain itself is cut to zero.
            if (ctx != null && end > 0f) DrinkDiet(__instance.entity, ctx, end / amount, cfg);

            if (gain <= 0f)
            {
                // The simple-drink notice appears only while drinking a liquid without good
                // hydration, with thirst at or above the border but not full.
                if (ctx is { Drinking: true, Verdict.GoodHydration: false }
                    && FoodZoneSystem.AtOrAboveBorder(level, max, cfg.ZoneBorder)
                    && level < max) FoodZoneSystem.Notify(__instance.entity, "foodzones-simpledrink");
                return false;
            }

            amount = gain;
            return true;
        }

        private static void DrinkDiet(Entity entity, EatContext ctx, float share, FoodZonesConfig cfg)
        {
            // With nothing accumulated from the saturation patch, no diet is added.
            if (ctx.DrinkSatiety <= 0f) return;
            var total = ctx.DrinkSatiety * Math.Clamp(share, 0f, 1f);
            // Zeroes the pool so a second thirst call in the same context cannot credit it again.
            ctx.DrinkSatiety = 0f;

            // The pool is already spent when the hunger bar is full, so that drink's diet is lost.
            if (entity.GetBehavior<EntityBehaviorHunger>() is not { } hunger || hunger.Saturation >= hunger.MaxSaturation) return;

            // With 100 pooled satiety and a share of 0.5, total is 50 and value is 20 times
            // PremiumDietMultiplier.
            var value = total / 2.5f * cfg.PremiumDietMultiplier;
            var max = hunger.MaxSaturation;
            // Each level is capped at MaxSaturation; categories not listed here add nothing.
            switch (ctx.DrinkCategory)
            {
                case EnumFoodCategory.Fruit: hunger.FruitLevel = Math.Min(max, hunger.FruitLevel + value); break;
                case EnumFoodCategory.Vegetable: hunger.VegetableLevel = Math.Min(max, hunger.VegetableLevel + value); break;
                case EnumFoodCategory.Protein: hunger.ProteinLevel = Math.Min(max, hunger.ProteinLevel + value); break;
                case EnumFoodCategory.Grain: hunger.GrainLevel = Math.Min(max, hunger.GrainLevel + value); break;
                case EnumFoodCategory.Dairy: hunger.DairyLevel = Math.Min(max, hunger.DairyLevel + value); break;
            }
        }
    }
}
