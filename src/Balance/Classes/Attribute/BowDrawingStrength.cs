/*
 * Keyed value shown as a rounded percentage, so 0.15 displays as 15%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class BowDrawingStrength(double value) : Attribute(value)
{
    public override string Key => "bowDrawingStrength";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
