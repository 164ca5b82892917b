/*
 * Keyed value shown as a rounded percentage, so 0.5 displays as 50%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class FruitTreeDropRate(double value) : Attribute(value)
{
    public override string Key => "fruittreeDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
