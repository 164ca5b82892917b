/*
 * Declares the positive mason trait and gives it the recipe returned by RepairKitRecipes.Mason().
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits.Craft;

public class MasonTrait : TraitBase
{
    protected override void Build()
    {
        Builder.Code("mason").Type(EnumTraitType.Positive).AddRecipe(RepairKitRecipes.Mason());
    }
}
