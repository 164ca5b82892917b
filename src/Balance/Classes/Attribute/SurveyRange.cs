/*
 * Keyed range value shown as a rounded percentage, so a value of 0.3 displays as 30%.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class SurveyRange : Attribute
    {
        public SurveyRange(double value) : base(value)
        {
        }

        public override string Key => "surveyRange";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
