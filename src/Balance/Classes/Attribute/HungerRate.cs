/*
 * Keyed value shown as a rounded percentage, so -0.1 displays as -10%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class HungerRate(double value) : Attribute(value)
{
    public override string Key => "hungerrate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
