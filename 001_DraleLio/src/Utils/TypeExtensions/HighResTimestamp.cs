using System;
using System.Diagnostics;
using System.Threading;


namespace DraleLio.Utils.TypeExtensions
{
	/// <summary>Class for getting a quick, high-resolution DateTime.</summary>
	public static class HighResTimestamp
	{
		// Don't allow stacked / overflow time storage to exceed 10 secs or so
		private static readonly long MaxIdleTime = TimeSpan.FromSeconds(10).Ticks;
		private static readonly double TimeTicksPerStopwatchTick = 10000000.0 / Stopwatch.Frequency;

		// Quick thread-specific reference time (which does not require repeated locks)
		private static ThreadLocal<DateTime> _startTime = new ThreadLocal<DateTime>(() => DateTime.UtcNow, false);
		private static ThreadLocal<long> _startTimestamp = new ThreadLocal<long>(() => Stopwatch.GetTimestamp(), false);

		// Global reference time to make sure time doesn't go backward
		private static DateTime _maxDtUtc = DateTime.MinValue;

		/// <summary>
		/// Returns a UTC time that never goes backwards except when the clock has fallen behind by
		/// over a second. Each thread extrapolates from its own stopwatch reference to avoid
		/// calling DateTime.UtcNow each time.
		/// </summary>
		public static DateTime UtcNow()
		{
			var startTime = _startTime.Value;
			var startTimestamp = _startTimestamp.Value;
			var now = startTime.AddTicks((long)((Stopwatch.GetTimestamp() - startTimestamp) * TimeTicksPerStopwatchTick));
			// The reference is refreshed after 10 seconds of drift, so the stopwatch error never
			// builds up past that.
			if (Math.Abs(now.Ticks - startTime.Ticks) > MaxIdleTime)
			{
				startTime = _startTime.Value = DateTime.UtcNow;
				_startTimestamp.Value = Stopwatch.GetTimestamp();
				now = startTime;
				if (startTime < _maxDtUtc)
				{
					// A small backwards step is absorbed by holding the maximum; a step over one
					// second (such as a clock change) is accepted as the new maximum.
					if ((_maxDtUtc - startTime).TotalSeconds > (1))
					{
						_maxDtUtc = startTime;
					}
				}
			}
			_maxDtUtc = _maxDtUtc.Max(now);

			return _maxDtUtc;
		}


		private static readonly TimeZoneInfo _localTzInfo = TimeZoneInfo.Local;
		/// <summary>Under heavy load, TimeZoneInfo.Now/Today/ConvertTimeFromUtc is quite slow; calculate fastest way possible when
		/// local time zone with no pending (live) DST changes</summary>
		public static DateTime Now()
		{
			var utcNow = UtcNow();

			// Buckets time into 15-minute slots; the offset is recomputed only when a newer slot
			// starts, so a DST change shows up within 15 minutes.
			long currMinTicks = (long)((utcNow.Ticks * FifteenMinTicksFactor));
            if (currMinTicks > _lastTzOffsetCheckTicksMod)
            {
                _lastTzOffsetCheckTicksMod = currMinTicks;
                _tzOffsetTicks = (long)(_localTzInfo.GetUtcOffset(utcNow.ToLocalTime()).TotalMilliseconds * TimeSpan.TicksPerMillisecond);
            }

            return new DateTime(utcNow.Ticks + _tzOffsetTicks, DateTimeKind.Local);
		}


		private static readonly double FifteenMinTicksFactor = (1.0 / (((double)TimeSpan.TicksPerMinute) * 15));
		private static long _lastTzOffsetCheckTicksMod = 0;
		private static long _tzOffsetTicks = 0;


		/// <summary>Under heavy load, need to access UtcNow() and TimeZoneInfo.ConvertTimeFromUtc(), but
		/// TimeZoneInfo.ConvertTimeFromUtc() is quite slow; calculate fastest way possible when
		/// local time zone with no pending (live) DST changes</summary>
		public static DateTime ToLocalTime(DateTime utcDt)
		{
			if (utcDt.Kind == DateTimeKind.Utc)
			{
				long newTicks = (long)utcDt.Ticks;
				long currMinTicks = (long)((utcDt.Ticks * FifteenMinTicksFactor));
                // Outside the cached slot the offset may differ, so the slower framework
                // conversion is used.
                if (currMinTicks != _lastTzOffsetCheckTicksMod)
                {
                    return utcDt.ToLocalTime();
                }
                return new DateTime(newTicks + _tzOffsetTicks, DateTimeKind.Local);
			}
			else if (utcDt.Kind == DateTimeKind.Local)
			{
				return utcDt;
			}
			// Unspecified kind is relabelled Local with the same ticks, not converted.
			return new DateTime(utcDt.Ticks, DateTimeKind.Local);
		}
	}

}
