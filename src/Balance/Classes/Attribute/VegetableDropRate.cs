/*
 * Keyed value shown as a rounded percentage, so 0.33 displays as 33%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class VegetableDropRate(double value) : Attribute(value)
{
    public override string Key => "vegetablesDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
