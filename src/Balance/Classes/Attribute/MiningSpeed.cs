/*
 * Keyed multiplier shown as a rounded percentage: a value of 1.25 displays as 125%, and 0.004
 * displays as 0%.
 */
using System;

namespace IxdeTo.Balance.Classes.Attribute
{
    public sealed class MiningSpeed : Attribute
    {
        public MiningSpeed(double value) : base(value)
        {
        }

        public override string Key => "miningSpeedMul";

        public override string DisplayValue()
        {
            return (Value * 100).ToString("0") + "%";
        }
    }
}
