/*
 * Keyed value shown as a rounded percentage, so -0.2 displays as -20%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class TemporalGearRepairCost(double value) : Attribute(value)
{
    public override string Key => "temporalGearTLRepairCost";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
