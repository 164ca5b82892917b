/*
 * Uses string interpolation with the 0 specifier, which gives the same rounded percentage as the
 * other attributes: -0.1 displays as -10%.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class ArmorWalkSpeedMul : Attribute
    {
        public ArmorWalkSpeedMul(double value) : base(value)
        {
        }

        public override string Key => "armorWalkSpeedAffectedness";

        public override string DisplayValue()
        {
            return $"{Value * 100:0}%";
        }
    }
}
