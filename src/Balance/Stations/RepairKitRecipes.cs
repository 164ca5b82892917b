/*
 * Builds the two 3×3 repair kit grid recipes. Both share leather (L), resin (R) and linen (F), and
 * each trade adds its own keyed ingredients. The output is the matching "repairkit-{type}" item in
 * the lhbalancesync domain.
 */
using Vintagestory.API.Common;
using Vintagestory.API.Datastructures;
using IxdeTo.Core;

namespace IxdeTo.Balance.Stations;

/// <summary>
/// The grid recipes for the two repair kits, one per trade.
/// </summary>
public static class RepairKitRecipes
{
    /// <summary>
    /// A Carpenter's Repair Kit: planks, nails, rendered fat, leather, resin and linen.
    /// </summary>
    public static GridRecipe Carpenter() => Kit(
        "carpenter", "PNP,LRL,TF_", ('P', "plank-*", 4), ('N', "metalnailsandstrips-*", 1),
        ('T', "fat-rendered", 1));

    /// <summary>
    /// A Mason's Repair Kit: stone, clay, leather, resin and linen.
    /// </summary>
    public static GridRecipe Mason() => Kit(
        "mason", "SCS,LRL,_F_", ('S', "stone-*", 4), ('C', "clay-*", 4));

    /// <summary>
    /// The shared keys are added first and each trade's tuples are added after them. A tuple that
    /// reuses L, R or F would be added again under that key.
    /// </summary>
    private static GridRecipe Kit(string type, string pattern, params (char Key, string Code, int Quantity)[] ingredients)
    {
        var builder = new RecipeBuilder()
            .SetPattern(pattern, 3, 3)
            .AddIngredient('L', Item("leather-*", 1))
            .AddIngredient('R', Item("resin", 1))
            .AddIngredient('F', Block("linen-*"));
        foreach (var (key, code, quantity) in ingredients)
        {
            builder.AddIngredient(key, Item(code, quantity));
        }

        // The type argument only forms the output code, so "carpenter" yields
        // lhbalancesync:repairkit-carpenter.
        return builder.SetOutput(new CraftingRecipeIngredient
        {
            Type = EnumItemClass.Item,
            Code = new AssetLocation("lhbalancesync", $"repairkit-{type}"),
            Quantity = 1,
        }).Build(null, resolve: false);
    }

    /// <summary>
    /// Every ingredient code is placed in the "game" domain, with wildcards kept as written.
    /// </summary>
    private static CraftingRecipeIngredient Item(string code, int quantity) => new()
    {
        Type = EnumItemClass.Item,
        Code = new AssetLocation("game", code),
        Quantity = quantity,
    };

    /// <summary>
    /// No quantity is set for block ingredients such as linen.
    /// </summary>
    private static CraftingRecipeIngredient Block(string code) => new()
    {
        Type = EnumItemClass.Block,
        Code = new AssetLocation("game", code),
    };
}
