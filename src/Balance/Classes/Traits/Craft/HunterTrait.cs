/*
 * Declares the positive hunter trait and makes the base-game hunterbackpack recipe exclusive to
 * characters who hold it.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits.Craft;

public class HunterTrait : TraitBase
{
    protected override void Build()
    {
        Builder.Code("hunter").Type(EnumTraitType.Positive).MakeRecipeExclusive(new AssetLocation("game", "hunterbackpack"));
    }
}
