/*
 * Keyed value shown as a rounded percentage, so 0.02 displays as 2%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class RustyGearDropRate(double value) : Attribute(value)
{
    public override string Key => "rustyGearDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
