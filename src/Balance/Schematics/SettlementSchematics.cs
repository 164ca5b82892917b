/*
 * Removes crafting recipes that make a gated output without its schematic, and penalises unstamped
 * items. Apply asks IsBypass about each grid recipe and deletes the matches; recipes from the
 * lhbalancesync domain are exempt. The two Harmony postfixes check the stamp through
 * SchematicCatalog.IsUncertified, then cut the maximum durability or extend the held name.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;
using Vintagestory.API.Util;

namespace IxdeTo.Balance.Schematics;

/// <summary>
/// Схематики поселений: рецепты верстака, чей выход по конфигу закрыт
/// схематиком, но без этого схематика в ингредиентах, убираются.
/// </summary>
public static class SettlementSchematics {
    public static void Apply(ICoreServerAPI api) {
        var gates = SchematicCatalog.Config.Gates;
        if (!SchematicCatalog.Config.Enabled || gates == null || gates.Count == 0) return;
        // The matches are copied into a list first, because GridRecipes is modified in the loop
        // below.
        var removed = api.World.GridRecipes.Where(r => IsBypass(r, gates)).ToList();
        foreach (GridRecipe recipe in removed) {
            api.World.GridRecipes.Remove(recipe);
            api.Logger.Notification("[IxdeTo] Схематики поселений: убран рецепт {0} без схематика ({1})", recipe.Name, recipe.Output?.ResolvedItemStack?.Collectible?.Code);
        }
        api.Logger.Notification("[IxdeTo] Схематики поселений: убрано рецептов в обход схематика — {0}", removed.Count);
    }

    /// <summary>
    /// Рецепт не из lhbalancesync, чей выход подпадает под правило конфига,
    /// а ни в одном ингредиенте нет схематика. Сверка — по точному коду
    /// схематика; решает первое совпавшее правило.
    /// </summary>
    private static bool IsBypass(GridRecipe recipe, Dictionary<string, string> gates) {
        var output = recipe.Output?.ResolvedItemStack?.Collectible?.Code;
        if (output == null || recipe.Name?.Domain == "lhbalancesync") return false;
        // Only the first gate whose wildcard matches the output decides. Later gates are not
        // tried, even if the recipe carries their schematic.
        foreach ((string wildcard, string schematic) in gates) {
            if (!WildcardUtil.Match(new AssetLocation(wildcard), output)) continue;
            var code = new AssetLocation(schematic);
            // The result is true when no ingredient has exactly that code, and also when
            // ResolvedIngredients is null.
            return recipe.ResolvedIngredients?.Any(i => i?.ResolvedItemStack?.Collectible?.Code?.Equals(code) == true) != true;
        }
        return false;
    }

    /// <summary>
    /// Без печати прочность умножается на множитель из конфига, но не ниже 1.
    /// </summary>
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetMaxDurability))]
    public static class UncertifiedDurability {
        public static void Postfix(ItemStack itemstack, ref int __result) {
            // Results of 1 or less are left alone. With a multiplier of 0.5, 200 becomes 100; with
            // 0.25, 3 truncates to 0 and is raised to 1. This postfix and CopyDurability change
            // the same result, so an unstamped copy gets both reductions.
            if (__result > 1 && SchematicCatalog.IsUncertified(itemstack))
                __result = System.Math.Max(1, (int)(__result * SchematicCatalog.Config.UncertifiedDurabilityMul));
        }
    }

    /// <summary>К имени предмета без печати добавляется суффикс.</summary>
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldItemName))]
    public static class UncertifiedName {
        public static void Postfix(ItemStack itemStack, ref string __result) {
            if (SchematicCatalog.IsUncertified(itemStack)) __result += Lang.Get("lhbalancesync:uncertified-suffix");
        }
    }
}
