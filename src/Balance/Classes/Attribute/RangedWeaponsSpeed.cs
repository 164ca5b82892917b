/*
 * Keyed value shown as a rounded percentage, so 1.1 displays as 110%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class RangedWeaponsSpeed(double value) : Attribute(value)
{
    public override string Key => "rangedWeaponsSpeed";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
