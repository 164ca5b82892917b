/*
 * Keyed value shown as a rounded percentage, so 0.75 displays as 75%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class TreeSeedDropRate(double value) : Attribute(value)
{
    public override string Key => "treeseedDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
