/*
 * Takes over parts of the IndustrialStory chemistry apparatus so that receiving flasks match
 * recipes and absorb gas correctly, and vessel output uses registered item objects. Every target
 * type is found by name, so each patch's Prepare skips it when that mod is absent. FlaskMatch and
 * FlaskAbsorb both go through the local MatchFlaskRecipe, which reads the recipe system's
 * recipesByDevice table by reflection. FlaskAbsorb then works out how many whole gas portions the
 * water and product slots allow and moves items to match. Own, used by both FlaskAbsorb and
 * VesselOutput, rebuilds a stack on the world's registered collectible that has the same code.
 */
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Integrations;

public static class IndustrialStoryApparatusFix
{
    private static Type VesselType
    {
        get { return AccessTools.TypeByName("IndustrialStory.ApparatusReactionVesselEntity"); }
    }

    private static Type FlaskType
    {
        get { return AccessTools.TypeByName("IndustrialStory.ApparatusReceivingFlaskEntity"); }
    }

    private static Type RecipeSystemType
    {
        get { return AccessTools.TypeByName("IndustrialStory.ApparatusRecipeSystem"); }
    }

    /// <summary>
    /// Returns the stack unchanged when it is null, has no collectible, the world has nothing
    /// registered under that code, or it already points at the registered instance. Otherwise it
    /// builds a new stack on the registered collectible with the same size and a clone of the
    /// attributes, leaving the input stack untouched.
    /// </summary>
    private static ItemStack Own(IWorldAccessor world, ItemStack stack)
    {
        if (stack?.Collectible == null)
            return stack;

        CollectibleObject live = stack.Class == EnumItemClass.Item
            ? (CollectibleObject)world.GetItem(stack.Collectible.Code)
            : world.GetBlock(stack.Collectible.Code);

        if (live == null || live == stack.Collectible)
            return stack;

        return new ItemStack(live, stack.StackSize) { Attributes = stack.Attributes?.Clone() };
    }

    /// <summary>
    /// Compares by code rather than by reference, so a stack built on a stale collectible still
    /// matches its registered counterpart; null on either side is never a match.
    /// </summary>
    private static bool SameCode(CollectibleObject a, CollectibleObject b)
    {
        return a != null && b != null && a.Code == b.Code;
    }

    /// <summary>
    /// Reads a JsonItemStack field from a recipe object by reflection and returns its resolved
    /// stack, or null when the field holds null or has no resolved stack.
    /// </summary>
    private static ItemStack Resolved(object recipe, string field)
    {
        return Traverse.Create(recipe)
            .Field(field)
            .GetValue<JsonItemStack>()
            ?.ResolvedItemstack;
    }

    /// <summary>
    /// Returns the first receivingflask recipe whose gasInput code equals gasCode and whose
    /// endInput, if it has one, has the same code as endInputStack. A recipe without an endInput
    /// matches any stack. An empty gasCode, a missing table or no match all give null.
    /// </summary>
    private static object MatchFlaskRecipe(string gasCode, ItemStack endInputStack)
    {
        if (string.IsNullOrEmpty(gasCode))
            return null;

        // recipesByDevice is read as a static field of the recipe system type; casting it to the
        // non-generic IDictionary avoids depending on its key and value types.
        var byDevice = Traverse.Create(RecipeSystemType).Field("recipesByDevice").GetValue() as IDictionary;
        var recipes = byDevice?["receivingflask"] as IEnumerable;
        if (recipes == null)
            return null;

        foreach (object recipe in recipes)
        {
            object gasInput = Traverse.Create(recipe).Field("gasInput").GetValue();
            if (gasInput == null || Traverse.Create(gasInput).Field("Code").GetValue<string>() != gasCode)
                continue;

            CollectibleObject endInput = Resolved(recipe, "endInput")?.Collectible;
            // When the recipe needs an end input, a null or empty endInputStack fails SameCode and
            // the recipe is skipped.
            if (endInput != null && !SameCode(endInputStack?.Collectible, endInput))
                continue;

            return recipe;
        }

        return null;
    }

    [HarmonyPatch]
    public static class FlaskMatch
    {
        private static bool Prepare()
        {
            return RecipeSystemType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(RecipeSystemType, "MatchFlaskRecipe");
        }

        /// <summary>
        /// Returning false skips the original entirely, so the flask recipe lookup always comes
        /// from the local MatchFlaskRecipe.
        /// </summary>
        private static bool Prefix(string gasCode, ItemStack endInputStack, ref object __result)
        {
            __result = MatchFlaskRecipe(gasCode, endInputStack);
            return false;
        }
    }

    [HarmonyPatch]
    public static class FlaskAbsorb
    {
        private static bool Prepare()
        {
            return FlaskType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(FlaskType, "TryAbsorbGas");
        }

        /// <summary>
        /// Fully replaces TryAbsorbGas. __result starts as false, so every early return reports
        /// that no gas was absorbed, and only the server side ever changes slot contents.
        /// </summary>
        private static bool Prefix(BlockEntity __instance, string gasCode, int gasUnits, ref bool __result)
        {
            __result = false;

            ICoreAPI api = __instance.Api;
            if (api == null || api.Side != EnumAppSide.Server || gasUnits <= 0)
                return false;

            var t = Traverse.Create(__instance);
            ItemSlot waterSlot = t.Property("WaterSlot").GetValue<ItemSlot>();
            ItemSlot productSlot = t.Property("ProductSlot").GetValue<ItemSlot>();

            object recipe = MatchFlaskRecipe(gasCode, waterSlot.Itemstack);
            if (recipe == null)
                return false;

            object gas = Traverse.Create(recipe).Field("gasInput").GetValue();
            // A recipe without gasInput costs one unit per portion; a zero or negative quantity
            // would break the division below, so absorption stops here.
            int gasPerPortion = gas == null ? 1 : Traverse.Create(gas).Field("Quantity").GetValue<int>();
            if (gasPerPortion <= 0)
                return false;

            // Zero water per portion means the recipe uses no water, so water sets no limit below.
            int waterPerPortion = Resolved(recipe, "endInput")?.StackSize ?? 0;
            // The product goes through Own so that anything placed in the slot uses the registered
            // collectible.
            ItemStack product = Own(api.World, Resolved(recipe, "product"));
            int productPerPortion = product?.StackSize ?? 0;

            // Example: 7 gas units at 2 per portion give 3 portions; 5 water at 2 per portion
            // allow 2. The smallest of the gas, water and product limits is used.
            int desiredPortions = gasUnits / gasPerPortion;
            int waterPortions = waterPerPortion > 0 ? waterSlot.StackSize / waterPerPortion : desiredPortions;
            int productPortions = desiredPortions;
            if (productPerPortion > 0)
            {
                // The product slot holds up to 10 litres, converted to items through the product's
                // liquid props, and a product without liquid props counts as one item per litre.
                // Example: 100 items per litre gives a capacity of 1000; with 400 already present
                // and 50 per portion, 12 portions fit. A slot holding a different product allows
                // none.
                float outItemsPerLitre = BlockLiquidContainerBase.GetContainableProps(product)?.ItemsPerLitre ?? 1f;
                int capacity = (int)(10f * outItemsPerLitre);
                int occupied = productSlot.Empty ? 0 : productSlot.StackSize;
                productPortions = productSlot.Empty || SameCode(productSlot.Itemstack.Collectible, product.Collectible)
                    ? (capacity - occupied) / productPerPortion
                    : 0;
            }

            int portions = Math.Min(desiredPortions, Math.Min(waterPortions, productPortions));
            if (portions <= 0)
                return false;

            // The water removed and the product added are both whole multiples of the same portion
            // count, so they stay in step.
            if (waterPerPortion > 0)
                waterSlot.TakeOut(portions * waterPerPortion);

            if (productPerPortion > 0)
            {
                if (productSlot.Empty)
                {
                    // Cloned because product may be the recipe's own resolved stack, which must
                    // not be placed in the slot and then changed.
                    ItemStack newProduct = product.Clone();
                    newProduct.StackSize = portions * productPerPortion;
                    productSlot.Itemstack = newProduct;
                }
                else
                {
                    productSlot.Itemstack.StackSize += portions * productPerPortion;
                }
            }

            // Both slots and the block entity are marked dirty so that the changed contents are
            // saved and sent to clients.
            waterSlot.MarkDirty();
            productSlot.MarkDirty();
            __instance.MarkDirty(true);
            __result = true;
            return false;
        }
    }

    [HarmonyPatch]
    public static class VesselOutput
    {
        private static bool Prepare()
        {
            return VesselType != null;
        }

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(VesselType, "EmitToOutput");
        }

        /// <summary>
        /// Runs before EmitToOutput and swaps the emitted stack for one built on the registered
        /// collectible; while the block entity has no Api, the stack passes through unchanged.
        /// </summary>
        private static void Prefix(BlockEntity __instance, ref ItemStack stack)
        {
            if (__instance.Api == null)
                return;

            stack = Own(__instance.Api.World, stack);
        }
    }
}
