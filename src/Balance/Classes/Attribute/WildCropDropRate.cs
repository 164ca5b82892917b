/*
 * Keyed value shown as a rounded percentage, so 0.9 displays as 90%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class WildCropDropRate(double value) : Attribute(value)
{
    public override string Key => "wildCropDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
