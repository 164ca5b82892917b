/*
 * Checks the class and trait lists the game's CharacterSystem holds after the started game loaded
 * them, and the trait requirements on grid recipes. Class loading follows the static
 * Patcher.Config, while the trait remap is driven here through the stored lhbalancesync.json. A
 * test that changes either puts a default back and, for classes, reloads so the other tests see
 * the settler-only list again.
 */
using IxdeTo.Core;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Tests;

public class ClassesTests
{
    /// <summary>
    /// Looked up from the mod loader on each read; the tests change its lists in place.
    /// </summary>
    private static CharacterSystem Characters => Game.Started.ServerApi.ModLoader.GetModSystem<CharacterSystem>();

    [Fact]
    public void SettlerClassesReplaceTheGameClassesCitizenFirst()
    {
        var characters = Characters;

        // Eight settler classes with citizen first and six traits, with none of the game's classes
        // such as commoner.
        Assert.Equal(["citizen", "ranger", "miner", "mercenary", "craftsman", "peasant", "forester", "explorer"],
            characters.characterClasses.Select(characterClass => characterClass.Code));
        Assert.Equal(["founder", "clothier", "hunter", "fieldmedic", "mason", "tinkerer"], characters.traits.Select(trait => trait.Code));
        // Craftsman holds two traits, miner none.
        Assert.Equal(["mason", "tinkerer"], characters.characterClassesByCode["craftsman"].Traits);
        Assert.Empty(characters.characterClassesByCode["miner"].Traits);
        Assert.False(characters.characterClassesByCode.ContainsKey("commoner"));
        Assert.All(characters.characterClasses, characterClass => Assert.True(characterClass.Enabled));
    }

    [Fact]
    public void WithVanillaClassesKeptSettlerClassesAreAppendedOnce()
    {
        var characters = Characters;
        Patcher.Config = new Config { DisableVanillaClasses = false };
        try
        {
            // Loaded twice, so a second load must not append the settler classes again.
            characters.loadCharacterClasses();
            characters.loadCharacterClasses();

            // The game's commoner and hunter come first, then each settler class once; seven
            // traits in all.
            Assert.Equal(["commoner", "hunter", "citizen", "ranger", "miner", "mercenary", "craftsman", "peasant", "forester", "explorer"],
                characters.characterClasses.Select(characterClass => characterClass.Code));
            Assert.Equal(7, characters.traits.Count);
            Assert.Equal("citizen", characters.characterClassesByCode["citizen"].Code);
        }
        finally
        {
            Patcher.Config = new Config();
            // Reloading under the default config brings back the list the first test expects.
            characters.loadCharacterClasses();
        }
    }

    [Fact]
    public void CraftTraitsLockAndAddTheirRecipes()
    {
        Assert.Equal("hunter", Game.ServerRecipe("hunterbackpack").RequiresTrait);
        Assert.Equal("tinkerer", Game.ServerRecipe("locusttrap").RequiresTrait);
        Assert.Equal("fieldmedic", Game.ServerRecipe("bandage-clean").RequiresTrait);
        Assert.Equal("fieldmedic", Game.ServerRecipe("poultice-linen-honey-sulfur").RequiresTrait);

        // Single throws unless exactly one grid recipe has this output.
        GridRecipe kit = Game.Started.ServerApi.World.GridRecipes.Single(recipe => recipe.Output.Code == new AssetLocation("lhbalancesync", "repairkit-mason"));
        Assert.Equal("mason", kit.RequiresTrait);
        // Rows are comma separated and "_" marks an empty cell, 3 × 3 = 9 cells.
        Assert.Equal("SCS,LRL,_F_", kit.IngredientPattern);
        // Each resolved cell is mapped back to the ingredient key with the same code, so the
        // pattern letters must line up with the resolved cells in order, empty cells as null.
        Assert.Equal(["S", "C", "S", "L", "R", "L", null, "F", null],
            kit.ResolvedIngredients.Select(cell => cell == null ? null : kit.Ingredients.Single(pair => pair.Value.Code == cell.Code).Key));
    }

    [Fact]
    public void VanillaTraitsAreRemappedOnlyWhenVanillaClassesAreDisabled()
    {
        // Under the default config the game's longbow recipe is expected to require hunter.
        Assert.Equal("hunter", Game.ServerRecipe("bow-long").RequiresTrait);

        var api = Game.Started.ServerApi;
        var recipe = new GridRecipe { Output = new CraftingRecipeIngredient { Code = new AssetLocation("game", "bow-recurve") }, RequiresTrait = "bowyer" };
        api.World.GridRecipes.Add(recipe);
        // The config changes only in this stored file, so the check below holds only if
        // AssetsFinalize reads it from there; finally stores a default again.
        api.StoreModConfig(new Config { DisableVanillaClasses = false }, "lhbalancesync.json");
        try
        {
            // A second pass over the added recipe must leave "bowyer" as it is.
            api.ModLoader.GetModSystem<IxdeToModSystem>().AssetsFinalize(api);
            Assert.Equal("bowyer", recipe.RequiresTrait);
        }
        finally
        {
            api.World.GridRecipes.Remove(recipe);
            api.StoreModConfig(new Config(), "lhbalancesync.json");
        }
    }
}
