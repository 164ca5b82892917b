/*
 * Keyed value shown as a rounded percentage, so 0.45 displays as 45%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class ProduceDropRate(double value) : Attribute(value)
{
    public override string Key => "produceDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
