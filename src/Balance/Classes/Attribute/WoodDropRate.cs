/*
 * Keyed value shown as a rounded percentage, so 1.5 displays as 150%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class WoodDropRate(double value) : Attribute(value)
{
    public override string Key => "woodDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
