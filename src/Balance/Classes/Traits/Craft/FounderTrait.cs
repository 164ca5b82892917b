/*
 * Declares a positive character trait with the code founder, adding no recipe restrictions or
 * extra recipes.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits.Craft;

public class FounderTrait : TraitBase
{
    protected override void Build()
    {
        Builder.Code("founder").Type(EnumTraitType.Positive);
    }
}
