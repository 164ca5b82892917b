/*
 * Builds a grid recipe from a pattern (rows split by commas, '_' an empty cell), keyed
 * ingredients and an output. Adding a key twice keeps the last ingredient. Build resolves the
 * ingredients against the world only when asked.
 */
using Vintagestory.API.Common;

namespace IxdeTo.Core;

public class RecipeBuilder
{
	private string _pattern = "";
	private int _width;
	private int _height;
	private readonly Dictionary<string, CraftingRecipeIngredient> _ingredients = new();
	private CraftingRecipeIngredient? _output;

	public RecipeBuilder SetPattern(string pattern, int width, int height)
	{
		_pattern = pattern;
		_width = width;
		_height = height;
		return this;
	}

	public RecipeBuilder AddIngredient(char key, CraftingRecipeIngredient ingredient)
	{
		_ingredients[key.ToString()] = ingredient;
		return this;
	}

	public RecipeBuilder SetOutput(CraftingRecipeIngredient output)
	{
		_output = output;
		return this;
	}

	public GridRecipe Build(IWorldAccessor? world, bool resolve)
	{
		var recipe = new GridRecipe
		{
			IngredientPattern = _pattern,
			Width = _width,
			Height = _height,
			Ingredients = _ingredients,
			Output = _output,
			Name = _output?.Code,
		};
		if (resolve && world != null)
			recipe.ResolveIngredients(world);
		return recipe;
	}
}
