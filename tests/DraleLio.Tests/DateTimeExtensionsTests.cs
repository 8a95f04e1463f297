/*
 * Tests the DateTime extensions that write ISO 8601 text, read UTF-8 ISO bytes or strings back,
 * and move a time between zones named by a city. Each theory builds a fixed DateTime, runs it
 * through an extension, and compares the result with a literal string or with a value computed
 * directly through TimeZoneInfo.
 */
using System;
using System.Text;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    public class DateTimeExtensionsTests
    {
        [Theory]
        [InlineData(7, "2024-03-05T14:37:09.1234567Z")]
        [InlineData(0, "2024-03-05T14:37:09Z")]
        public void Iso8601_FormatsUtcAndParsesBack(int precision, string iso)
        {
            // AddTicks(1234567) adds 0.1234567 s. Precision 7 therefore shows all seven digits,
            // and precision 0 drops the fraction and its point.
            var dt = new DateTime(2024, 3, 5, 14, 37, 9, DateTimeKind.Utc).AddTicks(1234567);
            Assert.Equal(iso, dt.ToIso8601String(precision));
            // The cast picks the ReadOnlySpan<byte> overload. That overload returns a nullable
            // value, so .Value also asserts that parsing worked.
            var parsed = ((ReadOnlySpan<byte>)Encoding.UTF8.GetBytes(iso)).FromIso8601Utf8Bytes().Value;
            Assert.Equal(DateTimeKind.Utc, parsed.Kind);
            // Formatting the parsed value with the same precision must give back the input. That
            // shows the parse kept every tick the text held.
            Assert.Equal(iso, parsed.ToIso8601String(precision));
            // The string parser must give exactly the same DateTime as the byte parser.
            Assert.Equal(parsed, iso.ToDateTimeFromIso8601String());
        }

        // Trailing zeros go, a one-digit fraction stays
        [Theory]
        [InlineData(500, "2024-03-05T14:37:09.5Z")]
        [InlineData(250, "2024-03-05T14:37:09.25Z")]
        [InlineData(0, "2024-03-05T14:37:09Z")]
        public void ToIso8601String_TrimPrecision(int millis, string iso)
        {
            // Precision 3 first gives ".500" or ".250", and trimming then gives ".5" and ".25".
            // With 0 ms the point is removed as well.
            Assert.Equal(iso, new DateTime(2024, 3, 5, 14, 37, 9, millis, DateTimeKind.Utc).ToIso8601String(3, true));
        }

        [Theory]
        [InlineData("2024-03-05T10:00:00.000-05:30", "2024-03-05T15:30:00.000Z")]
        [InlineData("2024-03-05T10:00:00+02:00", "2024-03-05T08:00:00.000Z")]
        public void FromIso8601Utf8Bytes_OffsetGivesLocalTime(string iso, string utc)
        {
            // The offset is applied during parsing. For example, 10:00 at -05:30 is 15:30 UTC, and
            // 10:00 at +02:00 is 08:00 UTC.
            var parsed = ((ReadOnlySpan<byte>)Encoding.UTF8.GetBytes(iso)).FromIso8601Utf8Bytes().Value;
            Assert.Equal(DateTimeKind.Local, parsed.Kind);
            // The UTC form always shows three fraction digits, even when the input had none.
            Assert.Equal(utc, parsed.ToUtcIso8601String());
        }

        // denver kept DST, calgary is on Mountain time, toledo was only in the Windows table and mumbai's id was one the system zone list lacks
        [Theory]
        [InlineData("New York", 8, 0)]
        [InlineData("toledo", 8, 0)]
        [InlineData("denver", 6, 0)]
        [InlineData("calgary", 6, 0)]
        [InlineData("mumbai", 17, 30)]
        public void ConvertTimezoneByLocation_FromUtc(string city, int hour, int minute)
        {
            // 12:00 UTC in July is 08:00 in New York (UTC-4), 06:00 on Mountain daylight time
            // (UTC-6) and 17:30 in Mumbai (UTC+5:30). The result is compared with an Unspecified
            // DateTime, which works because DateTime equality compares ticks and not Kind.
            var dt = new DateTime(2024, 7, 1, 12, 0, 0, DateTimeKind.Utc).ConvertTimezoneByLocation(city);
            Assert.Equal(new DateTime(2024, 7, 1, hour, minute, 0), dt);
        }

        // The time's Kind is dropped when the source city is another zone
        [Theory]
        [InlineData(DateTimeKind.Local, "local")]
        [InlineData(DateTimeKind.Utc, "utc")]
        public void ConvertTimezoneByLocation_FromCityIgnoresKind(DateTimeKind kind, string to)
        {
            var dt = new DateTime(2024, 7, 1, 12, 0, 0, kind);
            // new DateTime(dt.Ticks) has Kind Unspecified, so 12:00 is read as New York wall time.
            // It is then converted into the local or UTC zone.
            var expected = TimeZoneInfo.ConvertTime(new DateTime(dt.Ticks), TimeZoneInfo.FindSystemTimeZoneById("America/New_York"),
                kind == DateTimeKind.Local ? TimeZoneInfo.Local : TimeZoneInfo.Utc);
            Assert.Equal(expected, dt.ConvertTimezoneByLocation(to, "new york"));
        }
    }
}
