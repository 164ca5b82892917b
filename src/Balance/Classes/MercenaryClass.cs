/*
 * The mercenary settler class, with the field medic trait and no gear.
 */
using IxdeTo.Balance.Classes.Traits.Craft;

namespace IxdeTo.Balance.Classes;

public class MercenaryClass : CharacterClass
{
	public MercenaryClass() : base([new FieldMedicTrait()], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("mercenary");
	}
}
