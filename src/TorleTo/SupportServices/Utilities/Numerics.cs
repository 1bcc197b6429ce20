using System;

namespace TorleTo.SupportServices.Utilities
{
    public static class Numerics
    {
        /// <summary>
        /// True when the value lies in [minimum, maximum] on a whole number of increments from the
        /// minimum; an increment of zero or less allows any value in the range.
        /// </summary>
        public static bool IsInRange(int value, int minimum, int maximum, int increment)
        {
            return IsInRange((long)value, minimum, maximum, increment);
        }

        public static bool IsInRange(long value, long minimum, long maximum, long increment)
        {
            return value >= minimum && value <= maximum && (increment <= 0 || (value - minimum) % increment == 0);
        }

        /// <summary>
        /// As the integer forms, with the number of increments allowed a rounding error of 1e-9.
        /// </summary>
        public static bool IsInRange(double value, double minimum, double maximum, double increment)
        {
            if (!(value >= minimum && value <= maximum))
                return false;
            if (increment <= 0)
                return true;
            var steps = (value - minimum) / increment;
            return Math.Abs(steps - Math.Round(steps)) <= 1e-9;
        }
    }
}
