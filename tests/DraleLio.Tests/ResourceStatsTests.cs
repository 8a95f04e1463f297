/*
 * Checks that a ResourceStats snapshot reads process, processor and thread pool figures, and that
 * its log text has the expected parts. GetChanges must turn it into a delta in which fixed figures
 * are zero and the elapsed time is set. A separate test keeps every core busy and checks the total
 * CPU percentage.
 */
using System;
using System.Threading;
using DraleLio.Utils.Logging;
using Xunit;

namespace DraleLio.Tests
{
    public class ResourceStatsTests
    {
        [Fact]
        public void Snapshot_ReadsProcessAndPoolFigures_GetChangesGivesTheDelta()
        {
            var before = new ResourceStats();

            Assert.True(before.WorkingSetMBs > 0);
            Assert.True(before.NumThreads > 0);
            Assert.Equal(Environment.ProcessorCount, before.NumProcessors);
            ThreadPool.GetMaxThreads(out var maxWorkers, out _);
            Assert.Equal(maxWorkers, before.MaxWorkerThreads);
            Assert.Contains("NumProcessors = " + Environment.ProcessorCount + ";", before.LogMessage);
            // A plain snapshot carries no elapsed time; only the delta does.
            Assert.DoesNotContain("ElapsedSeconds", before.LogMessage);

            Thread.Sleep(50);
            // Fixed figures such as processor count and pool maximum are the same in both
            // snapshots, so their differences are 0. The 50 ms sleep puts ElapsedSeconds at 0.04
            // or more.
            var delta = before.GetChanges();
            Assert.Equal(0, delta.NumProcessors);
            Assert.Equal(0, delta.MaxWorkerThreads);
            Assert.InRange(delta.ElapsedSeconds, 0.04, 30);
            Assert.Contains("; ElapsedSeconds = ", delta.LogMessage);
        }

        [Fact]
        public void TotalCpu_WithEveryCoreBusy_IsAboveOneCoresShare()
        {
            var stop = false;
            // Starts one spinning background thread per processor; they run until stop is set.
            for (var i = 0; i < Environment.ProcessorCount; i++)
                new Thread(() => { while (!Volatile.Read(ref stop)) { } }) { IsBackground = true }.Start();
            try
            {
                // The first snapshot is created and dropped before a second one taken a second
                // later.
                new ResourceStats();
                Thread.Sleep(1000);
                var busy = new ResourceStats();

                // With 8 processors the lower bound is 100 / 8 + 1 = 13.5 %, more than one fully
                // busy core could account for.
                Assert.InRange(busy.TotalCpuPctUsage, 100.0 / busy.NumProcessors + 1, 100);
            }
            finally
            {
                // Stops the spinning threads even when the assertion fails.
                Volatile.Write(ref stop, true);
            }
        }
    }
}
