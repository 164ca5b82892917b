/*
 * The cast truncates toward zero, so 12.9 displays as 12, with no percent sign.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public class GliderLiftMax(double value) : Attribute(value)
{
    public override string Key => "gliderLiftMax";

    public override string DisplayValue() => ((int)Value).ToString();
}
