/*
 * Keyed value shown as a rounded percentage, so 2 displays as 200%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class StickDropRate(double value) : Attribute(value)
{
    public override string Key => "stickDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
