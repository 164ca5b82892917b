/*
 * Keyed value shown as a rounded percentage, so 0.35 displays as 35%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public sealed class CharcoalPileDropRate(double value) : Attribute(value)
{
    public override string Key => "charcoalPileDropRate";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
