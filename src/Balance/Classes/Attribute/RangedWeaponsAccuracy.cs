/*
 * Keyed value shown as a rounded percentage, so 0.05 displays as 5%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class RangedWeaponsAccuracy(double value) : Attribute(value)
{
    public override string Key => "rangedWeaponsAcc";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
