/*
 * Declares a positive character trait with the code clothier, adding no recipe restrictions or
 * extra recipes.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits.Craft;

public class ClothierTrait : TraitBase
{
    protected override void Build()
    {
        Builder.Code("clothier").Type(EnumTraitType.Positive);
    }
}
