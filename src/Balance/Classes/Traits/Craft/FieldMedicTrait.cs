/*
 * Declares the positive fieldmedic trait and marks two base-game recipes, the honey-sulfur linen
 * poultice and the clean bandage, as exclusive to it.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits.Craft;

public class FieldMedicTrait : TraitBase
{
    protected override void Build()
    {
        // whitelist + blacklist на 2 рецепта
        Builder.Code("fieldmedic").Type(EnumTraitType.Positive).MakeRecipeExclusive(new AssetLocation("game", "poultice-linen-honey-sulfur")).MakeRecipeExclusive(new AssetLocation("game", "bandage-clean"));
    }
}
