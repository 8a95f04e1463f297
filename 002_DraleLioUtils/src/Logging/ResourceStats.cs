/*
 * Takes a snapshot of process and machine resource use, covering memory, CPU, paging, thread
 * counts and thread-pool limits, and renders it as one log line. Each metric is read in its own
 * try/catch, so a failing source leaves that value at 0 instead of failing the snapshot; the
 * constructor catches anything that still escapes. The performance counters and the process
 * instance name are created once and kept in static fields shared by all snapshots. GetChanges
 * takes a fresh snapshot and subtracts this one to report deltas and elapsed time.
 */
using System;
using System.Diagnostics;
using System.Threading;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Logging
{
  public class ResourceStats
  {
    /// <summary>
    /// Guards the one-time creation of the shared counters.
    /// </summary>
    private static readonly object _counterLock = new object();
    /// <summary>
    /// Created together on the first Capture that finds _pagingFileCtr null. If creation throws
    /// partway, the counters already built stay, and a later Capture tries again.
    /// </summary>
    private static PerformanceCounter _totalCpuPctUsageCtr;
    private static PerformanceCounter _processCpuPctUsageCtr;
    private static PerformanceCounter _availableMemoryCtr;
    private static PerformanceCounter _pagingFileCtr;
    private static PerformanceCounter _pageReadsCtr;
    /// <summary>
    /// Performance-counter instance name for this process, found by SetProcessName; process CPU is
    /// not read while it is blank.
    /// </summary>
    private static string _processName;
    /// <summary>
    /// Set once, next to the name lookup; keeps its default value if StartTime throws.
    /// </summary>
    private static System.DateTime _processStartTimeUtc;

    public ResourceStats()
    {
      try
      {
        this.Capture();
      }
      catch
      {
      }
    }

    public System.DateTime CaptureTimeUtc { get; private set; }

    public double PagedMemorySizeMBs { get; private set; }

    public double NonPagedMemorySizeMBs { get; private set; }

    public double WorkingSetMBs { get; private set; }

    public double AvailableMemoryMBs { get; private set; }

    public double PagingFilePct { get; private set; }

    public double PageReadsPerSec { get; private set; }

    public double TotalCpuPctUsage { get; private set; }

    public double ProcessCpuPctUsage { get; private set; }

    public int NumProcessors { get; private set; }

    public int NumThreads { get; private set; }

    public string LogMessage { get; private set; }

    public double ElapsedSeconds { get; private set; }

    public int MinWorkerThreads { get; private set; }

    public int MaxWorkerThreads { get; private set; }

    public int AvailableWorkerThreads { get; private set; }

    public int MinCompletionPortThreads { get; private set; }

    public int MaxCompletionPortThreads { get; private set; }

    public int AvailableCompletionPortThreads { get; private set; }

    /// <summary>
    /// Returns a new snapshot whose numbers are now minus this one. For example, a working set of
    /// 120.5 MB followed by 130 MB gives 9.5.
    /// </summary>
    public ResourceStats GetChanges()
    {
      ResourceStats resourceStats = new ResourceStats();
      resourceStats.PagedMemorySizeMBs -= this.PagedMemorySizeMBs;
      resourceStats.NonPagedMemorySizeMBs -= this.NonPagedMemorySizeMBs;
      resourceStats.WorkingSetMBs -= this.WorkingSetMBs;
      resourceStats.AvailableMemoryMBs -= this.AvailableMemoryMBs;
      resourceStats.PagingFilePct -= this.PagingFilePct;
      resourceStats.PageReadsPerSec -= this.PageReadsPerSec;
      resourceStats.TotalCpuPctUsage -= this.TotalCpuPctUsage;
      resourceStats.ProcessCpuPctUsage -= this.ProcessCpuPctUsage;
      resourceStats.NumProcessors -= this.NumProcessors;
      resourceStats.NumThreads -= this.NumThreads;
      // Only the delta object gets ElapsedSeconds, and ToLogMessage appends it only when it is
      // nonzero.
      resourceStats.ElapsedSeconds = (resourceStats.CaptureTimeUtc - this.CaptureTimeUtc).TotalSeconds;
      resourceStats.MinWorkerThreads -= this.MinWorkerThreads;
      resourceStats.MaxWorkerThreads -= this.MaxWorkerThreads;
      resourceStats.AvailableWorkerThreads -= this.AvailableWorkerThreads;
      resourceStats.MinCompletionPortThreads -= this.MinCompletionPortThreads;
      resourceStats.MaxCompletionPortThreads -= this.MaxCompletionPortThreads;
      resourceStats.AvailableCompletionPortThreads -= this.AvailableCompletionPortThreads;
      // The fresh Capture wrote absolute values into LogMessage, so it is rebuilt here to show the
      // deltas.
      resourceStats.LogMessage = resourceStats.ToLogMessage();
      return resourceStats;
    }

    /// <summary>
    /// NumProcessors must be set before process CPU is divided by it, and _processName must be set
    /// before the process CPU counter is built on it.
    /// </summary>
    private void Capture()
    {
      this.CaptureTimeUtc = HighResTimestamp.UtcNow();
      try
      {
        this.NumProcessors = Environment.ProcessorCount;
      }
      catch
      {
      }
      // Keeps the later division by NumProcessors from dividing by 0.
      if (this.NumProcessors <= 0)
        this.NumProcessors = 1;
      try
      {
        using (Process currentProcess = Process.GetCurrentProcess())
        {
          try
          {
            currentProcess.Refresh();
          }
          catch
          {
          }
          try
          {
            // Converts bytes to MB by dividing by 1048576 (1024 × 1024) and rounding to 3
            // decimals: 52428800 bytes gives 50.0.
            this.PagedMemorySizeMBs = Math.Round(currentProcess.PagedMemorySize64 / 1048576.0, 3, MidpointRounding.AwayFromZero);
            this.NonPagedMemorySizeMBs = Math.Round(currentProcess.NonpagedSystemMemorySize64 / 1048576.0, 3, MidpointRounding.AwayFromZero);
            this.WorkingSetMBs = Math.Round(currentProcess.WorkingSet64 / 1048576.0, 3, MidpointRounding.AwayFromZero);
            this.NumThreads = currentProcess.Threads.Count;
          }
          catch
          {
          }
          // The lookup runs on each Capture while the name is blank, so a failed search is tried
          // again next time.
          if (StringExtensions.IsNullOrWhitespace(ResourceStats._processName))
          {
            try
            {
              ResourceStats._processStartTimeUtc = currentProcess.StartTime.ToUniversalTime();
            }
            catch
            {
            }
            ResourceStats.SetProcessName(currentProcess.ProcessName);
            if (StringExtensions.IsNullOrWhitespace(ResourceStats._processName))
              ResourceStats.SetProcessName("EXCEL");
          }
        }
      }
      catch
      {
      }
      if (ResourceStats._pagingFileCtr == null)
      {
        lock (ResourceStats._counterLock)
        {
          if (ResourceStats._pagingFileCtr == null)
          {
            try
            {
              // The trailing true opens these counters read-only; the paging counter uses the
              // constructor that names the machine instead.
              ResourceStats._totalCpuPctUsageCtr = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
              // Bound to the instance name found above; the counter is not rebuilt if that name is
              // set later.
              ResourceStats._processCpuPctUsageCtr = ResourceStats._processCpuPctUsageCtr ?? new PerformanceCounter("Process", "% Processor Time", ResourceStats._processName, true);
              ResourceStats._availableMemoryCtr = ResourceStats._availableMemoryCtr ?? new PerformanceCounter("Memory", "Available MBytes", true);
              ResourceStats._pagingFileCtr = ResourceStats._pagingFileCtr ?? new PerformanceCounter("Paging File", "% Usage", "_Total", Environment.MachineName);
              ResourceStats._pageReadsCtr = ResourceStats._pageReadsCtr ?? new PerformanceCounter("Memory", "Page Reads/sec", true);
            }
            catch
            {
            }
          }
        }
      }
      try
      {
        // A rate counter returns 0 on its first NextValue because it needs two samples. So a zero
        // reading is sampled once more. The _Total instance is already averaged over all
        // processors, 0..100.
        this.TotalCpuPctUsage = Math.Round(ResourceStats._totalCpuPctUsageCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
        if (DoubleExtensions.AlmostEquals(this.TotalCpuPctUsage, 0.0, DoubleExtensions.Epsilon))
          this.TotalCpuPctUsage = Math.Round(ResourceStats._totalCpuPctUsageCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
      }
      catch
      {
      }
      if (StringExtensions.IsNotWhite(ResourceStats._processName))
      {
        try
        {
          // The Process counter can go above 100 on several processors, so it is divided by
          // NumProcessors to match the 0..100 total scale: 200 on 4 processors gives 50.
          this.ProcessCpuPctUsage = Math.Round((double) ((float) ResourceStats._processCpuPctUsageCtr.NextValue() / (float) this.NumProcessors), 3, MidpointRounding.AwayFromZero);
          if (DoubleExtensions.AlmostEquals(this.ProcessCpuPctUsage, 0.0, DoubleExtensions.Epsilon))
            this.ProcessCpuPctUsage = Math.Round((double) ((float) ResourceStats._processCpuPctUsageCtr.NextValue() / (float) this.NumProcessors), 3, MidpointRounding.AwayFromZero);
        }
        catch
        {
        }
      }
      try
      {
        // A zero here is read a second time, in the same way as the CPU rates.
        this.AvailableMemoryMBs = Math.Round(ResourceStats._availableMemoryCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
        if (DoubleExtensions.AlmostEquals(this.AvailableMemoryMBs, 0.0, DoubleExtensions.Epsilon))
          this.AvailableMemoryMBs = Math.Round(ResourceStats._availableMemoryCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
      }
      catch
      {
      }
      try
      {
        this.PagingFilePct = Math.Round(ResourceStats._pagingFileCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
        if (DoubleExtensions.AlmostEquals(this.PagingFilePct, 0.0, DoubleExtensions.Epsilon))
          this.PagingFilePct = Math.Round(ResourceStats._pagingFileCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
      }
      catch
      {
      }
      try
      {
        this.PageReadsPerSec = Math.Round(ResourceStats._pageReadsCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
        if (DoubleExtensions.AlmostEquals(this.PageReadsPerSec, 0.0, DoubleExtensions.Epsilon))
          this.PageReadsPerSec = Math.Round(ResourceStats._pageReadsCtr.NextValue(), 3, MidpointRounding.AwayFromZero);
      }
      catch
      {
      }
      try
      {
        int minWorkerThreads;
        int minCompletionPortThreads;
        // Thread-pool limits and free slots for worker and I/O completion threads; GetChanges
        // reports their differences.
        ThreadPool.GetMinThreads(out minWorkerThreads, out minCompletionPortThreads);
        this.MinWorkerThreads = minWorkerThreads;
        this.MinCompletionPortThreads = minCompletionPortThreads;
      }
      catch
      {
      }
      try
      {
        int maxWorkerThreads;
        int maxCompletionPortThreads;
        ThreadPool.GetMaxThreads(out maxWorkerThreads, out maxCompletionPortThreads);
        this.MaxWorkerThreads = maxWorkerThreads;
        this.MaxCompletionPortThreads = maxCompletionPortThreads;
      }
      catch
      {
      }
      try
      {
        int availableWorkerThreads;
        int availableCompletionPortThreads;
        ThreadPool.GetAvailableThreads(out availableWorkerThreads, out availableCompletionPortThreads);
        this.AvailableWorkerThreads = availableWorkerThreads;
        this.AvailableCompletionPortThreads = availableCompletionPortThreads;
      }
      catch
      {
      }
      try
      {
        this.LogMessage = this.ToLogMessage();
      }
      catch
      {
      }
    }

    /// <summary>
    /// Counter instances that share a base name get "#1", "#2" and so on as suffixes. So the search
    /// tries baseName, then baseName#1 up to #249, and keeps the first instance whose "ID Process"
    /// value equals this process's ID. The first exception, such as a missing instance, ends the
    /// search and leaves the name blank.
    /// </summary>
    private static void SetProcessName(string baseName)
    {
      if (StringExtensions.IsNotWhite(ResourceStats._processName))
        return;
      string instanceName = baseName;
      int id = 0;
      using (Process currentProcess = Process.GetCurrentProcess())
        id = currentProcess.Id;
      // Without a positive ID no instance can match.
      if (id <= 0)
        return;
      for (int num = 0; num < 250; ++num)
      {
        try
        {
          if (num > 0)
            instanceName = StringExtensions.Fmt("{0}#{1}", baseName, num);
          // Rounds the float counter value so it can be compared with the integer ID.
          if ((int) System.Math.Round(new PerformanceCounter("Process", "ID Process", instanceName, true).NextValue(), 0) == id)
          {
            ResourceStats._processName = instanceName;
            break;
          }
        }
        catch
        {
          break;
        }
      }
    }

    /// <summary>
    /// Builds one semicolon-separated line; "; ElapsedSeconds" is appended only when that value is
    /// nonzero, and only GetChanges sets it.
    /// </summary>
    private string ToLogMessage()
    {
      // Values are rounded again because the subtraction in GetChanges can leave binary noise, for
      // example 130.1 - 120.2 = 9.89999….
      double workingSetMBs = Math.Round(this.WorkingSetMBs, 3, MidpointRounding.AwayFromZero);
      double pagedMBs = Math.Round(this.PagedMemorySizeMBs, 3, MidpointRounding.AwayFromZero);
      double nonPagedMBs = Math.Round(this.NonPagedMemorySizeMBs, 3, MidpointRounding.AwayFromZero);
      double availableMBs = Math.Round(this.AvailableMemoryMBs, 3, MidpointRounding.AwayFromZero);
      double pagingFilePct = Math.Round(this.PagingFilePct, 3, MidpointRounding.AwayFromZero);
      double processCpuPct = Math.Round(this.ProcessCpuPctUsage, 3, MidpointRounding.AwayFromZero);
      double totalCpuPct = Math.Round(this.TotalCpuPctUsage, 3, MidpointRounding.AwayFromZero);
      double pageReadsPerSec = Math.Round(this.PageReadsPerSec, 3, MidpointRounding.AwayFromZero);
      return StringExtensions.Fmt("WorkingSet = {0} MB; Paged = {1} MB; NonPaged = {2} MB; Available = {3} MB; PagingFileUse = {4}%; PageReads/sec = {5}; ProcessCPU = {6}%; TotalCPU = {7}%; NumProcessors = {8}; NumThreads = {9}; MinPoolWorkers = {10}; MaxPoolWorkers = {11}; AvailablePoolWorkers = {12}; MinPoolCompletion = {13}; MaxPoolCompletion = {14}; AvailablePoolCompletion = {15}; ProcessName = {16}; StartTimeUtc = {17}{18}", workingSetMBs, pagedMBs, nonPagedMBs, availableMBs, pagingFilePct, pageReadsPerSec, processCpuPct, totalCpuPct, this.NumProcessors, this.NumThreads, this.MinWorkerThreads, this.MaxWorkerThreads, this.AvailableWorkerThreads, this.MinCompletionPortThreads, this.MaxCompletionPortThreads, this.AvailableCompletionPortThreads, ResourceStats._processName, ResourceStats._processStartTimeUtc.ToUtcIso8601String(3), DoubleExtensions.AlmostEquals(this.ElapsedSeconds, 0.0, DoubleExtensions.Epsilon) ? "" : StringExtensions.Fmt("; ElapsedSeconds = {0}", Math.Round(this.ElapsedSeconds, 3, MidpointRounding.AwayFromZero)));
    }
  }
}
