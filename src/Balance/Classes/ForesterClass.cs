/*
 * The forester settler class, with no craft traits and no gear.
 */
namespace IxdeTo.Balance.Classes;

public class ForesterClass : CharacterClass
{
	public ForesterClass() : base([], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("forester");
	}
}
