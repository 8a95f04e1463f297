using System;
using System.Linq;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;

namespace DraleLio.Utils.TypeExtensions
{
	public static class FloatExtensions
	{
		/// <summary>
		/// Test whether a float is within (less than or equal to) a specified precision.
		/// </summary>
		/// <param name="flt1"></param>
		/// <param name="flt2"></param>
		/// <param name="maxAbsDiffToIgnore">The maximum difference allowed between floats to still be considered equal. Pass double.MaxValue to 
		/// require an exact match.</param>
		/// <returns></returns>
		public static bool AlmostEquals(this float flt1, float flt2, double maxAbsDiffToIgnore = DoubleExtensions.Epsilon)
		{
			// Zero or negative tolerances fall back to the default.
			if (maxAbsDiffToIgnore < Double.Epsilon)
			{
				maxAbsDiffToIgnore = DoubleExtensions.Epsilon;
			}

			if (maxAbsDiffToIgnore == Double.MaxValue)
			{
				return (flt1 == flt2);
			}

			return (Math.Abs(flt1 - flt2) <= maxAbsDiffToIgnore);
		}


		/// <summary>
		/// Dynamically rounds to a fixed precision corresponding to about 7 significant figures if the absolute value is at most 10,000. Above 
		/// this, returns the original unrounded float value.
		/// </summary>
		/// <param name="flt"></param>
		/// <returns></returns>
		public static float RoundPrecision(this float flt)
		{
			float absFlt = Math.Abs(flt);

			if (absFlt > 10000)
			{
				// preserve as is (original float value) if outside of round-to-7-sigfigs range
				return flt;
			}

			int sigFig = 7;

			// Drops one decimal place per digit before the point, e.g. 123.456789 keeps 7 - 2 = 5
			// places; values under 2 keep 7.
			if (absFlt >= 2)  // subtract sigfigs in front of decimal from sigfig count
			{
				sigFig -= (int)Math.Log10(absFlt);
			}

			return (float)Math.Round(flt, sigFig);
		}
	}
}
