/*
 * Keyed value shown as a rounded percentage, so 0.8 displays as 80%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class VesselContentsDropRate(double value) : Attribute(value)
{
    public override string Key => "vesselContentsDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
