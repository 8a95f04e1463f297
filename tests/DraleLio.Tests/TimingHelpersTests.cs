/*
 * Checks two timing helpers against wall-clock time taken from a Stopwatch. PauseProcessor must
 * fold a burst of events into a single run that comes only after the events stop. MethodHelpers
 * must hand back the result, raise TimeoutException, or pass on the callee's own exception, both
 * on the caller's thread and on a new thread.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>PauseProcessor (debounce) and MethodHelpers (calls with a timeout).</summary>
    public class TimingHelpersTests
    {
        [Fact]
        public void PauseProcessor_RunsOnceAfterQuietPeriods()
        {
            int runs = 0;
            long lastEvent = 0, ranAt = 0;
            var sw = Stopwatch.StartNew();
            using (var pp = new PauseProcessor(() => { ranAt = sw.ElapsedMilliseconds; Interlocked.Increment(ref runs); }, 50, 3, false))
            {
                pp.Start();
                for (int i = 0; i < 5; i++)
                {
                    pp.RegisterEvent();
                    lastEvent = sw.ElapsedMilliseconds;
                    Thread.Sleep(10);
                }
                // Five events 10 ms apart end about 50 ms after the first. This waits up to 5 s
                // for the first run, then 200 ms more so that a second run would be counted.
                while (runs == 0 && sw.ElapsedMilliseconds < 5000)
                    Thread.Sleep(10);
                Thread.Sleep(200);
                Assert.Equal(1, runs);
                Assert.True(ranAt - lastEvent >= 100, $"ran {ranAt - lastEvent} ms after the last event");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void CallWithTimeout_ResultTimeoutOrError(bool newThread)
        {
            Assert.Equal(42, MethodHelpers.CallWithTimeout(() => 42, 5000, 20, newThread));
            Assert.Throws<TimeoutException>(() => MethodHelpers.CallWithTimeout(() => { Thread.Sleep(1000); return 1; }, 100, 20, newThread));
            // The asserted type is the callee's own exception, so the helper rethrows it as it is
            // rather than wrapping it.
            Assert.Throws<InvalidOperationException>(() => MethodHelpers.CallWithTimeout<int>(() => throw new InvalidOperationException(), 5000, 20, newThread));
            // An early success ends the wait with the default result
            Assert.Equal(0, MethodHelpers.CallWithTimeout(() => { Thread.Sleep(1000); return 5; }, 5000, 20, newThread, started => true));
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AsyncFuncAsSync_ResultTimeoutOrError(bool newThread)
        {
            Assert.Equal("ok", MethodHelpers.AsyncFuncAsSync(async () => { await Task.Delay(20); return "ok"; }, 5000, 20, newThread));
            Assert.Throws<TimeoutException>(() => MethodHelpers.AsyncFuncAsSync(async () => { await Task.Delay(1000); return 1; }, 100, 20, newThread));
            // The throw comes after an await, yet ArgumentException itself is expected, not an
            // AggregateException.
            Assert.Throws<ArgumentException>(() => MethodHelpers.AsyncFuncAsSync<int>(async () => { await Task.Delay(10); throw new ArgumentException(); }, 5000, 20, newThread));
        }
    }
}
