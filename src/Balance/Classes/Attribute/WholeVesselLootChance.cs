/*
 * Keyed value shown as a rounded percentage, so 0.07 displays as 7%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class WholeVesselLootChance(double value) : Attribute(value)
{
    public override string Key => "wholeVesselLootChance";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
