using System;


namespace DraleLio.Utils.TypeExtensions
{
	/// <summary>Float Reflection Helpers</summary>
	public static class FloatExtensions
	{
		/// <summary>Compares two single-precision floating point numbers and returns true if they are either
		/// equal, or their difference is less than a certain significance (1E-15)</summary>
		public static bool AlmostEquals(this float flt1, float flt2, double maxAbsDiffToIgnore = 1E-15)
		{
			// Zero or negative tolerances fall back to the default of 1E-15.
			if (maxAbsDiffToIgnore < Double.Epsilon) maxAbsDiffToIgnore = 1E-15;

			if (maxAbsDiffToIgnore == Double.MaxValue) return (flt1 == flt2);

			return Math.Abs(flt1 - flt2) <= maxAbsDiffToIgnore;
		}

		/// <summary>Returns a floating point number rounded to a max of 7 significant digits</summary>
		public static float RoundPrecision(this float flt)
		{
			float absVal = Math.Abs(flt);
			if (absVal > 10000) return flt;
			int decimalExtentRemaining = 7;

			if (absVal >= 2.0f)
			{
				// One fewer decimal per power of ten keeps about 7 significant digits, e.g.
				// 123.456789f gives 7 - 2 = 5 decimals. Magnitudes above 10000 are returned
				// unchanged.
				decimalExtentRemaining -= (int)Math.Log10(absVal);
			}

			return (float)Math.Round(flt, decimalExtentRemaining);
		}
	}
}
