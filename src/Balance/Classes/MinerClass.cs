/*
 * The miner settler class, with no craft traits and no gear.
 */
namespace IxdeTo.Balance.Classes;

public class MinerClass : CharacterClass
{
	public MinerClass() : base([], [])
	{
	}

	protected override void Build()
	{
		Builder.Code("miner");
	}
}
