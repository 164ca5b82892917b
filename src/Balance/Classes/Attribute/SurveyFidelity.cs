/*
 * Keyed value shown as a rounded percentage; a value of 0.125 displays as 13%, after rounding.
 */
namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class SurveyFidelity : Attribute
    {
        public SurveyFidelity(double value) : base(value)
        {
        }

        public override string Key => "surveyFidelity";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
