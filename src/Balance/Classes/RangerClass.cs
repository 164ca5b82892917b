/*
 * The ranger settler class, with the hunter trait and no gear.
 */
using IxdeTo.Balance.Classes.Traits.Craft;

namespace IxdeTo.Balance.Classes;

public class RangerClass : CharacterClass
{
	public RangerClass() : base([new HunterTrait()], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("ranger");
	}
}
