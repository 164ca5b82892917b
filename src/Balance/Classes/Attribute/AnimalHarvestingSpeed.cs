/*
 * Keyed multiplier shown as a rounded percentage; a value of 0.25 displays as 25%, and 1 displays
 * as 100%.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class AnimalHarvestingSpeed : Attribute
    {
        public AnimalHarvestingSpeed(double value) : base(value)
        {
        }

        public override string Key => "animalHarvestingSpeed";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
