/*
 * Follows an exception's InnerException chain to its deepest link and stops at null or a
 * self-reference. After 1000 steps it returns the current exception and sets maxExceeded.
 */
using System;
using System.Windows.Forms;

namespace DraleLio.Utils.TypeExtensions
{
	public static class ExceptionExtensions
	{
		public static Exception GetInnermostException(this Exception e, out bool maxExceeded)
		{
			maxExceeded = false;

			if ((e?.InnerException == null) || (e?.InnerException == e))
			{
				return e;
			}

			for (int i = 0; i < 1000; i++)
			{
				if ((e?.InnerException == null) || (e?.InnerException == e))
				{
					return e;
				}

				e = e.InnerException;
			}

			maxExceeded = true;

			return e;
		}
	}
}
