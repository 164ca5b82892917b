/*
 * The craftsman settler class, with the mason and watchmaker traits and no gear.
 */
using IxdeTo.Balance.Classes.Traits.Craft;

namespace IxdeTo.Balance.Classes;

public class CraftsmanClass : CharacterClass
{
	public CraftsmanClass() : base([new MasonTrait(), new WatchmakerTrait()], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("craftsman");
	}
}
