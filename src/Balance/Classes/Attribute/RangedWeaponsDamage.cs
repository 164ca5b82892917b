/*
 * Keyed value shown as a rounded percentage, so 0.25 displays as 25%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class RangedWeaponsDamage(double value) : Attribute(value)
{
    public override string Key => "rangedWeaponsDamage";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
