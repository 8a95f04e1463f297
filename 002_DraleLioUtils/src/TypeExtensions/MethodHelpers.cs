/*
 * Runs a function on a background thread or a pool task and blocks the caller, polling with
 * Thread.Sleep until the function finishes, fails or the wait runs out. The worker and the polling
 * loop share captured locals: done, err and result, and in CallWithTimeout also inThread. A
 * failure is rethrown to the caller. A timeout cancels the token source or aborts the thread
 * inside try blocks that swallow errors, then throws TimeoutException. The token source, when one
 * was created, is disposed on every exit. The Action and Func<Task> forms wrap their delegate to
 * return null and reuse the generic paths.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace DraleLio.Utils.TypeExtensions;

public static class MethodHelpers
{
	public static T AsyncFuncAsSync<T>(Func<Task<T>> function, int maxWaitMillis = 60000, int intervalMillis = 20, bool newThread = false)
	{
		T result;
		bool done = false;
		Exception err = null;
		result = default;
		Thread thread = null;
		CancellationTokenSource cancellationTokenSrc = null;
		if (newThread)
		{
			thread = new Thread(async () =>
			{
				try
				{
					result = await function().ConfigureAwait(false);
					done = true;
				}
				catch (Exception e)
				{
					err = e;
					done = true;
				}
			})
			{ IsBackground = true };
			thread.Start();
		}
		else
		{
			cancellationTokenSrc = new CancellationTokenSource();
			Task.Run(async () =>
			{
				try
				{
					result = await function().ConfigureAwait(false);
					done = true;
				}
				catch (Exception e)
				{
					err = e;
					done = true;
				}
			}, cancellationTokenSrc.Token).ConfigureAwait(false);
		}

		// Intervals below 1 ms become 1. A negative maxWaitMillis means a wait of int.MaxValue,
		// and 0 becomes 1.
		intervalMillis = Math.Max(1, intervalMillis);
		maxWaitMillis = maxWaitMillis < 0 ? int.MaxValue : Math.Max(1, maxWaitMillis);
		// The start is an Environment.TickCount value, so elapsed time is measured in TickCount
		// units through the TickCount-based helper.
		int startTickCount = Environment.TickCount;
		while (true)
		{
			if (startTickCount.GetElapsedMillis() >= maxWaitMillis || done || err != null)
				break;
			Thread.Sleep(intervalMillis);
		}

		// A captured exception is checked before the timeout, so a failing function surfaces its
		// own exception rather than a TimeoutException.
		if (err != null)
		{
			if (!newThread)
			{
				try
				{
					cancellationTokenSrc.Dispose();
				}
				catch { }
			}
			throw err;
		}

		// Reaching here with done still false means the wait ran out. After Cancel or Abort the
		// worker is not waited for, and the token given to Task.Run only stops a task that has not
		// yet started.
		if (!done)
		{
			if (newThread)
			{
				try
				{
					thread.Abort();
				}
				catch { }
			}
			else
			{
				try
				{
					cancellationTokenSrc.Cancel();
				}
				catch { }
				try
				{
					cancellationTokenSrc.Dispose();
				}
				catch { }
			}
			throw new TimeoutException();
		}

		if (!newThread)
		{
			try
			{
				cancellationTokenSrc.Dispose();
			}
			catch { }
		}
		return result;
	}

	/// <summary>
	/// The action is wrapped into a Func&lt;Task&lt;object&gt;&gt; that returns null, so timeout,
	/// error and cancel handling all come from AsyncFuncAsSync.
	/// </summary>
	public static void AsyncActionAsSync(Func<Task> action, int maxWaitMillis = 60000, int intervalMillis = 20, bool newThread = false)
	{
		AsyncFuncAsSync(async () =>
		{
			await action().ConfigureAwait(false);
			return (object)null;
		}, maxWaitMillis, intervalMillis, newThread);
	}

	public static T CallWithTimeout<T>(Func<T> function, int maxWaitMillis = 60000, int checkIntervalMillis = 20, bool newThread = false, Func<bool, bool> earlySuccessCheck = null)
	{
		T result;
		bool done = false;
		Exception err = null;
		result = default;
		Thread thread = null;
		CancellationTokenSource cancellationTokenSrc = null;
		bool inThread = false;
		if (newThread)
		{
			thread = new Thread(() =>
			{
				inThread = true;
				try
				{
					result = function();
					done = true;
				}
				catch (Exception e)
				{
					err = e;
					done = true;
				}
			})
			{ IsBackground = true };
			thread.Start();
		}
		else
		{
			cancellationTokenSrc = new CancellationTokenSource();
			Task.Run(() =>
			{
				inThread = true;
				try
				{
					result = function();
					done = true;
				}
				catch (Exception e)
				{
					err = e;
					done = true;
				}
			}, cancellationTokenSrc.Token).ConfigureAwait(false);
		}

		checkIntervalMillis = Math.Max(1, checkIntervalMillis);
		maxWaitMillis = maxWaitMillis < 0 ? int.MaxValue : Math.Max(1, maxWaitMillis);
		int startTickCount = Environment.TickCount;
		int elapsed = 0;
		bool success = false;
		while (true)
		{
			if (startTickCount.GetElapsedMillis() >= maxWaitMillis || done || err != null)
				break;
			// The early check is skipped on the first pass and then called once per interval with
			// inThread, which turns true once the worker has begun; an exception from the check
			// counts as no success.
			if (earlySuccessCheck != null && elapsed > 0)
			{
				try { success = earlySuccessCheck(inThread); }
				catch { }
				if (success) break;
			}
			Thread.Sleep(checkIntervalMillis);
			elapsed += checkIntervalMillis;
		}

		if (err != null)
		{
			if (!newThread)
			{
				try
				{
					cancellationTokenSrc.Dispose();
				}
				catch { }
			}
			throw err;
		}

		if (!done)
		{
			if (newThread)
			{
				try
				{
					thread.Abort();
				}
				catch { }
			}
			else
			{
				try
				{
					cancellationTokenSrc.Cancel();
				}
				catch { }
				try
				{
					cancellationTokenSrc.Dispose();
				}
				catch { }
			}
			// After an early success with the worker unfinished, no exception is thrown and result
			// is returned as it stands, which is default(T) unless the worker has already written
			// it.
			if (!success)
				throw new TimeoutException();
		}
		else if (!newThread)
		{
			try
			{
				cancellationTokenSrc.Dispose();
			}
			catch { }
		}
		return result;
	}

	public static void CallWithTimeout(Action action, int maxWaitMillis = 60000, int checkIntervalMillis = 20, bool newThread = false, Func<bool, bool> earlySuccessCheck = null)
	{
		CallWithTimeout(() =>
		{
			action();
			return (object)null;
		}, maxWaitMillis, checkIntervalMillis, newThread, earlySuccessCheck);
	}
}
