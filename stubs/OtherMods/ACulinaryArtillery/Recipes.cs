// Stand-in for the ACulinaryArtillery mod: its recipe registry of mixing-bowl, dough and simmering recipes.
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace ACulinaryArtillery;

public class ACARecipeRegistrySystem : ModSystem
{
    public List<CookingRecipe> MixingRecipes = new();
    public List<DoughRecipe> DoughRecipes = new();
    public List<SimmerRecipe> SimmerRecipes = new();
}

// Each dough ingredient takes any one of its inputs.
public class DoughIngredient
{
    public CraftingRecipeIngredient[] Inputs = new CraftingRecipeIngredient[0];
}

public class DoughRecipe
{
    public string Code;
    public bool Enabled = true;
    public DoughIngredient[] Ingredients = new DoughIngredient[0];
    public JsonItemStack Output;
}

// Simmering the ingredients gives the simmering's smelted stack.
public class SimmerRecipe
{
    public string Code;
    public bool Enabled = true;
    public CraftingRecipeIngredient[] Ingredients = new CraftingRecipeIngredient[0];
    public CombustibleProperties Simmering;
}
