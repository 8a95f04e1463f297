/*
 * Converts long values: Unix-epoch milliseconds and .NET ticks to UTC DateTime, ASCII decimal
 * digits in a UTF-8 span to long, and Stopwatch timestamps to elapsed milliseconds.
 */
using System;

namespace DraleLio.Utils.TypeExtensions;


public static class LongExtensions
{
    public static DateTime ToDateTimeFromMillisJson(this long l) => JsonDateTimeStart.AddMilliseconds(l);

    public static DateTime ToDateTimeFromTicksDotNet(this long l) => new DateTime(l, DateTimeKind.Utc);

    /// <summary>
    /// Reads digits right to left, with m growing tenfold per position; for "407" it adds 7×1 and
    /// 4×100, and zeros are skipped because they add nothing. No sign or digit check is made.
    /// </summary>
    public static long GetLongIntegerPartNoNeg(this ReadOnlySpan<byte> utf8Bytes, int start, int len)
    {
        var l = 0L;
        int lim = start + len - 1;
        long m = 1;
        for (int i = lim; i >= start; i--)
        {
            var digit = utf8Bytes[i];
            if (digit != '0')
            {
                var sub = digit - '0';
                l += sub * m;
            }
            m *= 10;
        }
        return l;
    }

    public static long GetLongIntegerPart(this ReadOnlySpan<byte> utf8Bytes, int start, int len)
    {
        var l = 0L;
        // A leading '-' or '+' is consumed before the digits; "-12" parses as 12 and is then
        // negated.
        bool neg = utf8Bytes[start] == '-';
        if (neg || utf8Bytes[start] == '+')
        {
            start++;
            len--;
        }
        int lim = start + len - 1;
        long m = 1;
        for (int i = lim; i >= start; i--)
        {
            var digit = utf8Bytes[i];
            if (digit != '0')
            {
                var sub = digit - '0';
                l += sub * m;
            }
            m *= 10;
        }
        return !neg ? l : -l;
    }

    public static double GetElapsedMillis(this long startStopwatchTimestamp)
    {
        // A start later than now clamps to zero. The factor is 1000/Stopwatch.Frequency, so at
        // 10,000,000 ticks per second, 50,000 ticks give 5 ms.
        var result = Math.Max(0, System.Diagnostics.Stopwatch.GetTimestamp() - startStopwatchTimestamp);
        return result * MillisPerStopwatchTick;
    }

    public static double GetElapsedMillis(this long startStopwatchTimestamp, long currStopwatchTimestamp)
    {
        var result = Math.Max(0, currStopwatchTimestamp - startStopwatchTimestamp);
        return result * MillisPerStopwatchTick;
    }

    private static readonly DateTime JsonDateTimeStart = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static readonly double MillisPerStopwatchTick = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
}
