/*
 * Declares a positive trait whose code is tinkerer and makes the base-game locusttrap recipe
 * exclusive to it.
 */
using IxdeTo.Balance.Stations;
using Vintagestory.API.Common;
using Vintagestory.GameContent;

namespace IxdeTo.Balance.Classes.Traits.Craft;

public class WatchmakerTrait : TraitBase
{
    protected override void Build()
    {
        Builder.Code("tinkerer").Type(EnumTraitType.Positive).MakeRecipeExclusive(new AssetLocation("game", "locusttrap"));
    }
}
