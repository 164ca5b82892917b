/*
 * Keyed value shown as a rounded percentage, so 0.12 displays as 12%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class MeleeWeaponsDamage(double value) : Attribute(value)
{
    public override string Key => "meleeWeaponsDamage";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
