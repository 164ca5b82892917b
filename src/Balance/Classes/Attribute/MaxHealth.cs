/*
 * Shows the raw number with the invariant culture, so 2.5 prints as 2.5 in any locale, with no
 * percent sign.
 */
using System;
using System.Globalization;

namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class MaxHealth : Attribute
    {
        public override string Key { get; } = "maxhealthExtraPoints";

        public MaxHealth(double value) : base(value)
        {
        }

        public override string DisplayValue()
        {
            return Value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
