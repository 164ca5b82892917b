/*
 * Keyed value shown as a rounded percentage, so 1.05 displays as 105%.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public class JumpHeightMul(double value) : Attribute(value)
{
    public override string Key => "jumpHeightMul";

    public override string DisplayValue() => (Value * 100).ToString("0") + "%";
}
