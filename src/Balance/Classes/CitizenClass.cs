/*
 * The citizen settler class, the game's default (registered first): the founder and clothier
 * traits and no gear.
 */
using IxdeTo.Balance.Classes.Traits.Craft;

namespace IxdeTo.Balance.Classes;

public class CitizenClass : CharacterClass
{
	public CitizenClass() : base([new FounderTrait(), new ClothierTrait()], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("citizen");
	}
}
