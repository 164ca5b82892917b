/*
 * Grades a food stack or a cooked meal as good or simple. Config masks decide first, so an
 * excepted item is graded without a spoilage check. After that, any started perishing makes an
 * item simple, and a drink is graded only by the simple-drinks masks. Other food sums its own tree
 * plus the trees of its madeWith codes and compares the total with GoodScore. When StepsFor
 * returns null, non-drink food is always simple.
 */
namespace IxdeTo.Balance.FoodZones;

using System.Linq;
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using Vintagestory.API.Util;
using Vintagestory.GameContent;

// Оценка стека: сначала исключения конфига, затем гниль, питьё и глубина дерева ингредиентов.
public static class FoodQuality
{
    public static FoodVerdict OfStack(IWorldAccessor world, ItemStack stack)
    {
        var config = FoodZoneSystem.ConfigFor(world);
        var code = stack.Collectible.Code.ToString();
        if (Matches(config.GoodFood, code))
        {
            return new FoodVerdict(true, 0, "исключение: хорошая");
        }

        if (Matches(config.SimpleFood, code))
        {
            return new FoodVerdict(false, 0, "исключение: простая");
        }

        if (Rotting(world, stack))
        {
            return new FoodVerdict(false, 0, "начала гнить");
        }

        if (IsDrink(stack))
        {
            var simple = Matches(config.SimpleDrinks, code);
            // A drink's depth is reported as Score but does not affect Good; without a graph it is
            // 0.
            var depth = FoodZoneSystem.StepsFor(world)?.Tree(code) ?? 0;
            return new FoodVerdict(!simple, depth, simple ? "простое питьё" : "питьё", true);
        }

        var steps = FoodZoneSystem.StepsFor(world);
        if (steps == null)
        {
            return new FoodVerdict(false, 0, "граф не построен");
        }

        // One shared dictionary merges the item's tree with the trees of its madeWith codes, so a
        // common ancestor counts once.
        var portion = new Dictionary<string, double>();
        AddPortion(steps, stack, portion);
        var score = portion.Values.Sum();
        return new FoodVerdict(score >= config.GoodScore, score, "глубина");
    }

    // Блюдо: вес посуды плюс глубина всех его ингредиентов; гниль любой части портит всё.
    public static FoodVerdict OfMeal(IWorldAccessor world, ItemStack? meal, ItemStack?[]? contents)
    {
        if (meal != null && Rotting(world, meal))
        {
            return new FoodVerdict(false, 0, "начала гнить");
        }

        foreach (var item in contents ?? Array.Empty<ItemStack?>())
        {
            if (item?.Collectible != null && Rotting(world, item))
            {
                return new FoodVerdict(false, 0, "начала гнить");
            }
        }

        var steps = FoodZoneSystem.StepsFor(world);
        if (steps == null)
        {
            return new FoodVerdict(false, 0, "граф не построен");
        }

        var portion = new Dictionary<string, double>();
        foreach (var item in contents ?? Array.Empty<ItemStack?>())
        {
            if (item?.Collectible?.Code != null)
            {
                AddPortion(steps, item, portion);
            }
        }

        // A meal with no known recipe code uses cookingpot, and a kind with no weight adds 1.
        // Contents whose merged trees sum to 3 therefore score 4.
        var score = steps.Weight(MealKind(steps, meal)) + portion.Values.Sum();
        return new FoodVerdict(score >= FoodZoneSystem.ConfigFor(world).GoodScore, score, "глубина блюда");
    }

    private static string MealKind(FoodSteps steps, ItemStack? meal)
    {
        if (meal?.Collectible is BlockPie)
        {
            return FoodDepth.Oven;
        }

        return steps.MealKind(meal?.Attributes?.GetString("recipeCode"));
    }

    // Порция: сам код и всё, из чего стек сделан (атрибут madeWith).
    private static void AddPortion(FoodSteps steps, ItemStack stack, Dictionary<string, double> portion)
    {
        steps.AddSteps(stack.Collectible.Code.ToString(), portion);
        if (stack.Attributes?["madeWith"] is StringArrayAttribute madeWith && madeWith.value != null)
        {
            foreach (var code in madeWith.value)
            {
                if (!string.IsNullOrEmpty(code))
                {
                    steps.AddSteps(code, portion);
                }
            }
        }
    }

    public static bool IsLiquid(CollectibleObject? c) =>
        c != null && (c.Attributes?["waterTightContainerProps"].Exists ?? false);

    public static bool IsDrink(ItemStack stack) =>
        IsLiquid(stack.Collectible) && (!FoodZoneSystem.HydrationKnown || FoodZoneSystem.HydrationOf(stack) > 0f);

    private static bool Rotting(IWorldAccessor world, ItemStack stack)
    {
        // The check runs on a clone in a DummySlot, so updating the transition state leaves the
        // real stack untouched. Any positive perish level counts as rotting.
        var state = stack.Collectible.UpdateAndGetTransitionState(world, new DummySlot(stack.Clone()), EnumTransitionType.Perish);
        return state != null && state.TransitionLevel > 0f;
    }

    private static bool Matches(string[]? masks, string code)
    {
        if (masks == null)
        {
            return false;
        }

        var location = new AssetLocation(code);
        foreach (var mask in masks)
        {
            // Each mask is a wildcard asset location matched against the full code; empty entries
            // are skipped.
            if (!string.IsNullOrEmpty(mask) && WildcardUtil.Match(new AssetLocation(mask), location))
            {
                return true;
            }
        }

        return false;
    }
}
