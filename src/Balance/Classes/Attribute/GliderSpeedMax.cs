/*
 * The cast truncates toward zero, so 7.6 displays as 7, with no percent sign.
 */
namespace IxdeTo.Balance.Classes.Attribute;

public class GliderSpeedMax(double value) : Attribute(value)
{
    public override string Key => "gliderSpeedMax";

    public override string DisplayValue() => ((int)Value).ToString();
}
