/*
 * With the game's own classes disabled their traits are gone, so every grid recipe that requires
 * one of them is handed to the settler trait the config maps it to.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Server;

namespace IxdeTo.Balance.Classes;

public static class VanillaTraitRemap
{
	public static void Apply(ICoreServerAPI api, Dictionary<string, string> remap)
	{
		foreach (GridRecipe recipe in api.World.GridRecipes)
		{
			if (recipe.RequiresTrait != null && remap.TryGetValue(recipe.RequiresTrait, out string? trait))
				recipe.RequiresTrait = trait;
		}
	}
}
