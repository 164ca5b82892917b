/*
 * Keyed value shown as a rounded percentage, so 0.4 displays as 40%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class MechanicalsDamage(double value) : Attribute(value)
{
    public override string Key => "mechanicalsDamage";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
