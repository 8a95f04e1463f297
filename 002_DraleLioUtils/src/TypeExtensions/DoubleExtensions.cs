using System;

namespace DraleLio.Utils.TypeExtensions
{

    public static class DoubleExtensions
    {

        /// <summary>
        /// Epsilon for calculations
        /// </summary>
        public const double Epsilon = 1E-15;

        /// <summary>
        /// Check if 2 double values are equal within 1e-15 difference (configurable)
        /// </summary>
        /// <param name="dbl1">First value to test</param>
        /// <param name="dbl2">Second value to test</param>
        /// <param name="maxAbsDiffToIgnore">(optional) The max allowed absolute difference in which the both values are considered equal.  If unset or below Double.Epsilon, Epsilon (1e-15) will be used</param>
        /// <returns>True if the values are equal within 1e-15 (or maxAbsDiffToIgnore), false if they are not</returns>
        public static bool AlmostEquals(this double dbl1, double dbl2, double maxAbsDiffToIgnore = Epsilon)
        {

            // Tolerances below the smallest positive double, including zero and negatives, are
            // replaced by Epsilon, so exact comparison is only available through double.MaxValue.
            if (maxAbsDiffToIgnore < double.Epsilon)
            {
                maxAbsDiffToIgnore = Epsilon;
            }
            if (maxAbsDiffToIgnore == double.MaxValue)
            {
                // if the difference is unbounded
                // (for instance if one value is infinite and another is not)
                // just do a straight equals.
                return dbl1 == dbl2;
            }
            // Two equal infinities give NaN here, which compares false, so they are not equal
            // unless maxAbsDiffToIgnore is double.MaxValue.
            return Math.Abs(dbl1 - dbl2) <= maxAbsDiffToIgnore;
        }

        /// <summary>
        /// Rounding function, which rounds to Epsilon decimal places
        /// </summary>
        public static double RoundPrecision(this double dbl)
        {
            var absDbl = Math.Abs(dbl);
            if (absDbl > 1e+12)
            {
                // it is not possible to round accurately to within epsilon due to floating point limitations once values get above this
                return dbl;
            }
            // Keeps about 15 significant digits: 1234.5 has Log10 of 3, so it is rounded to 12
            // decimals; values below 10 are rounded to 15 decimals.
            int desiredSigDigs = 15;
            if (absDbl >= 10)
            {
                desiredSigDigs -= (int)Math.Log10(absDbl);
            }
            return Math.Round(dbl, desiredSigDigs);
        }

        /// <summary>
        /// Check if the given array of starting bytes can be (likely) converted to double
        /// Alternative to double.TryParse
        /// </summary>
        public static bool IsDouble(this ReadOnlySpan<byte> utf8Bytes, ref double val)
        {
            if (utf8Bytes == null)
            {
                return false;
            }
            // A default span has length zero and is rejected here.
            var max = utf8Bytes.Length;
            if (max == 0)
            {
                return false;
            }

            const byte BYTE_MINUS_NEG_VAL = 45; // ascii code for -
            const byte BYTE_PLUS_POS_VAL = 43; // ascii code for +
            int curIdx = 0;

            var negVal = utf8Bytes[0] == BYTE_MINUS_NEG_VAL;
            if (negVal || utf8Bytes[0] == BYTE_PLUS_POS_VAL)
            {
                // A sign with no digits after it is not a number.
                if (max == 1)
                {
                    return false;
                }
                curIdx = 1;
            }

            bool inIntegerPart = true;
            int decimalIdx = -1;
            bool negExponent = false;
            int eIdx = -1;
            int exponentIdxStart = -1;

            int startingCurrIdx = curIdx;

            for (int idx = curIdx; idx < max; ++idx)
            {
                var d = utf8Bytes[idx];

                if (inIntegerPart)
                {
                    // Leading zeros are skipped by moving curIdx, so they do not count toward the
                    // integer digits.
                    if (d == (byte)0x30) // '0'
                    {
                        curIdx++;
                        continue;
                    }
                    inIntegerPart = false;
                }

                if (d > (byte)0x39 /* '9' */ || d < (byte)0x30 /* '0' */)
                {
                    if (d == (byte)0x2E /* '.' */)
                    {
                        // A trailing dot, a second dot, or a dot after the exponent is rejected.
                        if (decimalIdx >= 0 || idx == max - 1 || eIdx >= 0)
                        {
                            return false;
                        }
                        decimalIdx = idx;
                    }
                    else if (d == (byte)0x65 /* 'e' */ || d == (byte)0x45 /* 'E' */)
                    {
                        // An exponent needs digits before it, cannot follow the dot directly, and
                        // cannot end the input.
                        if (eIdx >= 0 || idx == startingCurrIdx || idx == max - 1 || (decimalIdx >= 0 && idx == decimalIdx + 1))
                        {
                            return false;
                        }
                        eIdx = idx;

                        var exponentStart = utf8Bytes[idx + 1];
                        negExponent = exponentStart == BYTE_MINUS_NEG_VAL;
                        if (negExponent || exponentStart == BYTE_PLUS_POS_VAL)
                        {
                            // A sign must be followed by at least one exponent digit.
                            if (idx == max - 2)
                            {
                                return false;
                            }
                            ++idx;
                        }
                        exponentIdxStart = idx + 1;

                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // Integer digits counted from the first non-zero digit; for "007.5" that is 1.
            var wholeNumCnt = (decimalIdx >= 0) ? decimalIdx - curIdx : ((eIdx >= 0) ? eIdx - curIdx : (max - curIdx));

            // Get the integer
            double ret = (wholeNumCnt == 0) ? 0 :
                ((wholeNumCnt > 18) /* Overflow past max negative long */ ?
                Convert.ToDouble(utf8Bytes.GetDecimalIntegerPartNoNeg(curIdx, wholeNumCnt)) : Convert.ToDouble(utf8Bytes.GetLongIntegerPartNoNeg(curIdx, wholeNumCnt)));

            // Fraction digits are only read while the integer part has under 15 digits; for
            // "12.3456e2" the count is 4.
            var partialNumCnt = (decimalIdx < 0 || wholeNumCnt >= 15) ? 0 : ((eIdx < 0) ? (max - decimalIdx - 1) : (eIdx - decimalIdx - 1));
            if (partialNumCnt > 0)
            {
                if (partialNumCnt + wholeNumCnt > 15)
                {
                    // No digits after 15 can be converted accurately, so limit the total to 15 digits
                    partialNumCnt = Math.Max(0, 15 - wholeNumCnt);
                }
                if (partialNumCnt > 0)
                {
                    // For "12.3456" the fraction 3456 is scaled by 10^-4 and added to 12, giving
                    // 12.3456.
                    ret += (utf8Bytes.GetLongIntegerPartNoNeg(decimalIdx + 1, partialNumCnt) * Math.Pow(10, -partialNumCnt));
                }
            }

            if (exponentIdxStart >= 0)
            {
                var exponentCnt = max - exponentIdxStart;
                long exponentVal = utf8Bytes.GetLongIntegerPartNoNeg(exponentIdxStart, exponentCnt);
                if (exponentVal != 0)
                {
                    // The exponent scales the value after the fraction is added; "1.5e3" gives 1.5
                    // times 1000, or 1500.
                    ret *= Math.Pow(10, (negExponent) ? -exponentVal : exponentVal);
                }
            }
            val = negVal ? -ret : ret;
            return true;
        }

    }
}
