/*
 * Keyed value shown as a rounded percentage, so 0.6 displays as 60%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class ForageDropRate(double value) : Attribute(value)
{
    public override string Key => "forageDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
