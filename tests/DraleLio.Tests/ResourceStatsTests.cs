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
            Assert.DoesNotContain("ElapsedSeconds", before.LogMessage);

            Thread.Sleep(50);
            var delta = before.GetChanges();
            Assert.Equal(0, delta.NumProcessors);
            Assert.Equal(0, delta.MaxWorkerThreads);
            Assert.InRange(delta.ElapsedSeconds, 0.04, 30);
            Assert.Contains("; ElapsedSeconds = ", delta.LogMessage);
        }
    }
}
