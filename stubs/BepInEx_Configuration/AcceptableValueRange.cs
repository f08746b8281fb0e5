// Stand-in for BepInEx.Configuration.AcceptableValueRange<T>: a setting kept between a least and a greatest value.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    public partial class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
            {
                throw new ArgumentException("minValue has to be lower than maxValue");
            }
            MinValue = minValue;
            MaxValue = maxValue;
        }

        public T MinValue { get; }
        public T MaxValue { get; }

        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value)
        {
            return MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;
        }

        public override string ToDescriptionString()
        {
            // This stub formats the range with the invariant culture, while BepInEx's own class
            // formats it with the current culture.
            return string.Format(CultureInfo.InvariantCulture, "# Acceptable value range: From {0} to {1}", MinValue, MaxValue);
        }
    }
}
