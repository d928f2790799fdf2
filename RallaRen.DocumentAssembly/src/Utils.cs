using System;

namespace RallaRen
{
    internal class Utils
    {
        // Math.Abs throws for int.MinValue and long.MinValue, so those are clamped to the maximum value.

        internal static int  SafeAbs(int value)
        {
            // Math.Abs would throw OverflowException here because +2147483648 does not fit in an
            // int.
            if(value == int.MinValue)
                return int.MaxValue;

            return System.Math.Abs(value);
        }
        internal static long SafeAbs(long value)
        {
            // Same clamp for long: Math.Abs(long.MinValue) would throw.
            if (value == long.MinValue)
                return long.MaxValue;

            return System.Math.Abs(value);
        }
    }
}
