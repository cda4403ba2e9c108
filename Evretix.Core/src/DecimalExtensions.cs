/*
 * Cuts a decimal down to a given number of significant digits by working on its raw binary layout.
 * The sign and scale bytes are saved and then cleared to expose the integer mantissa, whose digit
 * count decides whether anything changes. If it does, the scale is set so the kept digits sit
 * before the decimal point, and the caller's function, for example rounding or flooring, is
 * applied. The result is then multiplied back to the original magnitude.
 */
using System;
using System.Runtime.InteropServices;

namespace Evretix.Core
{
    public static class DecimalExtensions
    {
        /// <summary>
        /// Overlays the decimal's flags word: byte 2 is the scale and byte 3 holds the sign bit, so
        /// writing them rewrites the value in place.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct Union
        {
            [FieldOffset(0)]
            public decimal Value;
            [FieldOffset(0)]
            public int Flags;

            [FieldOffset(3)]
            public byte Sign;
            [FieldOffset(2)]
            public byte Exponent;
            // [0; 28]
        }

        /// <summary>
        /// Counts the integer digits of a non-negative value, from 1 for anything below 10 up to 29
        /// for the largest decimals.
        /// </summary>
        private static byte Magnitude(decimal x) => x switch
        {
            _ when x >= 100000000_0000000000_0000000000m => 29,
            _ when x >= 10000000_0000000000_0000000000m => 28,
            _ when x >= 1000000_0000000000_0000000000m => 27,
            _ when x >= 100000_0000000000_0000000000m => 26,
            _ when x >= 10000_0000000000_0000000000m => 25,
            _ when x >= 1000_0000000000_0000000000m => 24,
            _ when x >= 100_0000000000_0000000000m => 23,
            _ when x >= 10_0000000000_0000000000m => 22,
            _ when x >= 1_0000000000_0000000000m => 21,
            _ when x >= 1000000000_0000000000m => 20,
            _ when x >= 100000000_0000000000m => 19,
            _ when x >= 10000000_0000000000m => 18,
            _ when x >= 1000000_0000000000m => 17,
            _ when x >= 100000_0000000000m => 16,
            _ when x >= 10000_0000000000m => 15,
            _ when x >= 1000_0000000000m => 14,
            _ when x >= 100_0000000000m => 13,
            _ when x >= 10_0000000000m => 12,
            _ when x >= 1_0000000000m => 11,
            _ when x >= 1000000000m => 10,
            _ when x >= 100000000m => 9,
            _ when x >= 10000000m => 8,
            _ when x >= 1000000m => 7,
            _ when x >= 100000m => 6,
            _ when x >= 10000m => 5,
            _ when x >= 1000m => 4,
            _ when x >= 100m => 3,
            _ when x >= 10m => 2,
            _ => 1
        };

        /// <summary>
        /// If it has no more than n significant digits, returns it unchanged.
        /// Otherwise, applies f with the n-th significant digit as the last integer digit.
        /// </summary>
        public static decimal AtValidDigits(this decimal @this, byte digits, Func<decimal, decimal> f)
        {
            // Zero, and a digit count of zero, both give 0.
            if (@this == 0 || digits <= 0)
                return 0;

            Union that = new Union { Value = @this };

            var sign = that.Sign;
            var exponent = that.Exponent;
            // With sign and scale cleared the value is the bare mantissa: 123.456m becomes 123456,
            // which has 6 digits.
            that.Flags = 0;
            var m = Magnitude(that.Value);

            if (m <= digits)
                return @this;

            m -= digits;

            that.Sign = sign;
            // Scale m leaves exactly the kept digits before the point: 12345 kept to 2 digits gets
            // scale 3 and reads 12.345.
            that.Exponent = m;
            that.Value = f(that.Value);

            // diff is the original scale minus the new one, and the factor equals 10 to the power
            // -diff, built from 1 with scale diff, or from 10^28 with scale 28+diff when diff is
            // negative. For 12345m kept to 2 digits with floor, 12.345 becomes 12, diff is -3, the
            // factor is 1000 and the result is 12000.
            var diff = exponent - m;

            var factor = diff >= 0
                ? new Union { Value = 1, Exponent = (byte)diff }
                : new Union { Value = 100000000_0000000000_0000000000m, Exponent = (byte)(28 + diff) };

            return that.Value * factor.Value;
        }
    }
}
