using System;


namespace DraleLio.Utils.TypeExtensions
{
	/// <summary>Exception Reflection Helpers</summary>
	public static class ExceptionExtensions
	{
		/// <summary>Given an exception, return the deepest inner exception</summary>
		public static Exception GetInnermostException(this Exception e, out bool maxExceeded)
		{
			maxExceeded = false;
			// A self-referencing inner exception is treated as the end of the chain.
			if (e?.InnerException == null || e?.InnerException == e) return e;

			int ii = 0;
			for (; ii < 1000; ii++, e = e.InnerException)
			{
				if (e?.InnerException == null) return e;
				if (e?.InnerException == e) return e;
			}

			// The walk is capped at 1000 levels to stop on cyclic chains; maxExceeded marks that
			// the cap was hit.
			if (ii > 999) maxExceeded = true;
			return e;
		}
	}
}
