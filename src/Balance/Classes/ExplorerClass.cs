/*
 * The explorer settler class, with no craft traits and no gear.
 */
namespace IxdeTo.Balance.Classes;

public class ExplorerClass : CharacterClass
{
	public ExplorerClass() : base([], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("explorer");
	}
}
