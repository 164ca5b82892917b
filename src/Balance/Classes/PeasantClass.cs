/*
 * The peasant settler class, with no craft traits and no gear.
 */
namespace IxdeTo.Balance.Classes;

public class PeasantClass : CharacterClass
{
	public PeasantClass() : base([], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("peasant");
	}
}
