/*
 * Base for a character trait: a subclass fills the builder in Build, then Registry registers the
 * game trait, applies its recipe effects to the world's grid recipes and returns the trait code
 * for the class that lists it.
 */
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits;

/// <summary>
/// Базовый трейт: код, тип и рецепты, которые он закрывает или добавляет.
/// </summary>
public abstract class TraitBase
{
	protected TraitBuilder Builder = new();

	/// <summary>Наполняет <see cref="Builder"/>.</summary>
	protected abstract void Build();

	/// <summary>
	/// Собирает трейт, регистрирует его в <paramref name="registry"/> и возвращает его код.
	/// </summary>
	public string Registry(Core.Registry registry)
	{
		Build();
		return Builder.Registry(registry);
	}
}

public class TraitBuilder
{
	private string _code = "";
	private EnumTraitType _type;
	private readonly List<AssetLocation> _exclusive = [];
	private readonly List<GridRecipe> _recipes = [];

	public TraitBuilder Code(string code)
	{
		_code = code;
		return this;
	}

	public TraitBuilder Type(EnumTraitType type)
	{
		_type = type;
		return this;
	}

	/// <summary>Every grid recipe with this output requires the trait.</summary>
	public TraitBuilder MakeRecipeExclusive(AssetLocation output)
	{
		_exclusive.Add(output);
		return this;
	}

	/// <summary>The recipe is added to the world, requiring the trait.</summary>
	public TraitBuilder AddRecipe(GridRecipe recipe)
	{
		_recipes.Add(recipe);
		return this;
	}

	public string Registry(Core.Registry registry)
	{
		registry.RegisterTrait(new Trait { Code = _code, Type = _type, Attributes = new Dictionary<string, double>() });

		IWorldAccessor world = registry.Api.World;
		foreach (GridRecipe recipe in world.GridRecipes)
		{
			if (recipe.Output?.Code != null && _exclusive.Contains(recipe.Output.Code))
				recipe.RequiresTrait = _code;
		}

		foreach (GridRecipe recipe in _recipes)
		{
			recipe.RequiresTrait = _code;
			recipe.ResolveIngredients(world);
			world.GridRecipes.Add(recipe);
		}

		return _code;
	}
}
