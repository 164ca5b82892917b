/*
 * Turns configured items into reusable schematics at server start and shapes their wear
 * afterwards. Apply writes each schematic's configured durability onto its collectible, and gives
 * ink and quill its durability from the config. It then rewrites every resolved grid-recipe
 * ingredient that is a schematic so the schematic is kept and loses durability. The Harmony
 * patches act on each stack: originals survive zero durability, while stacks flagged as copies can
 * break, get half the maximum durability and gain a name suffix.
 */
using HarmonyLib;
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.API.Config;
using Vintagestory.API.Server;

namespace IxdeTo.Balance.Schematics;

/// <summary>
/// Схематики как многоразовые инструменты: прочность из конфига, в рецептах
/// они не расходуются, а теряют прочность; оригинал не ломается.
/// </summary>
public static class SchematicWear {
    public static void Apply(ICoreServerAPI api) {
        if (!SchematicCatalog.Config.Enabled) return;
        int types = 0;
        foreach (CollectibleObject? collectible in api.World.Collectibles) {
            if (collectible?.Code == null) continue;
            SchematicSettings? settings = SchematicCatalog.Find(collectible);
            if (settings != null) {
                collectible.Durability = settings.Durability;
                types++;
            } else if (collectible.Code.Equals(new AssetLocation("game", "inkandquill")))
                collectible.Durability = SchematicCatalog.Config.InkQuillDurability;
        }
        int recipes = 0;
        foreach (GridRecipe recipe in api.World.GridRecipes) {
            bool ownRecipe = recipe.Name?.Domain == "lhbalancesync";
            // Only resolved ingredients are seen, so this must run after recipes resolve; a recipe
            // without them is left unchanged.
            foreach (CraftingRecipeIngredient? ingredient in recipe.ResolvedIngredients ?? System.Array.Empty<CraftingRecipeIngredient>()) {
                if (ingredient?.ResolvedItemStack == null || SchematicCatalog.Find(ingredient.ResolvedItemStack.Collectible) == null) continue;
                // В своих рецептах износ — по стоимости из рецепта (не меньше 1), в чужих — 1.
                int cost = ownRecipe ? System.Math.Max(1, ingredient.ToolDurabilityCost) : 1;
                // With Consume false and a negative DurabilityChange, the schematic is not used up
                // and loses cost durability instead; an own recipe with ToolDurabilityCost 0
                // still costs 1.
                ingredient.IsTool = false;
                ingredient.Consume = false;
                ingredient.DurabilityChange = -cost;
                ingredient.ToolDurabilityCost = cost;
                ingredient.Break = false;
                ingredient.ReturnedStack = null;
                // This counts ingredients, so a recipe with two schematics adds 2.
                recipes++;
            }
        }
        api.Logger.Notification("[IxdeTo] Чертежи: прочность у {0} предметов, износ в {1} ингредиентах рецептов", types, recipes);
    }

    /// <summary>Оригинал схематика при нулевой прочности не исчезает; копия ломается.</summary>
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.DamageItem))]
    public static class NeverDestroy {
        public static void Prefix(ItemSlot itemSlot, ref bool destroyOnZeroDurability) {
            ItemStack? stack = itemSlot?.Itemstack;
            if (SchematicCatalog.Find(stack?.Collectible) == null) return;
            // The flag is overwritten both ways: an original is never destroyed even if the caller
            // asked for it, and a copy is destroyed even if the caller did not.
            destroyOnZeroDurability = SchematicCatalog.IsCopy(stack); // Ломается только копия.
        }
    }

    /// <summary>У копии прочность вдвое меньше, но не меньше 1.</summary>
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetMaxDurability))]
    public static class CopyDurability {
        public static void Postfix(ItemStack itemstack, ref int __result) {
            // Integer halving turns 7 into 3, and 1 into 0, which is raised to 1. This applies to
            // any stack that carries the copy flag, whether or not it is a schematic.
            if (SchematicCatalog.IsCopy(itemstack)) __result = System.Math.Max(1, __result / 2);
        }
    }

    /// <summary>К имени копии добавляется суффикс.</summary>
    [HarmonyPatch(typeof(CollectibleObject), nameof(CollectibleObject.GetHeldItemName))]
    public static class CopyName {
        public static void Postfix(ItemStack itemStack, ref string __result) {
            if (SchematicCatalog.IsCopy(itemStack)) __result += Lang.Get("lhbalancesync:schematic-copy-suffix");
        }
    }
}
