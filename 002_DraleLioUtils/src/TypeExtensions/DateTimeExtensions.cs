/*
 * Converts between DateTime and ISO 8601 text (from raw UTF-8 bytes, to char-built strings, and
 * through DateTime.TryParse), converts to and from Unix time, and converts times between zones
 * named by city or zone ID. The local zone's UTC offsets are cached per quarter hour in two
 * concurrent dictionaries, one keyed by local clock readings and one by UTC instants.
 * GetOffsetTuple fills these caches and trims them when they grow past 250,000 entries. On first
 * use, a background thread starts and checks the machine's local zone every 30 seconds, clearing
 * both caches when it changes. The location-to-zone maps are built lazily under a lock and rebuilt
 * when more than a day old, and the platform picks which table of IDs is used.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace DraleLio.Utils.TypeExtensions
{
    /// <summary>
    /// Every member is static, so the offset caches, location maps and local-zone snapshot below
    /// are shared by all callers in the process.
    /// </summary>
    public static class DateTimeExtensions
    {
        // Epoch/Unix time helpers

        private static readonly DateTime unixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        // ISO8601 formatting constants
        private const byte ISO8601_DASH = (byte)'-';
        /// <summary>
        /// These byte values are compared directly against the input of FromIso8601Utf8Bytes; each
        /// of these ASCII characters is a single identical byte in UTF-8.
        /// </summary>
        private const byte ISO8601_T = (byte)'T';
        private const byte ISO8601_COLON = (byte)':';
        private const byte ISO8601_DOT = (byte)'.';
        private const byte ISO8601_Z = (byte)'Z';

        /// <summary>
        /// Char counterparts used when writing output; each digit is produced by adding its value,
        /// 0 to 9, to this '0'.
        /// </summary>
        private const char ISO8601_ZERO_CHAR = '0';
        private const char ISO8601_DASH_CHAR = '-';
        private const char ISO8601_T_CHAR = 'T';
        private const char ISO8601_COLON_CHAR = ':';
        private const char ISO8601_DOT_CHAR = '.';
        private const char ISO8601_Z_CHAR = 'Z';
        private const char ISO8601_POSITIVE_TZ_FLAG = '+';

        /// <summary>
        /// Three digits gives milliseconds; seven is one tick of 100 ns, the finest resolution
        /// DateTime holds, so larger requests are clamped to it.
        /// </summary>
        private const int ISO8601_DEFAULT_PRECISION = 3;
        private const int ISO8601_MAX_PRECISION = 7;
        /// <summary>
        /// 19 is the length of "yyyy-MM-ddTHH:mm:ss", the UTC suffix is the single 'Z', and an
        /// offset suffix is the six characters "+hh:mm" or "-hh:mm".
        /// </summary>
        private const int ISO8601_BASE_LEN = 19;
        private const int ISO8601_UTC_ZONE_OFFSET_LEN = 1;
        private const int ISO8601_TZ_OFFSET_LEN = 6;

        /// <summary>
        /// These keys are added to the zone-ID map so that location lookups also accept "local",
        /// "utc" and "gmt"; "gmt" resolves to UTC itself.
        /// </summary>
        private const string ISO8601_LOCAL_INDICATOR = "local";
        private const string ISO8601_UTC_INDICATOR = "utc";
        private const string ISO8601_GMT_INDICATOR = "gmt";

        /// <summary>
        /// Ticks % TICKS_PER_SECOND yields the part of a second below whole seconds, in units of
        /// 100 ns.
        /// </summary>
        private const long TICKS_PER_SECOND = 10000000L;

        /// <summary>
        /// Filled lazily by ToUtcIso8601String the first time MinValue or MaxValue is formatted;
        /// both fields are assigned in the same step, and only _minValUtcString is tested.
        /// </summary>
        private static string _minValUtcString;
        private static string _maxValUtcString;

        /// <summary>
        /// Parses the fixed-position layout "yyyy-MM-ddTHH:mm", optionally followed by ":ss", a
        /// fraction of any length, and either 'Z' or "±hh:mm", reading digits straight from the
        /// bytes. It returns null on any layout or range failure. The result is Unspecified with no
        /// suffix, Utc with 'Z', and Local with an offset, converted to this machine's clock.
        /// </summary>
        public static DateTime? FromIso8601Utf8Bytes(this ReadOnlySpan<byte> bytes)
        {
            // NULL bytes returns NULL
            if (bytes == null) { return null; }

            // If the byte's length is less than 16 or the byte index positions that should be '-' aren't, it is certainly not in ISO8601 UTF-8 bytes format
            int byteCount = bytes.Length;
            // Only bytes 4, 10 and 13 are checked as separators here; byte 7 is not inspected,
            // because month and day are read from their fixed positions 5 and 8.
            if (byteCount < 16 || bytes[4] != ISO8601_DASH || bytes[10] != ISO8601_T || bytes[13] != ISO8601_COLON) { return null; }

            // If the last byte in the byte array is 'Z', it's a UTC date
            bool isUtc = bytes[byteCount - 1] == ISO8601_Z;
            // If the byte length is greater than 21 and the third character from the end is a COLON,
            // it has a UTC offset value
            bool hasUtcOffset = !isUtc && byteCount > 21 && bytes[byteCount - 3] == ISO8601_COLON;

            // All parts start at zero, so omitted seconds and an omitted fraction contribute
            // nothing to the result.
            int year = 0, month = 0, day = 0, hour = 0, min = 0,
                sec = 0, ticks = 0;
            // Calculate year
            if (!IntExtensions.IsInteger(bytes, 0, 4, ref year) || year < 0) { return null; }
            // Calculate month
            if (!IntExtensions.IsInteger(bytes, 5, 2, ref month) || month < 1 || month > 12) { return null; }
            // Calculate day
            if (!IntExtensions.IsInteger(bytes, 8, 2, ref day) || day < 1 || day > 31) { return null; }
            // Calculate hour
            if (!IntExtensions.IsInteger(bytes, 11, 2, ref hour) || hour < 0 || hour > 23) { return null; }
            // Calculate min
            if (!IntExtensions.IsInteger(bytes, 14, 2, ref min) || min < 0 || min > 59) { return null; }


            // If it's the minimum length, we can now assume we have a full result, so 
            // let's just return it now as unspecified
            if (byteCount == 16) { return new DateTime(year, month, day, hour, min, 0, DateTimeKind.Unspecified); }

            // iLoc starts at the first byte after the minutes and moves forward past each optional
            // part. It ends where an offset begins, so "…THH:mm+hh:mm" reads its offset from 16,
            // and "…THH:mm:ss+hh:mm" reads it from 19.
            int iLoc = 16;
            // A ':' here means seconds follow; otherwise byte 16 already begins the suffix, either
            // the 'Z' already detected as isUtc or an offset.
            if (bytes[iLoc] == ISO8601_COLON)
            {
                // Calculate seconds
                if (!IntExtensions.IsInteger(bytes, 17, 2, ref sec) || sec < 0 || sec > 59) { return null; }

                // If it's 19 bytes, we can assume it's a properly formed result
                if (byteCount == ISO8601_BASE_LEN)
                {
                    // Exactly 19 bytes means whole seconds with no fraction and no suffix, so
                    // there is no zone information and the Kind is Unspecified.
                    return new DateTime(year, month, day, hour, min, sec, DateTimeKind.Unspecified);
                }

                // Position 19 follows the seconds and holds '.', 'Z', or the sign of an offset.
                iLoc += 3;
                // The fraction runs from byte 20 to the start of the suffix and is scaled to seven
                // digits. "123" becomes 123 × 10^4 = 1,230,000 ticks (0.123 s). A nine-digit
                // "123456789" is divided by 100 to 1,234,567, dropping the extra digits rather
                // than rounding.
                if (bytes[iLoc] == ISO8601_DOT)
                {
                    // Moves iLoc to the suffix start. "…:05.123Z" is 24 bytes, so iLoc is 23 and
                    // three fraction digits remain. "…:05.123+02:00" is 29 bytes, so iLoc is also
                    // 23 and stays there for the offset parse below.
                    iLoc = byteCount - (isUtc ? ISO8601_UTC_ZONE_OFFSET_LEN : hasUtcOffset ? ISO8601_TZ_OFFSET_LEN : 0);

                    // Now that we have the ending location, we can determine how many 
                    // digits the fractionla seconds are for conversion to daate
                    // 20 is where ticks should start
                    int numTickBytes = iLoc - 20;

                    // No ticks could mean something went wrong above, just return
                    if (numTickBytes <= 0) { return null; }

                    // Calculate ticks
                    if (!IntExtensions.IsInteger(bytes, 20, numTickBytes, ref ticks) || ticks < 0) { return null; }

                    // Convert to 7 digit number for determining size (ticks are .0000001 second), then multiply by proper factor
                    if (ticks != 0 && numTickBytes < 7) { ticks *= (int)Math.Pow(10d, 7d - numTickBytes); }
                    else if (numTickBytes > 7) { ticks /= (int)Math.Pow(10d, numTickBytes - 7d); }
                }
            }
            // Without an offset, no conversion is needed. The DateTime constructor takes whole
            // seconds, so the fraction is added separately as ticks.
            if (!hasUtcOffset)
            {
                var returnDt = new DateTime(year, month, day, hour, min, sec, isUtc ? DateTimeKind.Utc : DateTimeKind.Unspecified);
                // A zero tick count skips AddTicks, leaving whole seconds.
                if (ticks > 0) returnDt = returnDt.AddTicks(ticks);
                return returnDt;
            }

            // Utc Time Offset calculations
            int utcOffsetHour = 0, utcOffsetMin = 0;
            // The three bytes at iLoc are the sign and the two hour digits. A negative result
            // marks a zone west of UTC, which the minute handling below relies on. Hours beyond 23
            // in either direction are rejected.
            if (!IntExtensions.IsInteger(bytes, iLoc, 3, ref utcOffsetHour) || Math.Abs(utcOffsetHour) > 23) { return null; }
            // The minutes sit at iLoc + 4, skipping the ':' at iLoc + 3.
            if (!IntExtensions.IsInteger(bytes, iLoc + 4, 2, ref utcOffsetMin) || utcOffsetMin > 59) { return null; }

            // First, make sure DateTime instance is set to Local (forcing the Kind to Utc sets the instance to Utc)
            var dateTime = new DateTime(year, month, day, hour, min, sec, DateTimeKind.Local);
            // The fraction is applied before the offset shift so that the shifted value keeps
            // sub-second precision.
            if (ticks > 0) { dateTime = dateTime.AddTicks(ticks); }

            // Subtract the UTC offset hours and minutes applied to the original date time
            if (utcOffsetHour != 0) { dateTime = dateTime.AddHours(-utcOffsetHour); }
            // The minutes take the hour's sign. "+05:30" subtracts 5 h and then 30 min; "-03:30"
            // adds 3 h and then 30 min, so a clock reading of 10:00 becomes a UTC reading of
            // 13:30.
            if (utcOffsetMin != 0) { dateTime = dateTime.AddMinutes(utcOffsetHour < 0 ? utcOffsetMin : -utcOffsetMin); }

            // Determine timezone offsets of the converted date time, and apply them. The offset is
            // taken for the UTC instant, not for the same clock reading as a local time.
            var tplOffsets = GetOffsetTuple(DateTime.SpecifyKind(dateTime, DateTimeKind.Utc), _utcOffsetByUtcKey);
            // Adds this machine's offset for that UTC instant, turning the UTC reading back into
            // local clock time: 13:30 UTC with a local offset of +01:00 gives 14:30. Shifts past
            // the DateTime range are caught and yield MinValue.
            if (tplOffsets.Item1 != 0) { try { dateTime = dateTime.AddHours(tplOffsets.Item1); } catch { dateTime = DateTime.MinValue; } }
            // Same handling as the hour shift; local minute offsets, such as those of half-hour
            // zones, carry the same sign as the hours.
            if (tplOffsets.Item2 != 0) { try {  dateTime = dateTime.AddMinutes(tplOffsets.Item2); } catch { dateTime = DateTime.MinValue; } }

            // On this path the Kind is always Local; the offset written in the text is not kept,
            // only the instant it described.
            return dateTime;
        }

        /// <summary>
        /// Converts the supplied DateTime instance to its equivalent ISO8601 UTC timestamp.
        /// Non-UTC inputs are treated as local time. Precision is limited to that of .Net to
        /// neutralize differences between Windows and Linux environments
        /// </summary>
        /// <param name="dt">The DateTime instance to convert</param>
        /// <param name="precision">The digits of time fractions of a second, between 0 and 7</param>
        /// <returns>The specified DateTime value converted to its equivalent ISO8601 UTC timestamp</returns>
        public static string ToUtcIso8601String(this DateTime dt, int precision = ISO8601_DEFAULT_PRECISION)
        {
            // UTC values need no conversion; MinValue and MaxValue strings are cached
            if (dt.Kind == DateTimeKind.Utc) { return dt.ToIso8601String(precision, false, null, false); }
            // DateTime equality compares ticks only, so MinValue and MaxValue of any non-Utc Kind
            // match here. Shifting them by a local offset could leave the valid range, so fixed
            // strings are returned unshifted, always with three fraction digits and 'Z', whatever
            // precision was asked.
            if (dt == DateTime.MinValue || dt == DateTime.MaxValue)
            {
                // Both cached strings are built together, on the first request for either one.
                if (_minValUtcString == null)
                {
                    _minValUtcString = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc)
                        .ToIso8601String(ISO8601_DEFAULT_PRECISION, false, null, false);
                    _maxValUtcString = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc)
                        .ToIso8601String(ISO8601_DEFAULT_PRECISION, false, null, false);
                }

                // Because equality ignores Kind, a Local or Unspecified MaxValue returns the
                // cached UTC MaxValue string.
                return dt == DateTime.MinValue ? _minValUtcString : _maxValUtcString;
            }

            (int hrOffset, int minOffset, _, _) = GetOffsetTuple(dt, _utcOffsetByLocalKey);
            // The return time will be determined by converting datetime to UTC time
            var returnTime = new DateTime(dt.Ticks, DateTimeKind.Utc);
            // No need to loop through or create string arrays for the 
            // timezone offsets that aren't there
            if (hrOffset != 0) returnTime = returnTime.AddHours(-hrOffset);
            // The local offset, looked up by the local clock reading, is subtracted. At 14:20 with
            // +05:30, subtracting 5 h and then 30 min gives 08:50Z. With -03:30, Hours is -3 and
            // Minutes is -30, so the same steps add 3 h 30 min. Unspecified input is handled here
            // exactly like Local.
            if (minOffset != 0) returnTime = returnTime.AddMinutes(-minOffset);

            // returnTime has Kind Utc, so ToIso8601String appends the 'Z' suffix.
            return returnTime.ToIso8601String(precision, false, null, false);
        }

        /// <summary>
        /// Converts the supplied DateTime instance to its equivalent ISO8601 timestamp.
        /// </summary>
        /// <param name="dt">The DateTime value reference used to calculate the ISO8601
        /// string representation</param>
        /// <param name="precision">The digits of precision between 0 and 7</param>
        /// <param name="trimPrecision">If true, will remove fractions that are 0 on the right of the precision decimal</param>
        /// <param name="tzInfo">Optional source time zone info for supplied DateTime</param>
        /// <param name="dropTzInd">A value indicating whether or not to include the time zone
        /// indicator ('Z' or [+/-]hh:mm)</param>
        /// <returns>The ISO8601 string representation of the supplied DateTime instance</returns>
        public static string ToIso8601String(this DateTime dt, int precision = ISO8601_DEFAULT_PRECISION,
            bool trimPrecision = false, TimeZoneInfo tzInfo = null, bool dropTzInd = false)
        {
            // Restrict precision to DateTime limits
            if (precision < 0) { precision = 0; }
            else if (precision > ISO8601_MAX_PRECISION) { precision = ISO8601_MAX_PRECISION; }

            // These flags choose the suffix: Local gives "±hh:mm" from the offset cache, Utc gives
            // 'Z', and a remaining tzInfo gives that zone's offset. Otherwise no suffix is
            // written.
            bool isLocal = false, isUtc = false;
            // With no zone passed, dt.Kind decides; an Unspecified value ends up with no suffix.
            if (tzInfo == null)
            {
                var dtKind = dt.Kind;
                isLocal = dtKind == DateTimeKind.Local;
                isUtc = dtKind == DateTimeKind.Utc;
            }
            else if (tzInfo == TimeZoneInfo.Local)
            {
                isLocal = true;
                // The value is first converted to local clock time through
                // HighResTimestamp.ToLocalTime. Clearing tzInfo keeps the generic zone branch
                // below from running. The match is against the TimeZoneInfo.Local instance itself.
                dt = HighResTimestamp.ToLocalTime(dt);
                tzInfo = null;
            }
            else if (tzInfo == TimeZoneInfo.Utc)
            {
                isUtc = true;
                // ToUniversalTime treats an Unspecified value as local time before shifting it.
                dt = dt.ToUniversalTime();
                tzInfo = null;
            }

            // At this point, if tzInfo still has a value, it must be a valid tzInfo

            char[] tzOffsetChars = null;
            // Clearing tzInfo also removes the suffix space in the length calculation below.
            // isLocal and isUtc may still be true, but tzOffsetChars stays null, so nothing is
            // copied.
            if (dropTzInd) { tzInfo = null; }
            else if (isLocal)
            {
                // Add local utc time offsets
                var localOffsetTpl = GetOffsetTuple(dt, _utcOffsetByLocalKey);
                // The offset is taken for dt's local clock reading, so it reflects daylight saving
                // at that moment rather than at the current time.
                if (localOffsetTpl != null) tzOffsetChars = localOffsetTpl.Item3;
            }
            else if (isUtc) { tzOffsetChars = _utcOffsetChars; }
            else if (tzInfo != null)
            {
                // Get offset
                var utcOffset = tzInfo.GetUtcOffset(dt);
                // The offset of the given zone at dt is formatted as "+hh:mm" or "-hh:mm" and
                // copied into a char array for the CopyTo below.
                var tzOffsetStr = GetTzOffsetString(utcOffset);
                tzOffsetChars = tzOffsetStr.ToArray();
            }

            // Length of wholenumber portion, UTC Z indicator, timezone indicator string, and decimal point
            int returnLen = ISO8601_BASE_LEN + (dropTzInd ? 0 : isUtc ? ISO8601_UTC_ZONE_OFFSET_LEN : (isLocal || tzInfo != null) ? ISO8601_TZ_OFFSET_LEN : 0);

            // Precision 0 skips the fraction entirely, leaving an empty span.
            ReadOnlySpan<char> tickSpan = precision > 0 ? GetPrecisionSpan(dt, precision, trimPrecision) : null;
            // The digit count can differ from the requested precision when trimming, and a fully
            // trimmed fraction leaves 0, which drops the decimal point too.
            precision = tickSpan == null ? 0 : tickSpan.Length;
            // The +1 reserves the '.' before the digits. A Utc value at precision 3 needs 19 + 1 +
            // (3 + 1) = 24 chars.
            if (precision > 0) { returnLen += precision + 1; }

            // The year is split into century and remainder, producing four digits: 987 gives
            // century 9 and remainder 87, written as "0987".
            int year = dt.Year, century = year / 100;
            year -= century * 100;
            int month = dt.Month, day = dt.Day,
                hour = dt.Hour, min = dt.Minute, sec = dt.Second;

            // The array is sized exactly from returnLen, so each write below lands at a fixed
            // index.
            var tsArr = new char[returnLen];
            // Each pair of writes emits the tens digit and then the units digit, giving
            // zero-padded two-digit fields; "%10" of a single-digit month gives, for example,
            // "07".
            tsArr[0] = (char)(ISO8601_ZERO_CHAR + (century / 10));
            tsArr[1] = (char)(ISO8601_ZERO_CHAR + (century % 10));
            tsArr[2] = (char)(ISO8601_ZERO_CHAR + (year / 10));
            tsArr[3] = (char)(ISO8601_ZERO_CHAR + (year % 10));
            tsArr[4] = ISO8601_DASH_CHAR;
            tsArr[5] = (char)(ISO8601_ZERO_CHAR + (month / 10));
            tsArr[6] = (char)(ISO8601_ZERO_CHAR + (month % 10));
            tsArr[7] = ISO8601_DASH_CHAR;
            tsArr[8] = (char)(ISO8601_ZERO_CHAR + (day / 10));
            tsArr[9] = (char)(ISO8601_ZERO_CHAR + (day % 10));
            tsArr[10] = ISO8601_T_CHAR;
            tsArr[11] = (char)(ISO8601_ZERO_CHAR + (hour / 10));
            tsArr[12] = (char)(ISO8601_ZERO_CHAR + (hour % 10));
            tsArr[13] = ISO8601_COLON_CHAR;
            tsArr[14] = (char)(ISO8601_ZERO_CHAR + (min / 10));
            tsArr[15] = (char)(ISO8601_ZERO_CHAR + (min % 10));
            tsArr[16] = ISO8601_COLON_CHAR;
            tsArr[17] = (char)(ISO8601_ZERO_CHAR + (sec / 10));
            tsArr[18] = (char)(ISO8601_ZERO_CHAR + (sec % 10));

            if (precision > 0)
            {
                // The dot sits right after the seconds at 19, and the fraction digits fill from
                // index 20.
                tsArr[19] = ISO8601_DOT_CHAR;
                var tickStrLen = tickSpan.Length;
                // Set each ISO8601 time precision digit from source tick bytes
                for (int i = 0; i < precision; i++) { tsArr[20 + i] = i < tickStrLen ? tickSpan[i] : ISO8601_ZERO_CHAR; }
            }

            // If there is a timezone indicator, place it at the end of the day/time string (and decimals when applicable)
            tzOffsetChars?.CopyTo(tsArr, ISO8601_BASE_LEN + (precision > 0 ? precision + 1 : 0));

            // The array is fully filled: the date-time, the optional fraction, and the optional
            // suffix copied in at 19 or after the fraction.
            return new string(tsArr);
        }

        /// <summary>
        /// Parsing uses the current culture (null provider). RoundtripKind gives Utc for a 'Z'
        /// suffix, Local after conversion for an offset, and Unspecified otherwise. Blank and
        /// unparsable input both return MinValue, so a failure looks the same as a real MinValue.
        /// </summary>
        public static DateTime ToDateTimeFromIso8601String(this string iso8601String)
        {
            if (string.IsNullOrWhiteSpace(iso8601String)) { return DateTime.MinValue; }

            bool parseBool = DateTime.TryParse(iso8601String, null, DateTimeStyles.RoundtripKind, out DateTime result);
            return parseBool ? result : DateTime.MinValue;
        }

        /// <summary>
        /// ToUniversalTime treats Unspecified as local. The cast truncates toward zero, so
        /// fractional milliseconds are dropped; -1.5 ms becomes -1.
        /// </summary>
        public static long ToUnixTimeInMillis(this DateTime dt) => (long)(dt.ToUniversalTime() - unixEpoch).TotalMilliseconds;

        /// <summary>
        /// Same conversion in whole seconds, with the fraction truncated toward zero.
        /// </summary>
        public static long ToUnixTimeInSeconds(this DateTime dt) => (long)(dt.ToUniversalTime() - unixEpoch).TotalSeconds;


        /// <summary>
        /// The result has Kind Utc because it is built from the UTC epoch; negative input gives
        /// times before the epoch.
        /// </summary>
        public static DateTime ToDateTimeFromUnixTimeInMillis(this long millis) => unixEpoch.AddMilliseconds(millis);

        /// <summary>
        /// Seconds counterpart of the conversion above, also returning Kind Utc.
        /// </summary>
        public static DateTime ToDateTimeFromUnixTimeInSeconds(this long seconds) => unixEpoch.AddSeconds(seconds);


        /// <summary>
        /// The epoch is returned whatever dt holds.
        /// </summary>
        public static DateTime GetEpochTime(this DateTime dt) => unixEpoch;

        /// <summary>
        /// Monday steps back 3 days and Sunday back 2, both landing on Friday. Every other day,
        /// Saturday included, steps back 1. Time of day and Kind are kept.
        /// </summary>
        public static DateTime PriorWeekday(this DateTime dt)
        {
            var dayOfWeek = dt.DayOfWeek;
            int subtractDays = dayOfWeek == DayOfWeek.Monday ? -3 :
                dayOfWeek == DayOfWeek.Sunday ? -2 : -1;
            return dt.AddDays(subtractDays);
        }
        /// <summary>
        /// Comparison uses ticks only, ignoring Kind; on a tie dt1 is returned.
        /// </summary>
        public static DateTime Max(this DateTime dt1, DateTime dt2) => dt2 > dt1 ? dt2 : dt1;
        /// <summary>
        /// As with Max, Kind is ignored and dt1 wins a tie.
        /// </summary>
        public static DateTime Min(this DateTime dt1, DateTime dt2) => dt2 < dt1 ? dt2 : dt1;

        #region Timezone functions

        /// <summary>
        /// Lower-case location names map to Windows zone IDs. Lookups trim and lower-case their
        /// input before matching. SetTzInfoDic keeps only locations whose ID, lower-cased, matches
        /// a zone present on the system.
        /// </summary>
        private static readonly Dictionary<string, string> _tzIdByLocationWindows = new Dictionary<string, string>
        {
            {"abu dhabi", "Arabian Standard Time"},
            {"albuquerque", "Mountain Standard Time"},
            {"amman", "Jordan Standard Time"},
            {"amsterdam", "W. Europe Standard Time"},
            {"anchorage", "Alaskan Standard Time"},
            {"ashgabat", "West Asia Standard Time"},
            {"astana", "Central Asia Standard Time"},
            {"asuncion", "Paraguay Standard Time"},
            {"athens", "GTB Standard Time"},
            {"atlanta", "Eastern Standard Time"},
            {"auckland", "New Zealand Standard Time"},
            {"aurora", "Central Standard Time"},
            {"austin", "Central Standard Time"},
            {"baghdad", "Arabic Standard Time"},
            {"bahamas", "Eastern Standard Time"},
            {"bahrain", "Arab Standard Time"},
            {"baku", "Azerbaijan Standard Time"},
            {"baltimore", "Eastern Standard Time"},
            {"bangalore", "India Standard Time"},
            {"bangkok", "SE Asia Standard Time"},
            {"beijing", "China Standard Time"},
            {"peking", "China Standard Time"},
            {"beirut", "Middle East Standard Time"},
            {"belgrade", "Central Europe Standard Time"},
            {"berlin", "W. Europe Standard Time"},
            {"bermuda", "Atlantic Standard Time"},
            {"bern", "W. Europe Standard Time"},
            {"bogota", "SA Pacific Standard Time"},
            {"boston", "Eastern Standard Time"},
            {"brasilia", "E. South America Standard Time"},
            {"bratislava", "Central Europe Standard Time"},
            {"british virgin islands", "Atlantic Standard Time"},
            {"brussels", "Romance Standard Time"},
            {"bucharest", "GTB Standard Time"},
            {"budapest", "Central Europe Standard Time"},
            {"buenos aires", "Argentina Standard Time"},
            {"cairo", "Egypt Standard Time"},
            {"calgary", "Mountain Standard Time"},
            {"canberra", "AUS Eastern Standard Time"},
            {"cape town", "South Africa Standard Time"},
            {"cape verde", "Cape Verde Standard Time"},
            {"cabo verde", "Cape Verde Standard Time"},
            {"caracas", "Venezuela Standard Time"},
            {"casablanca", "Morocco Standard Time"},
            {"cayenne", "SA Eastern Standard Time"},
            {"cayman islands", "Eastern Standard Time"},
            {"charlotte", "Eastern Standard Time"},
            {"chengdu", "China Standard Time"},
            {"chennai", "India Standard Time"},
            {"chicago", "Central Standard Time"},
            {"chi", "Central Standard Time"},
            {"chongqing", "China Standard Time"},
            {"columbus", "Eastern Standard Time"},
            {"copenhagen", "Romance Standard Time"},
            {"cyprus", "GTB Standard Time"},
            {"dallas", "Central Standard Time"},
            {"damascus", "Syria Standard Time"},
            {"delhi", "India Standard Time"},
            {"denver", "Mountain Standard Time"},
            {"detroit", "Eastern Standard Time"},
            {"dhaka", "Bangladesh Standard Time"},
            {"doha", "Arab Standard Time"},
            {"dubai", "Arabian Standard Time"},
            {"dublin", "GMT Standard Time"},
            {"edinburgh", "GMT Standard Time"},
            {"el paso", "Mountain Standard Time"},
            {"fiji", "Fiji Standard Time"},
            {"fortaleza", "SA Eastern Standard Time"},
            {"frankfurt", "W. Europe Standard Time"},
            {"geneva", "Romance Standard Time"},
            {"georgetown", "SA Western Standard Time"},
            {"gibraltar", "Romance Standard Time"},
            {"glasgow", "GMT Standard Time"},
            {"greenland", "Greenland Standard Time"},
            {"guadalajara", "Central Standard Time (Mexico)"},
            {"guam", "West Pacific Standard Time"},
            {"guangzhou", "China Standard Time"},
            {"hamburg", "W. Europe Standard Time"},
            {"hanoi", "SE Asia Standard Time"},
            {"harare", "South Africa Standard Time"},
            {"hawaii", "Hawaiian Standard Time"},
            {"helsinki", "FLE Standard Time"},
            {"hong kong", "China Standard Time"},
            {"honolulu", "Hawaiian Standard Time"},
            {"houston", "Central Standard Time"},
            {"indianapolis", "Eastern Standard Time"},
            {"islamabad", "Pakistan Standard Time"},
            {"isle of man", "GMT Standard Time"},
            {"istanbul", "Turkey Standard Time"},
            {"jacksonville", "Eastern Standard Time"},
            {"jakarta", "SE Asia Standard Time"},
            {"jerusalem", "Israel Standard Time"},
            {"johannesburg", "South Africa Standard Time"},
            {"kabul", "Afghanistan Standard Time"},
            {"karachi", "Pakistan Standard Time"},
            {"kathmandu", "Nepal Standard Time"},
            {"kolkata", "India Standard Time"},
            {"kuala lumpur", "Singapore Standard Time"},
            {"kuwait", "Arab Standard Time"},
            {"kiev", "FLE Standard Time"},
            {"kyiv", "FLE Standard Time"},
            {"la paz", "SA Western Standard Time"},
            {"lagos", "W. Central Africa Standard Time"},
            {"las vegas", "Pacific Standard Time"},
            {"liechtenstein", "W. Europe Standard Time"},
            {"lima", "SA Pacific Standard Time"},
            {"lisbon", "GMT Standard Time"},
            {"ljubljana", "Central Europe Standard Time"},
            {"london", "GMT Standard Time"},
            {"los angeles", "Pacific Standard Time"},
            {"la", "Pacific Standard Time"},
            {"luxembourg", "W. Europe Standard Time"},
            {"madrid", "Romance Standard Time"},
            {"malta", "W. Europe Standard Time"},
            {"manaus", "SA Western Standard Time"},
            {"manila", "Singapore Standard Time"},
            {"mauritius", "Mauritius Standard Time"},
            {"melbourne", "AUS Eastern Standard Time"},
            {"memphis", "Central Standard Time"},
            {"mexico city", "Central Standard Time (Mexico)"},
            {"miami", "Eastern Standard Time"},
            {"milan", "W. Europe Standard Time"},
            {"milwaukee", "Central Standard Time"},
            {"minsk", "Belarus Standard Time"},
            {"monaco", "Romance Standard Time"},
            {"monrovia", "Greenwich Standard Time"},
            {"monterrey", "Central Standard Time (Mexico)"},
            {"montevideo", "Montevideo Standard Time"},
            {"montreal", "Eastern Standard Time"},
            {"moscow", "Russian Standard Time"},
            {"mumbai", "India Standard Time"},
            {"bombay", "India Standard Time"},
            {"munich", "W. Europe Standard Time"},
            {"muscat", "Arabian Standard Time"},
            {"nairobi", "E. Africa Standard Time"},
            {"nashville", "Central Standard Time"},
            {"new caledonia", "Central Pacific Standard Time"},
            {"new delhi", "India Standard Time"},
            {"new york", "Eastern Standard Time"},
            {"ny", "Eastern Standard Time"},
            {"nyc", "Eastern Standard Time"},
            {"nuku'alofa", "Tonga Standard Time"},
            {"osaka", "Tokyo Standard Time"},
            {"oslo", "Romance Standard Time"},
            {"panama", "SA Pacific Standard Time"},
            {"paris", "Romance Standard Time"},
            {"philadelphia", "Eastern Standard Time"},
            {"phoenix", "US Mountain Standard Time"},
            {"port louis", "Mauritius Standard Time"},
            {"port moresby", "West Pacific Standard Time"},
            {"portland", "Pacific Standard Time"},
            {"prague", "Central Europe Standard Time"},
            {"pretoria", "South Africa Standard Time"},
            {"qingdao", "China Standard Time"},
            {"quito", "SA Pacific Standard Time"},
            {"reykjavik", "Greenwich Standard Time"},
            {"riga", "FLE Standard Time"},
            {"rio branco", "SA Pacific Standard Time"},
            {"rio de janeiro", "E. South America Standard Time"},
            {"riyadh", "Arab Standard Time"},
            {"rome", "W. Europe Standard Time"},
            {"saint petersburg", "Russian Standard Time"},
            {"samoa", "Samoa Standard Time"},
            {"san antonio", "Central Standard Time"},
            {"san diego", "Pacific Standard Time"},
            {"san francisco", "Pacific Standard Time"},
            {"san jose", "Pacific Standard Time"},
            {"san juan", "SA Western Standard Time"},
            {"santiago", "Pacific SA Standard Time"},
            {"sao paulo", "E. South America Standard Time"},
            {"sapporo", "Tokyo Standard Time"},
            {"sarajevo", "Central European Standard Time"},
            {"seattle", "Pacific Standard Time"},
            {"seoul", "Korea Standard Time"},
            {"shanghai", "China Standard Time"},
            {"shenzhen", "China Standard Time"},
            {"singapore", "Singapore Standard Time"},
            {"skopje", "Central European Standard Time"},
            {"sofia", "FLE Standard Time"},
            {"solomon islands", "Central Pacific Standard Time"},
            {"sri jayawardenepura", "Sri Lanka Standard Time"},
            {"st. louis", "Central Standard Time"},
            {"stockholm", "W. Europe Standard Time"},
            {"sydney", "AUS Eastern Standard Time"},
            {"taipei", "Taipei Standard Time"},
            {"tallinn", "FLE Standard Time"},
            {"tampa", "Eastern Standard Time"},
            {"tashkent", "West Asia Standard Time"},
            {"tbilisi", "Georgian Standard Time"},
            {"tehran", "Iran Standard Time"},
            {"tel aviv", "Israel Standard Time"},
            {"tianjin", "China Standard Time"},
            {"tokyo", "Tokyo Standard Time"},
            {"toledo", "Eastern Standard Time"},
            {"toronto", "Eastern Standard Time"},
            {"trinidad and tobago", "SA Western Standard Time"},
            {"tucson", "US Mountain Standard Time"},
            {"ulaanbaatar", "Ulaanbaatar Standard Time"},
            {"urumqi", "China Standard Time"},
            {"vancouver", "Pacific Standard Time"},
            {"vienna", "W. Europe Standard Time"},
            {"vilnius", "FLE Standard Time"},
            {"volgograd", "Russian Standard Time"},
            {"warsaw", "Central European Standard Time"},
            {"washington", "Eastern Standard Time"},
            {"dc", "Eastern Standard Time"},
            {"washington dc", "Eastern Standard Time"},
            {"washington d.c.", "Eastern Standard Time"},
            {"wellington", "New Zealand Standard Time"},
            {"windhoek", "Namibia Standard Time"},
            {"rangoon", "Myanmar Standard Time"},
            {"yangon", "Myanmar Standard Time"},
            {"yerevan", "Caucasus Standard Time"},
            {"zagreb", "Central European Standard Time"},
            {"zurich", "Romance Standard Time"},
        };

        /// <summary>
        /// Same location keys as the Windows table, mapped to IANA zone IDs for use on Linux.
        /// </summary>
        private static readonly Dictionary<string, string> _tzIdByLocationLinux = new Dictionary<string, string>
        {
            {"abu dhabi", "Asia/Dubai"},
            {"albuquerque", "America/Denver"},
            {"amman", "Asia/Amman"},
            {"amsterdam", "Europe/Berlin"},
            {"anchorage", "America/Anchorage"},
            {"ashgabat", "Asia/Tashkent"},
            {"astana", "Asia/Almaty"},
            {"asuncion", "America/Asuncion"},
            {"athens", "Europe/Bucharest"},
            {"atlanta", "America/New_York"},
            {"auckland", "Pacific/Auckland"},
            {"aurora", "America/Chicago"},
            {"austin", "America/Chicago"},
            {"baghdad", "Asia/Baghdad"},
            {"bahamas", "America/New_York"},
            {"bahrain", "Asia/Riyadh"},
            {"baku", "Asia/Baku"},
            {"baltimore", "America/New_York"},
            {"bangalore", "Asia/Kolkata"},
            {"bangkok", "Asia/Bangkok"},
            {"peking", "Asia/Shanghai"},
            {"beijing", "Asia/Shanghai"},
            {"beirut", "Asia/Beirut"},
            {"belgrade", "Europe/Budapest"},
            {"berlin", "Europe/Berlin"},
            {"bermuda", "America/Halifax"},
            {"bern", "Europe/Berlin"},
            {"bogota", "America/Bogota"},
            {"boston", "America/New_York"},
            {"brasilia", "America/Sao_Paulo"},
            {"bratislava", "Europe/Budapest"},
            {"british virgin islands", "America/Halifax"},
            {"brussels", "Europe/Paris"},
            {"bucharest", "Europe/Bucharest"},
            {"budapest", "Europe/Budapest"},
            {"buenos aires", "America/Argentina/Buenos_Aires"},
            {"cairo", "Africa/Cairo"},
            {"calgary", "America/Edmonton"},
            {"canberra", "Australia/Sydney"},
            {"cape town", "Africa/Johannesburg"},
            {"cape verde", "Atlantic/Cape_Verde"},
            {"cabo verde", "Atlantic/Cape_Verde"},
            {"caracas", "America/Caracas"},
            {"casablanca", "Africa/Casablanca"},
            {"cayenne", "America/Cayenne"},
            {"cayman islands", "America/New_York"},
            {"charlotte", "America/New_York"},
            {"chengdu", "Asia/Shanghai"},
            {"chennai", "Asia/Kolkata"},
            {"chicago", "America/Chicago"},
            {"chi", "America/Chicago"},
            {"chongqing", "Asia/Shanghai"},
            {"columbus", "America/New_York"},
            {"copenhagen", "Europe/Paris"},
            {"cyprus", "Europe/Bucharest"},
            {"dallas", "America/Chicago"},
            {"damascus", "Asia/Damascus"},
            {"delhi", "Asia/Kolkata"},
            {"denver", "America/Denver"},
            {"detroit", "America/New_York"},
            {"dhaka", "Asia/Dhaka"},
            {"doha", "Asia/Riyadh"},
            {"dubai", "Asia/Dubai"},
            {"dublin", "Europe/London"},
            {"edinburgh", "Europe/London"},
            {"el paso", "America/Denver"},
            {"fiji", "Pacific/Fiji"},
            {"fortaleza", "America/Cayenne"},
            {"frankfurt", "Europe/Berlin"},
            {"geneva", "Europe/Paris"},
            {"georgetown", "America/La_Paz"},
            {"gibraltar", "Europe/Paris"},
            {"glasgow", "Europe/London"},
            {"greenland", "America/Nuuk"},
            {"guadalajara", "America/Mexico_City"},
            {"guam", "Pacific/Port_Moresby"},
            {"guangzhou", "Asia/Shanghai"},
            {"hamburg", "Europe/Berlin"},
            {"hanoi", "Asia/Bangkok"},
            {"harare", "Africa/Johannesburg"},
            {"hawaii", "Pacific/Honolulu"},
            {"helsinki", "Europe/Kyiv"},
            {"hong kong", "Asia/Shanghai"},
            {"honolulu", "Pacific/Honolulu"},
            {"houston", "America/Chicago"},
            {"indianapolis", "America/New_York"},
            {"islamabad", "Asia/Karachi"},
            {"isle of man", "Europe/London"},
            {"istanbul", "Europe/Istanbul"},
            {"jacksonville", "America/New_York"},
            {"jakarta", "Asia/Bangkok"},
            {"jerusalem", "Asia/Jerusalem"},
            {"johannesburg", "Africa/Johannesburg"},
            {"kabul", "Asia/Kabul"},
            {"karachi", "Asia/Karachi"},
            {"kathmandu", "Asia/Kathmandu"},
            {"kolkata", "Asia/Kolkata"},
            {"kuala lumpur", "Asia/Singapore"},
            {"kuwait", "Asia/Riyadh"},
            {"kyiv", "Europe/Kyiv"},
            {"kiev", "Europe/Kyiv"},
            {"la paz", "America/La_Paz"},
            {"lagos", "Africa/Lagos"},
            {"las vegas", "America/Los_Angeles"},
            {"liechtenstein", "Europe/Berlin"},
            {"lima", "America/Bogota"},
            {"lisbon", "Europe/London"},
            {"ljubljana", "Europe/Budapest"},
            {"london", "Europe/London"},
            {"los angeles", "America/Los_Angeles"},
            {"la", "America/Los_Angeles"},
            {"luxembourg", "Europe/Berlin"},
            {"madrid", "Europe/Paris"},
            {"malta", "Europe/Berlin"},
            {"manaus", "America/La_Paz"},
            {"manila", "Asia/Singapore"},
            {"mauritius", "Indian/Mauritius"},
            {"melbourne", "Australia/Sydney"},
            {"memphis", "America/Chicago"},
            {"mexico city", "America/Mexico_City"},
            {"miami", "America/New_York"},
            {"milan", "Europe/Berlin"},
            {"milwaukee", "America/Chicago"},
            {"minsk", "Europe/Minsk"},
            {"monaco", "Europe/Paris"},
            {"monrovia", "Atlantic/Reykjavik"},
            {"monterrey", "America/Mexico_City"},
            {"montevideo", "America/Montevideo"},
            {"montreal", "America/New_York"},
            {"moscow", "Europe/Moscow"},
            {"mumbai", "Asia/Kolkata"},
            {"bombay", "Asia/Kolkata"},
            {"munich", "Europe/Berlin"},
            {"muscat", "Asia/Dubai"},
            {"nairobi", "Africa/Nairobi"},
            {"nashville", "America/Chicago"},
            {"new caledonia", "Pacific/Guadalcanal"},
            {"new delhi", "Asia/Kolkata"},
            {"new york", "America/New_York"},
            {"ny", "America/New_York"},
            {"nyc", "America/New_York"},
            {"nuku'alofa", "Pacific/Tongatapu"},
            {"osaka", "Asia/Tokyo"},
            {"oslo", "Europe/Paris"},
            {"panama", "America/Bogota"},
            {"paris", "Europe/Paris"},
            {"philadelphia", "America/New_York"},
            {"phoenix", "America/Phoenix"},
            {"port louis", "Indian/Mauritius"},
            {"port moresby", "Pacific/Port_Moresby"},
            {"portland", "America/Los_Angeles"},
            {"prague", "Europe/Budapest"},
            {"pretoria", "Africa/Johannesburg"},
            {"qingdao", "Asia/Shanghai"},
            {"quito", "America/Bogota"},
            {"reykjavik", "Atlantic/Reykjavik"},
            {"riga", "Europe/Kyiv"},
            {"rio branco", "America/Bogota"},
            {"rio de janeiro", "America/Sao_Paulo"},
            {"riyadh", "Asia/Riyadh"},
            {"rome", "Europe/Berlin"},
            {"saint petersburg", "Europe/Moscow"},
            {"samoa", "Pacific/Apia"},
            {"san antonio", "America/Chicago"},
            {"san diego", "America/Los_Angeles"},
            {"san francisco", "America/Los_Angeles"},
            {"san jose", "America/Los_Angeles"},
            {"san juan", "America/La_Paz"},
            {"santiago", "America/Santiago"},
            {"sao paulo", "America/Sao_Paulo"},
            {"sapporo", "Asia/Tokyo"},
            {"sarajevo", "Europe/Warsaw"},
            {"seattle", "America/Los_Angeles"},
            {"seoul", "Asia/Pyongyang"},
            {"shanghai", "Asia/Shanghai"},
            {"shenzhen", "Asia/Shanghai"},
            {"singapore", "Asia/Singapore"},
            {"skopje", "Europe/Warsaw"},
            {"sofia", "Europe/Kyiv"},
            {"solomon islands", "Pacific/Guadalcanal"},
            {"sri jayawardenepura", "Asia/Colombo"},
            {"st. louis", "America/Chicago"},
            {"stockholm", "Europe/Berlin"},
            {"sydney", "Australia/Sydney"},
            {"taipei", "Asia/Taipei"},
            {"tallinn", "Europe/Kyiv"},
            {"tampa", "America/New_York"},
            {"tashkent", "Asia/Tashkent"},
            {"tbilisi", "Asia/Tbilisi"},
            {"tehran", "Asia/Tehran"},
            {"tel aviv", "Asia/Jerusalem"},
            {"tianjin", "Asia/Shanghai"},
            {"tokyo", "Asia/Tokyo"},
            {"toledo", "America/New_York"},
            {"toronto", "America/New_York"},
            {"trinidad and tobago", "America/La_Paz"},
            {"tucson", "America/Phoenix"},
            {"ulaanbaatar", "Asia/Ulaanbaatar"},
            {"urumqi", "Asia/Shanghai"},
            {"vancouver", "America/Los_Angeles"},
            {"vienna", "Europe/Berlin"},
            {"vilnius", "Europe/Kyiv"},
            {"volgograd", "Europe/Moscow"},
            {"warsaw", "Europe/Warsaw"},
            {"washington", "America/New_York"},
            {"dc", "America/New_York"},
            {"washington dc", "America/New_York"},
            {"washington d.c.", "America/New_York"},
            {"wellington", "Pacific/Auckland"},
            {"windhoek", "Africa/Windhoek"},
            {"yangon", "Asia/Yangon"},
            {"rangoon", "Asia/Yangon"},
            {"yerevan", "Asia/Yerevan"},
            {"zagreb", "Europe/Warsaw"},
            {"zurich", "Europe/Paris"}
        };

        /// <summary>
        /// Evaluated once when the type initializes; every platform other than Linux uses the
        /// Windows table.
        /// </summary>
        private static readonly bool _isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        /// <summary>
        /// SetTzInfoDic assigns this again with the same platform choice. IsKnownLocation reads it
        /// directly, without a rebuild.
        /// </summary>
        private static Dictionary<string, string> _tzIdByLocationLower = _isLinux ? _tzIdByLocationLinux : _tzIdByLocationWindows;
        /// <summary>
        /// Local-zone offsets keyed by the quarter hour of a local clock reading, used by the
        /// formatting methods. The next map is keyed by the quarter hour of a UTC instant and used
        /// only by FromIso8601Utf8Bytes. They are kept apart because the same key means different
        /// instants in each. UpdateLocalTz clears both.
        /// </summary>
        private static readonly ConcurrentDictionary<int, Tuple<int, int, char[], DateTime>> _utcOffsetByLocalKey = new ConcurrentDictionary<int, Tuple<int, int, char[], DateTime>>();
        private static readonly ConcurrentDictionary<int, Tuple<int, int, char[], DateTime>> _utcOffsetByUtcKey = new ConcurrentDictionary<int, Tuple<int, int, char[], DateTime>>();

        /// <summary>
        /// Shared one-char suffix, only ever copied into output arrays.
        /// </summary>
        private static readonly char[] _utcOffsetChars = new char[] { ISO8601_Z_CHAR };

        /// <summary>
        /// Zero while no cache cleanup runs; only the caller whose Interlocked.Increment returns 1
        /// starts one, and the cleanup task resets it to 0.
        /// </summary>
        private static int cleanInProgress = 0;

        /// <summary>
        /// Location name to lower-cased zone ID, built by SetTzInfoDic and used only to match
        /// locations against system zones.
        /// </summary>
        private static Dictionary<string, string> _tzIdLowerByLocationLower = null;
        /// <summary>
        /// Lower-cased system zone ID to zone, plus the "local", "utc" and "gmt" entries; null
        /// until the first location lookup.
        /// </summary>
        private static Dictionary<string, TimeZoneInfo> _tzInfoByIdLower = null;
        /// <summary>
        /// Location name to system zone, limited to locations whose ID was found among the system
        /// zones.
        /// </summary>
        private static Dictionary<string, TimeZoneInfo> _tzInfoByLocationLower = null;
        /// <summary>
        /// Snapshot of the local zone used to compute every cached offset; UpdateLocalTz replaces
        /// it when the system's local zone instance changes.
        /// </summary>
        private static TimeZoneInfo _localTzInfo = TimeZoneInfo.Local;
        /// <summary>
        /// Serializes map rebuilds and the one-time start of the polling thread.
        /// </summary>
        private static readonly object _lockObj = new object();
        /// <summary>
        /// Set only inside the lock and never reset, so at most one polling thread is started.
        /// </summary>
        private static bool _localTzThreadStarted = false;

        /// <summary>
        /// Updated only after a successful rebuild. If no rebuild has succeeded it stays MinValue,
        /// and every lookup retries the rebuild.
        /// </summary>
        private static DateTime _lastTzInfoSet = DateTime.MinValue;

        /// <summary>
        /// Only the built-in location table is consulted. Zone IDs and "local", "utc" or "gmt"
        /// return false here even though ConvertTimezoneByLocation accepts them.
        /// </summary>
        public static bool IsKnownLocation(this string location)
        {
            // Blank input is never a known location.
            if (string.IsNullOrWhiteSpace(location)) return false;
            return _tzIdByLocationLower.ContainsKey(location.Trim().ToLower());
        }

        /// <summary>
        /// Throws ArgumentException when 'to' or a given 'from' cannot be resolved through location
        /// names or system zone IDs.
        /// </summary>
        public static DateTime ConvertTimezoneByLocation(this DateTime dt, string to, string from = null)
        {
            // Resolving 'to' first also triggers the lazy map build, so the 'from' lookup below
            // sees populated maps.
            var toTzInfo = GetTimezoneInfoForLocation(to) ?? throw new ArgumentException("Cannot locate timezone info for 'to' location of " + to);

            // With no 'from', a Utc value is treated as UTC; Local and Unspecified values are
            // treated as the machine's local zone.
            var fromTzInfo = string.IsNullOrWhiteSpace(from) ?
                dt.Kind == DateTimeKind.Utc ? TimeZoneInfo.Utc : TimeZoneInfo.Local : GetTimezoneInfoForLocation(from);
            // Reached only when a named 'from' failed to resolve, since the default branch always
            // yields a zone.
            if (fromTzInfo == null) throw new ArgumentException("Cannot locate timezone info for 'from' location of " + from);

            //If dt kind is the same as tz info, make unspecified, or API gets confused
            if ((dt.Kind == DateTimeKind.Local && fromTzInfo != _localTzInfo) || (dt.Kind == DateTimeKind.Utc && fromTzInfo != TimeZoneInfo.Utc))
            {
                // TimeZoneInfo.ConvertTime throws when a Local value comes with a non-local source
                // zone or a Utc value with a non-UTC one. Clearing the Kind makes dt read as a
                // clock time in fromTzInfo, so a Utc-kind 12:00 with from "tokyo" is read as 12:00
                // Tokyo time.
                dt = new DateTime(dt.Ticks, DateTimeKind.Unspecified);
            }

            // The result's Kind follows ConvertTime: Utc for a UTC target, Local for the local
            // zone, and Unspecified otherwise.
            return TimeZoneInfo.ConvertTime(dt, fromTzInfo, toTzInfo);
        }

        /// <summary>
        /// Adds the minute fraction of the hour, rounded away from zero; seconds are ignored. 10:20
        /// gives 10 + 0.33 = 10.33 and 14:45 gives 14.75. Math.Round throws for numDecimals outside
        /// 0 to 15.
        /// </summary>
        public static decimal HourPrecise(this DateTime dt, int numDecimals = 2) => dt.Hour + (decimal)Math.Round(((double)dt.Minute / 60), numDecimals, MidpointRounding.AwayFromZero);

        /// <summary>
        /// Returns null for blank or unknown input; 'local', 'utc' and 'gmt' are accepted through
        /// the ID map.
        /// </summary>
        private static TimeZoneInfo GetTimezoneInfoForLocation(string location)
        {
            // A rebuild happens when the maps were never built or the last successful build is
            // over a day old. The age check runs even for blank input.
            if (_tzInfoByIdLower == null || (HighResTimestamp.UtcNow() - _lastTzInfoSet).TotalDays > 1) { SetTzInfoDic(); }
            if (string.IsNullOrWhiteSpace(location)) return null;
            // Trimming and lower-casing mirror the form of the keys in both maps.
            var locationLower = location.Trim().ToLower();
            // Location names are tried first, so a name that is also a zone ID resolves through
            // the location table.
            if (_tzInfoByLocationLower.TryGetValue(locationLower, out var tzInfo)) return tzInfo;
            // Next the lower-cased system zone IDs are tried, plus the three indicator keys; any
            // system ID in any case therefore resolves.
            if (_tzInfoByIdLower.TryGetValue(locationLower, out tzInfo)) return tzInfo;
            return null;
        }

        /// <summary>
        /// Rebuilds all location and ID maps under the lock and makes sure the local-zone poller is
        /// running. Readers use the maps without locking, so each map is built completely before it
        /// is assigned to its field.
        /// </summary>
        private static void SetTzInfoDic()
        {
            lock (_lockObj)
            {
                try
                {
                    // The active table is reselected on each rebuild, with the same result as the
                    // initializer.
                    _tzIdByLocationLower = _isLinux ? _tzIdByLocationLinux : _tzIdByLocationWindows;
                    // The zone IDs are lower-cased so that matching against the lower-cased system
                    // IDs below ignores case.
                    _tzIdLowerByLocationLower = _isLinux ? _tzIdByLocationLinux.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToLower()) :
                        _tzIdByLocationWindows.ToDictionary(kvp => kvp.Key, kvp => kvp.Value.ToLower());
                    // ToDictionary throws if two system IDs become equal after trimming and
                    // lower-casing. The catch below then keeps whatever maps existed before.
                    var infoById = TimeZoneInfo.GetSystemTimeZones().Where(tzi => tzi.Id != null).ToDictionary(tzi => tzi.Id.Trim().ToLower(), tzi => tzi);
                    // The maps are replaced only with a non-empty result, so an empty system zone
                    // list leaves earlier maps in place.
                    if ((infoById?.Count ?? 0) > 0)
                    {
                        // The new ID map lacks the indicator keys until they are written after the
                        // try block.
                        _tzInfoByIdLower = infoById;
                        var infoByLocationDic = new Dictionary<string, TimeZoneInfo>(infoById.Count);
                        foreach (var kvp in infoById)
                        {
                            // For each system zone, every location whose lower-cased ID equals
                            // that zone's key is mapped to it. The scan covers the whole location
                            // table once per zone.
                            _tzIdLowerByLocationLower.Where(kvp2 => kvp2.Value == kvp.Key).ForEach(kvp2 => infoByLocationDic[kvp2.Key] = kvp.Value);
                        }

                        // The finished map is assigned only after it is fully filled.
                        _tzInfoByLocationLower = infoByLocationDic;
                        // Recording the time here, and only on success, is what limits rebuilds to
                        // about once a day.
                        _lastTzInfoSet = HighResTimestamp.UtcNow();
                    }
                }
                catch { }
                // Empty maps guarantee that lookups after a failed first build return null instead
                // of throwing.
                if (_tzInfoByIdLower == null) _tzInfoByIdLower = new Dictionary<string, TimeZoneInfo>();
                if (_tzInfoByLocationLower == null) _tzInfoByLocationLower = new Dictionary<string, TimeZoneInfo>();
                // The indicator keys are written after every rebuild because a freshly built ID
                // map lacks them.
                _tzInfoByIdLower[ISO8601_LOCAL_INDICATOR] = TimeZoneInfo.Local;
                _tzInfoByIdLower[ISO8601_UTC_INDICATOR] = TimeZoneInfo.Utc;
                _tzInfoByIdLower[ISO8601_GMT_INDICATOR] = TimeZoneInfo.Utc;

                // GetOffsetTuple may already have started the poller; both paths set the flag
                // under the same lock.
                if (!_localTzThreadStarted)
                {
                    _localTzThreadStarted = true;
                    new Thread(UpdateLocalTz) { IsBackground = true }.Start();
                }
            }
        }
        /// <summary>
        /// Runs for the life of the process as a background thread, so it does not keep the process
        /// alive. It sleeps before each check, so the first check comes 30 seconds after start.
        /// </summary>
        private static void UpdateLocalTz()
        {
            const int updateLocalMs = 30000;

            while (true)
            {
                Thread.Sleep(updateLocalMs);

                try
                {
                    var newLocalTzInfo = TimeZoneInfo.Local;
                    // The current local zone is compared with the snapshot as an instance; unless
                    // the instance differs, nothing changes.
                    if (_localTzInfo == newLocalTzInfo) continue;
                    // Every cached offset was computed from the old zone, so both caches are
                    // emptied before the snapshot is replaced.
                    _utcOffsetByLocalKey.Clear();
                    _utcOffsetByUtcKey.Clear();

                    _localTzInfo = newLocalTzInfo;
                    // The "local" entry is kept pointing at the new zone so location lookups agree
                    // with the offset caches.
                    if (_tzInfoByIdLower != null) _tzInfoByIdLower[ISO8601_LOCAL_INDICATOR] = newLocalTzInfo;
                }
                catch { }
            }
        }

        //Item1: offsetHr, Item2: offsetMin, Item3: tzOffsetChars, Item4: timestamp the entry was cached, used to evict old entries
        private static Tuple<int, int, char[], DateTime> GetOffsetTuple(DateTime dt, 
            ConcurrentDictionary<int, Tuple<int, int, char[], DateTime>> tupleDic)
        {
            // Returns the local zone's offset hours, offset minutes and suffix chars for dt. A
            // result is cached for dt's quarter hour, so every time in that quarter hour reuses
            // the first entry cached for it.
            Tuple<int, int, char[], DateTime> utcOffsetTpl;
            int key = GetDtKey(dt);
            // A hit does not refresh Item4, so eviction goes by when an entry was added, not by
            // when it was last used.
            if (tupleDic.TryGetValue(key, out utcOffsetTpl)) return utcOffsetTpl;
            // Double-checked start of the poller. Inside the lock, _localTzInfo is also refreshed
            // so the first computed offsets use the current local zone.
            if (!_localTzThreadStarted)
            {
                lock (_lockObj)
                {
                    if (!_localTzThreadStarted)
                    {
                        _localTzThreadStarted = true;
                        new Thread(UpdateLocalTz) { IsBackground = true }.Start();
                        _localTzInfo = TimeZoneInfo.Local;
                    }
                }
            }
            // For a Utc-kind dt, GetUtcOffset treats the value as an instant. For Local or
            // Unspecified it treats the value as a local clock reading, which is why the two
            // caches use differently keyed input.
            var utcOffset = _localTzInfo.GetUtcOffset(dt);
            var tzOffsetStr = GetTzOffsetString(utcOffset);

            // TimeSpan's Hours and Minutes carry the same sign, so -03:30 is stored as (-3, -30),
            // and callers subtract or add both parts alike.
            utcOffsetTpl = Tuple.Create(utcOffset.Hours, utcOffset.Minutes,
                tzOffsetStr.ToArray(), HighResTimestamp.UtcNow());
            // If another thread cached the same key in the meantime, this equivalent tuple
            // overwrites it.
            tupleDic.AddOrUpdate(key, utcOffsetTpl, (k, v) => utcOffsetTpl);

            // Once the cache passes 250,000 entries, a single background task removes the 150,000
            // oldest by Item4. Callers that lose the increment race skip cleanup and return at
            // once.
            if (tupleDic.Count > 250000 && Interlocked.Increment(ref cleanInProgress) == 1)
            {
                Task.Run(() =>
                {
                    //Remove the 150,000 oldest cached offsets
                    tupleDic.OrderBy(kvp => kvp.Value.Item4).Take(150000).ToArray()
                    .ForEach(kvp => tupleDic.TryRemove(kvp.Key, out var _));
                    // Resetting to 0 allows the next oversize check to start another cleanup.
                    cleanInProgress = 0;
                }).ConfigureAwait(false);
            }
            // The caller gets the freshly computed tuple even while cleanup runs.
            return utcOffsetTpl;
        }

        /// <summary>
        /// Formats an offset as six chars: 05:30:00 gives "+05:30", -03:00:00 gives "-03:00", and
        /// zero gives "+00:00".
        /// </summary>
        private static string GetTzOffsetString(TimeSpan ts)
        {
            var tzOffsetStr = ts.ToString();
            int tzOffsetLen = tzOffsetStr.Length;
            if (tzOffsetLen > ISO8601_TZ_OFFSET_LEN)
            {
                // Cutting at the last ':' drops the seconds, leaving "hh:mm" or "-hh:mm".
                tzOffsetStr = tzOffsetStr.Substring(0, tzOffsetStr.LastIndexOf(ISO8601_COLON_CHAR));
                tzOffsetLen = tzOffsetStr.Length;
            }
            // Only a non-negative offset lacks a sign at this point, giving it five chars, so '+'
            // is prepended.
            if (tzOffsetLen == 5) { tzOffsetStr = $"{ISO8601_POSITIVE_TZ_FLAG}{tzOffsetStr}"; }
            return tzOffsetStr;
        }

        /// <summary>
        /// Gets the fraction of ticks to be used, based on the ISO8601 precision value and whether to drop any trailing zeros.
        /// </summary>
        private static ReadOnlySpan<char> GetPrecisionSpan(DateTime dt, int precision, bool trimPrecision)
        {
            // A default span, which ToIso8601String treats as having no fraction.
            ReadOnlySpan<char> tickSpan = null;

            // When trimming, a zero millisecond component means no fraction at all, and the
            // decimal point is left out too.
            if (trimPrecision && dt.Millisecond == 0)
            {
                return tickSpan;
            }

            // The sub-second ticks are written as text and left-padded to seven digits: 45 becomes
            // "0000045" and 1230000 stays "1230000".
            var tickBytes = (dt.Ticks % TICKS_PER_SECOND).ToString().ToCharArray();
            if (tickBytes.Length < ISO8601_MAX_PRECISION)
            {
                var newTickBytes = Enumerable.Repeat(ISO8601_ZERO_CHAR, ISO8601_MAX_PRECISION).ToArray();
                tickBytes.CopyTo(newTickBytes, ISO8601_MAX_PRECISION - tickBytes.Length);
                tickBytes = newTickBytes;
            }
            tickSpan = new ReadOnlySpan<char>(tickBytes);
            int tLen = tickSpan.Length;
            // The remainder is below 10^7, so after padding the text is exactly seven chars and
            // the offset is 0.
            var offset = tLen > ISO8601_MAX_PRECISION ? tLen - ISO8601_MAX_PRECISION : 0;
            var lastDigitIdx = tickSpan.Length - 1;
            if (trimPrecision)
            {
                // Trailing zeros are walked back over, so "1230000" gives lastDigitIdx 2 and "123"
                // is returned.
                for (int i = lastDigitIdx; i >= offset; i--)
                {
                    if (tickSpan[i] != ISO8601_ZERO_CHAR) break;
                    lastDigitIdx--;
                }
                // An all-zero fraction after trimming returns an empty span, so no decimal point
                // is written.
                return lastDigitIdx < offset ? null : tickSpan.Slice(offset, (lastDigitIdx - offset) + 1);
            }
            // Without trimming, the first 'precision' digits are kept and the rest cut off:
            // "1239999" at precision 3 gives "123", with no rounding.
            return tickSpan.Slice(offset, precision);
        }

        /// <summary>
        /// Gets the unique integer key value based on the
        /// Year, Month, Day, Hour and Quarter Hour of the supplied DateTime,
        /// ignoring the minutes within the quarter hour, seconds and milliseconds
        /// </summary>
        /// <param name="dt">The DateTime instance to compute the key from</param>
        /// <returns>Year * 1,000,000 + Month * 10,000 + Day * 100 + the quarter hour of the day
        /// (Hour * 4, plus 0 if the minute is less than 15, 1 if between 15 and 29, 2 if between
        /// 30 and 44 and 3 otherwise)</returns>
        private static int GetDtKey(DateTime dt)
        {
            // MinValue maps to key 0, a fixed cache slot.
            if (dt == DateTime.MinValue) { return 0; }
            int assignedMin = dt.Minute;
            // Hour 13, minute 40 gives 13 × 4 + 2 = 54. The largest quarter-hour value is 23 × 4 +
            // 3 = 95, which stays below the day's ×100 step, so the date fields and the quarter
            // hour never overlap.
            return (dt.Year * 1000000) + (dt.Month * 10000) + (dt.Day * 100) + (dt.Hour * 4) +
                ((assignedMin < 15) ? 0 : (assignedMin < 30) ? 1 : (assignedMin < 45) ? 2 : 3);
        }
        #endregion
    }
}
