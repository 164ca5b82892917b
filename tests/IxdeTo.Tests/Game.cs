// The one boot of the mod for this test process: the stand-in's start routine, server and client,
// with the other mods' replacements loaded first, and a world holding a few grid recipes and the
// game's own class and trait assets.
using System.Reflection;
using IxdeTo;
using Vintagestory.API.Common;
using Vintagestory.Common;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace IxdeTo.Tests;

public static class Game
{
    /// <summary>
    /// A fresh temporary folder for each test process, so data from separate runs never mixes.
    /// </summary>
    public static readonly string DataPath = Path.Combine(Path.GetTempPath(), "ixdeto-tests-" + Guid.NewGuid());

    /// <summary>
    /// The boot runs once, on first use, and every test class gets the same server and client
    /// through Started.
    /// </summary>
    private static readonly Lazy<GameStarter> Boot = new(() =>
    {
        var game = new GameStarter(DataPath, Assembly.Load("OtherMods"), typeof(IxdeToModSystem).Assembly);
        var assets = (AssetManager)game.ServerApi.Assets;
        // Assets are set before Start so the game loads them. Bowyer is the trait the hunter class
        // lists and the long bow recipe requires.
        assets.Texts["game:config/traits.json"] = """[{ "Code": "bowyer", "Type": "Positive" }]""";
        StationsTests.AddGameTypes(assets);
        MachinePartsTests.AddTypes(assets);
        DecoStationsTests.AddTypes(assets);
        OtherStationsTests.AddTypes(assets);
        assets.Texts["game:config/characterclasses.json"] = """[{ "Code": "commoner", "Traits": [] }, { "Code": "hunter", "Traits": ["bowyer"] }]""";
        SchematicsTests.AddAssets(assets);
        // The callback fills each world's content; AddFoods is written to run for server and
        // client worlds alike.
        return game.Start(world =>
        {
            BalanceTests.AddContent(world);
            // Bare grid recipes with only a name and an output; only bow-long requires a trait.
            foreach (string output in new[] { "hunterbackpack", "locusttrap", "bandage-clean", "poultice-linen-honey-sulfur", "bow-long" })
            {
                world.GridRecipes.Add(new GridRecipe
                {
                    Name = new AssetLocation("game", output),
                    Output = new CraftingRecipeIngredient { Type = EnumItemClass.Item, Code = new AssetLocation("game", output) },
                    RequiresTrait = output == "bow-long" ? "bowyer" : null,
                });
            }
            FoodZonesTests.AddFoods(world);
            SchematicsTests.AddRecipes(world);
        });
    });

    public static GameStarter Started => Boot.Value;

    /// <summary>
    /// A code without a domain parses into the game domain.
    /// </summary>
    public static ItemStack Stack(IWorldAccessor world, string code, int size = 1) => new(world.GetItem(new AssetLocation(code)), size);

    /// <summary>
    /// Single throws when the server has no recipe, or more than one, for that output.
    /// </summary>
    public static GridRecipe ServerRecipe(string output) =>
        Started.ServerApi.World.GridRecipes.Single(recipe => recipe.Output.Code == new AssetLocation("game", output));
}
