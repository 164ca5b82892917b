// Stand-in for the game's recipes of Vintagestory.API.Common: RecipeBase, GridRecipe and crafting ingredients.
using System.Runtime.CompilerServices;
using Vintagestory.API.Util;

namespace Vintagestory.API.Common;

public interface IRecipeIngredientBase
{
    bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true);
}

public class CraftingRecipeIngredient : IRecipeIngredientBase
{
    public EnumItemClass Type;
    public AssetLocation Code;
    public int Quantity = 1;
    public JsonObject Attributes;
    public string[] AllowedVariants;
    public bool IsTool;
    public int ToolDurabilityCost = 1;
    public int DurabilityChange;
    public bool Consume = true;
    public bool Break;
    public JsonItemStack ReturnedStack;
    public bool IsWildCard;
    public ItemStack ResolvedItemStack;

    // Finds the collectible the code names; a wildcard code stays unresolved and matches by pattern.
    public bool Resolve(IWorldAccessor resolver, string sourceForErrorLogging = null)
    {
        if (Code == null) return false;
        IsWildCard = Code.Path.Contains('*') || Code.Domain == "*";
        if (IsWildCard) return true;
        CollectibleObject found = Type == EnumItemClass.Block ? resolver.GetBlock(Code) : resolver.GetItem(Code);
        ResolvedItemStack = found == null ? null : new ItemStack(found, Quantity);
        return ResolvedItemStack != null;
    }

    /// <summary>
    /// This stub matches only by class, code and size, while the game also compares the input's
    /// attributes with the resolved stack, so ingredients that differ only by attributes are not
    /// told apart here.
    /// </summary>
    public bool SatisfiesAsIngredient(ItemStack inputStack, bool checkStacksize = true)
    {
        if (inputStack?.Collectible?.Code == null) return false;
        if (inputStack.Class != Type) return false;
        bool codeMatches = IsWildCard || Code?.Path?.Contains('*') == true
            ? WildcardUtil.Match(Code, inputStack.Collectible.Code, AllowedVariants)
            : inputStack.Collectible.Code.Equals(Code);
        return codeMatches && (!checkStacksize || inputStack.StackSize >= Quantity);
    }

    public CraftingRecipeIngredient Clone()
    {
        CraftingRecipeIngredient copy = (CraftingRecipeIngredient)MemberwiseClone();
        copy.Code = Code?.Clone();
        copy.ResolvedItemStack = ResolvedItemStack?.Clone();
        return copy;
    }
}

public class RecipeBase
{
    public AssetLocation Name;
    public bool Enabled = true;
    public CraftingRecipeIngredient Output;

    // Puts a copy of the resolved output into the output slot.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GenerateOutputStack(ItemSlot[] inputSlots, ItemSlot outputSlot)
    {
        outputSlot.Itemstack = Output?.ResolvedItemStack?.Clone();
    }
}

public class GridRecipe : RecipeBase
{
    public string IngredientPattern;
    public int Width = 3;
    public int Height = 3;
    public Dictionary<string, CraftingRecipeIngredient> Ingredients = new Dictionary<string, CraftingRecipeIngredient>();
    public CraftingRecipeIngredient[] ResolvedIngredients;
    public string RequiresTrait;

    // Resolves the ingredients and the output; the pattern (rows split by ',' or tab, '_' or ' ' for empty)
    // gives ResolvedIngredients, one entry per grid cell.
    public bool ResolveIngredients(IWorldAccessor world)
    {
        bool ok = true;
        foreach (CraftingRecipeIngredient ingredient in Ingredients.Values)
        {
            ok &= ingredient.Resolve(world, "grid recipe " + Name);
        }
        if (Output != null) ok &= Output.Resolve(world, "grid recipe " + Name);
        string pattern = (IngredientPattern ?? "").Replace(",", "").Replace("\t", "");
        ResolvedIngredients = new CraftingRecipeIngredient[Width * Height];
        for (int i = 0; i < ResolvedIngredients.Length && i < pattern.Length; i++)
        {
            string key = pattern[i].ToString();
            ResolvedIngredients[i] = Ingredients.TryGetValue(key, out CraftingRecipeIngredient ingredient) ? ingredient.Clone() : null;
        }
        return ok;
    }
}
