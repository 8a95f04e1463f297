using System;

namespace DraleLio.Utils.TypeExtensions
{

    public static class DecimalExtensions
    {

        /// <summary>
        /// Check if 2 decimal values are equal within the same tolerance rules as
        /// DoubleExtensions.AlmostEquals; double.MaxValue asks for exact equality.
        /// </summary>
        public static bool AlmostEquals(this decimal d1, decimal d2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
        {
            if (maxAbsDiffToIgnore < double.Epsilon)
            {
                maxAbsDiffToIgnore = DoubleExtensions.Epsilon;
            }
            if (maxAbsDiffToIgnore >= (double)decimal.MaxValue)
            {
                return d1 == d2;
            }
            return Math.Abs(d1 - d2) <= (decimal)maxAbsDiffToIgnore;
        }

        /// <summary>
        /// Reads len ASCII digits as a non-negative integer, like LongExtensions.GetLongIntegerPartNoNeg,
        /// for integer parts too long for a long.
        /// </summary>
        public static decimal GetDecimalIntegerPartNoNeg(this ReadOnlySpan<byte> utf8Bytes, int start, int len)
        {
            var d = 0m;
            for (int i = start; i < start + len; i++)
            {
                d = d * 10 + (utf8Bytes[i] - '0');
            }
            return d;
        }
    }
}
