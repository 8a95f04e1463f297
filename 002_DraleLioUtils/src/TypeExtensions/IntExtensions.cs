using System;

namespace DraleLio.Utils.TypeExtensions;

public static class IntExtensions
{
    public static int Length(this int val)
    {
        // Zero is special-cased because Log10(0) is negative infinity. This counts digits and
        // ignores the sign, so -123 gives 3.
        if (val == 0) { return 1; }
        // Abs is taken after converting to double, so int.MinValue does not overflow.
        return (int)Math.Floor(Math.Log10(Math.Abs((double)val))) + 1;
    }

    /// <summary>
    /// This converts the column number into a column name, the way a column
    /// would be labeled in Excel (A, B, C...Z, AA, AB...)
    /// </summary>
    /// <remarks>
    /// If column number is less than 1, null is returned.
    /// </remarks>
    public static string ToExcelStyleColumnName(this int columnNumber)
    {
        if (columnNumber <= 0) { return null; }
        int dividend = columnNumber;
        string toRet = string.Empty;
        while (dividend > 0)
        {
            // The conversion is bijective base 26 with no zero digit: subtracting 1 maps 1..26
            // onto A..Z. For example, 28 gives modulo 1, "B", then (28-1)/26 = 1 gives "A", so the
            // result is "AB".
            var modulo = (dividend - 1) % 26;
            toRet = Convert.ToChar('A' + modulo) + toRet;
            dividend = (dividend - modulo) / 26;
        }
        return toRet;
    }

    /// <summary>
    /// This converts the column name, which is just a chartacter representation
    /// of the column number, into a column number.
    /// </summary>
    /// <remarks>
    /// If column name is NOT a string of letters (no Digits, no spaces),
    /// -1 is returned.
    /// </remarks>
    public static int FromExcelStyleColumnName(this string columnName)
    {
        // Only allow letters
        if (columnName.IsNullOrWhitespace()
            || !columnName.IsAllLetters()) { return -1; }
        // Input in any case maps to the same number, so "ab" and "AB" both give 28. Long names
        // overflow int silently from seven letters upward.
        columnName = columnName.ToUpper();
        int toRet = 0;
        for (int i = 0, n = columnName.Length; i < n; i++)
        {
            toRet *= 26;
            toRet += (columnName[i] - 'A' + 1);
        }
        return toRet;
    }

    #region Byte Array to Integer Methods

    /// <summary>
    /// Returns true if the byte array in question is an integer
    /// which is String('0'-'9') with optional - (or +) sign at front.
    /// The value returned is this integer value and is only valid
    /// if function returns true, obviously.
    /// This is a very efficient method and works directly on the byte array,
    /// no copying or converting of any kind is done.
    /// start and len can be used to define a subset of the bytes forming the number.
    /// </summary>
    public static bool IsInteger(this ReadOnlySpan<byte> utf8Bytes, int start, int len, ref int intVal)
    {
        // There are no bounds checks beyond the span's own. A len of 0, or a sign with no digits,
        // returns true with 0. Overflow beyond ten digits wraps silently.
        int val = 0;
        byte firstByte = utf8Bytes[start];
        bool isNeg = (firstByte == '-');
        if (isNeg || firstByte == '+')
        {
            start++;
            len--;
        }

        var end = start + len - 1; // Where to stop parsing at the end of the array
        int mult = 1; // Start multiplier at 1

        // Digits are read right to left so mult grows with position. For "305", that is 5*1 + 0*10
        // + 3*100.
        for (int i = end; i >= start; i--)  // For each digit, starting at the end...
        {
            byte d = utf8Bytes[i];

            if (d != '0')
            {
                if (d < '1' || d > '9') // If not a number between 1 and 9...
                {
                    return false; // ...return false, the string is not an int!
                }
                val += (d - '0') * mult; // Add value of 'digit' to 'val'.
            }
            mult *= 10; // Multiplier goes 1 -> 10 -> 100 -> 1000 .... as go left.
        }
        // intVal is written only on success. After a false return, it keeps whatever the caller
        // passed in.
        intVal = isNeg ? -val : val;
        return true;
    }

    public static int GetIntegerPart(this ReadOnlySpan<byte> utf8Bytes, int start, int len)
    {
        int toRet = 0;
        // A non-integer gives 0, so a result of 0 cannot tell "0" apart from invalid input.
        utf8Bytes.IsInteger(start, len, ref toRet);
        return toRet;
    }

    /// <summary>
    /// Returns the milliseconds elapsed since the given System.Environment.TickCount
    /// value, allowing for the counter wrapping around.
    /// </summary>
    public static int GetElapsedMillis(this int startTickCount)
    {
        int endTickCount = Environment.TickCount;
        if (endTickCount < startTickCount)
        {
            // TickCount wraps from int.MaxValue to int.MinValue after about 24.9 days. The two
            // parts of this expression are measured on each side of the wrap, and the 1 is the
            // step from int.MaxValue to int.MinValue itself.
            return (int.MaxValue - startTickCount) + (endTickCount - int.MinValue) + 1;
        }
        return endTickCount - startTickCount;
    }

    #endregion Byte Array to Integer Methods
}
