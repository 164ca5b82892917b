/*
 * Keyed value shown as a rounded percentage, so 0.1 displays as 10%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class OreDropRate(double value) : Attribute(value)
{
    public override string Key => "oreDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
