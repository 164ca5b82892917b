/*
 * Keyed multiplier shown as a rounded percentage, so a value of 0.08 displays as 8%.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class WalkSpeed : Attribute
    {
        public WalkSpeed(double value) : base(value)
        {
        }

        public override string Key => "walkspeed";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
