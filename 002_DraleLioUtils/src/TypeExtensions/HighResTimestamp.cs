using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace DraleLio.Utils.TypeExtensions
{
	public static class HighResTimestamp
	{
		#region Constants and Private Properties

		/// <summary>
		/// Past 10 seconds since the anchor, the stopwatch-to-clock mapping is resampled so drift
		/// from the system clock stays bounded.
		/// </summary>
		private static readonly long MaxIdleTime = TimeSpan.FromSeconds(10).Ticks;
		private static readonly double TimeTicksPerStopwatchTick = TimeSpan.TicksPerSecond / (double)Stopwatch.Frequency;

		/// <summary>
		/// Anchors are per thread, so each thread keeps its own mapping; _maxDtUtc is shared across
		/// threads.
		/// </summary>
		private static ThreadLocal<DateTime> _startTime = new ThreadLocal<DateTime>(() => DateTime.UtcNow, false);
		private static ThreadLocal<long> _startTimestamp = new ThreadLocal<long>(() => Stopwatch.GetTimestamp(), false);
		private static DateTime _maxDtUtc = DateTime.MinValue;
		private static readonly object _maxDtLockObj = new object();
		private static readonly TimeZoneInfo _localTzInfo = TimeZoneInfo.Local;
		/// <summary>
		/// Equals 1 / 9,000,000,000, the tick count of 15 minutes, so the product counts 15-minute
		/// blocks since year 1.
		/// </summary>
		private static readonly double FifteenMinTicksFactor = 1.1111111111111111e-10;
		private static long _lastTzOffsetCheckTicksMod = 0;
		private static long _tzOffsetTicks;

		#endregion


		#region Public Methods

		/// <summary>
		/// Achieves high resolution by calculating time elapsed since instance was created using stopwatch, but continually adjusts the mapping of 
		/// time elapsed to `DateTime` to keep in sync with system clock.
		/// </summary>
		public static DateTime UtcNow()
		{
			DateTime firstSecondDt = _startTime.Value;
			long startTimestamp = _startTimestamp.Value;
			long elapsedTicks = (long)((Stopwatch.GetTimestamp() - startTimestamp) * TimeTicksPerStopwatchTick);

			if (Math.Abs(elapsedTicks) > MaxIdleTime)
			{
				firstSecondDt = _startTime.Value = DateTime.UtcNow;
				startTimestamp = _startTimestamp.Value = Stopwatch.GetTimestamp();
				elapsedTicks = 0;

				// The clock may step back by up to one second without lowering results; a larger
				// step back resets the maximum to the new clock.
				if (firstSecondDt < _maxDtUtc)
				{
					TimeSpan diff = _maxDtUtc - firstSecondDt;

					if (diff.TotalSeconds > 1)
					{
						_maxDtUtc = firstSecondDt;
					}
				}
			}

			// Keeps results from going backwards between calls, e.g. after resampling lands
			// slightly behind the last value. The lock keeps a smaller value from another thread
			// from overwriting a larger one.
			lock (_maxDtLockObj)
			{
				_maxDtUtc = DateTimeExtensions.Max(_maxDtUtc, firstSecondDt.AddTicks(elapsedTicks));

				return _maxDtUtc;
			}
		}


		/// <summary>
		/// Gets the current local time with high resolution.
		/// </summary>
		public static DateTime Now()
		{
			DateTime utcDt = HighResTimestamp.UtcNow();
			long ticksMod = (long)(utcDt.Ticks * FifteenMinTicksFactor);

			// The time zone offset is looked up again only when a new 15-minute block starts,
			// which catches daylight saving changes at low cost.
			// The offset is stored before the block marker, so a thread that sees the new marker
			// also sees its offset.
			if (ticksMod > Volatile.Read(ref _lastTzOffsetCheckTicksMod))
			{
				_tzOffsetTicks = (long)(_localTzInfo.GetUtcOffset(utcDt.ToLocalTime()).TotalMilliseconds * TimeSpan.TicksPerMillisecond);
				Volatile.Write(ref _lastTzOffsetCheckTicksMod, ticksMod);
			}

			return new DateTime(utcDt.Ticks + _tzOffsetTicks, DateTimeKind.Local);
		}


		public static DateTime ToLocalTime(DateTime utcDt)
		{
			if (utcDt.Kind == DateTimeKind.Utc)
			{
				long ticksMod = (long)(utcDt.Ticks * FifteenMinTicksFactor);

				// The cached offset is used only for a time in the same 15-minute block as the
				// last check; any other time is converted fully.
				if (ticksMod != _lastTzOffsetCheckTicksMod)
				{
					return utcDt.ToLocalTime();
				}

				return new DateTime(utcDt.Ticks + _tzOffsetTicks, DateTimeKind.Local);
			}

			if (utcDt.Kind == DateTimeKind.Local)
			{
				return utcDt;
			}

			// An unspecified kind is taken as already local and only relabelled, not shifted.
			return new DateTime(utcDt.Ticks, DateTimeKind.Local);
		}

		#endregion
	}
}
