/*
 * A Harmony prefix that makes cooking-container recipe matching try non-food recipes with a
 * product before anything else, and falls back to the game's own lookup when none of them applies.
 */
using System.Collections.Generic;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Fixes;

[HarmonyPatch(typeof(BlockCookingContainer), "GetMatchingCookingRecipe")]
public static class CookingRecipePriority
{
    [HarmonyPrefix]
    public static bool PreferProductRecipes(IWorldAccessor world, ItemStack[] stacks, ref int quantityServings, ref CookingRecipe __result)
    {
        // Returning true when the recipe list is unavailable lets the original method run
        // unchanged.
        List<CookingRecipe> recipes = ApiAdditions.GetCookingRecipes(world.Api);
        if (recipes == null)
        {
            return true;
        }

        foreach (CookingRecipe recipe in recipes)
        {
            // Only recipes that have a CooksInto product and are not food are checked here. Food
            // recipes are left to the original method.
            if (recipe.CooksInto != null && !recipe.IsFood)
            {
                int quantity = 0;
                // A recipe is also taken when Matches leaves quantity at -1, and that -1 is passed
                // back as the servings count.
                if (recipe.Matches(stacks, ref quantity) || quantity == -1)
                {
                    quantityServings = quantity;
                    __result = recipe;
                    // Returning false skips the original method, so the product recipe chosen here
                    // is the result.
                    return false;
                }
            }
        }

        // No product recipe matched, so the original method runs its normal search.
        return true;
    }
}
