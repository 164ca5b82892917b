/*
 * Keyed range value shown as a rounded percentage; a value of 0.5 displays as 50%, and 1.5 as
 * 150%.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class AnimalSeekingRange : Attribute
    {
        public AnimalSeekingRange(double value) : base(value)
        {
        }

        public override string Key => "animalSeekingRange";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
