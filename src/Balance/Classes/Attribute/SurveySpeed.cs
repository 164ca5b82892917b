/*
 * Keyed speed value shown as a rounded percentage, so a value of 0.2 displays as 20%.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class SurveySpeed : Attribute
    {
        public SurveySpeed(double value) : base(value)
        {
        }

        public override string Key => "surveySpeed";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
