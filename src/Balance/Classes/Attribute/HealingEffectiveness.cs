/*
 * Keyed value shown as a rounded percentage, so 0.3 displays as 30%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class HealingEffectiveness(double value) : Attribute(value)
{
    public override string Key => "healingeffectivness";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
