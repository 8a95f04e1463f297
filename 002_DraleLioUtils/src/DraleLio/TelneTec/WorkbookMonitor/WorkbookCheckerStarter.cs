/*
 * Starts Excel for scheduled workbooks. It only uses an Excel executable whose HKCU Office Excel
 * Options "OPEN" values mention the add-in name, and it searches Program Files for another such
 * executable at most every 30 minutes. CheckWorkbooks walks the schedules and skips any workbook
 * launched or confirmed open too recently. Launch times come from _lastLaunchTime; open
 * confirmations come from _lastOpenConfirmTime, which a watcher on the ExcelControl folder keeps
 * current. LaunchNewExcel starts the process while holding an exclusive lock file, then writes a
 * per-process info CSV next to that lock file. A background thread polls the schedule list that
 * CheckWorkbooks last stored and switches the system keep-awake state on or off.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.TelneTec.WorkbookMonitor
{
    /// <summary>
    /// The timing dictionaries, the lock file path, the launch folder and the keep-awake flag and
    /// lock are static, so every instance in the process shares them.
    /// </summary>
    internal class WorkbookCheckerStarter
    {
        /// <summary>
        /// Called after a launch that should come to the front, with the main window handle of the
        /// started Excel process.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        private readonly string _addinAppName;
        private readonly ILogger _logger;
        /// <summary>
        /// Set in SetDirInfo to the LaunchExcel folder under LocalApplicationData for the add-in
        /// name.
        /// </summary>
        private static string _launchFileDir;
        /// <summary>
        /// Static and set once: SetDirInfo keeps an earlier value as long as that file still
        /// exists. LaunchNewExcel also writes its info files into this file's directory.
        /// </summary>
        private static string _lockFile;
        /// <summary>
        /// The same ExcelControl folder that SetLocalOpenChecks watches; bring-to-front marker
        /// files are written here.
        /// </summary>
        private string _settingsDir;

        /// <summary>
        /// Keyed by the lowercased workbook file name without its folder. It is seeded from
        /// existing marker files' write times and refreshed by OnFileChange.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _lastOpenConfirmTime = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Same keys as _lastOpenConfirmTime; CheckWorkbooks records the time after each launch
        /// attempt.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> _lastLaunchTime = new ConcurrentDictionary<string, DateTime>();
        /// <summary>
        /// Appended to "dralelio_" plus the workbook key to name the bring-to-front marker file.
        /// </summary>
        private const string BringToFrontFileSuffix = "_bring_to_front.txt";
        /// <summary>
        /// LaunchNewExcel always fills slots 2, 3 and 4 with false, true and 0.
        /// </summary>
        private const string _wbOpenInfoFmt = "{0}|{1}|{2}|{3}|{4}|{5}|{6}"; // 0 = wb path, 1 = asReadOnly, 2 = refresh since last open, 3 = bring to front, 4 = keep alive time in seconds, 5 = rebuild calc tree, 6 = last confirmed open time (UTC) with three-digit fractional seconds
        /// <summary>
        /// Its change callback replaces _wbInfoByWbName whenever the handler delivers new data.
        /// </summary>
        private FileHandler<Dictionary<string, string>> _wbInfoFileHander;
        /// <summary>
        /// Maps a lowercased workbook file name to a string; a null from the change callback
        /// becomes an empty dictionary.
        /// </summary>
        private Dictionary<string, string> _wbInfoByWbName;
        /// <summary>
        /// Used only as a set of lowercased, forward-slash Excel paths whose add-in check failed;
        /// the stored value is always false.
        /// </summary>
        private readonly Dictionary<string, bool> _addinNotRegisteredPaths = new Dictionary<string, bool>();

        /// <summary>
        /// Flags passed to SetThreadExecutionState. ES_CONTINUOUS with ES_SYSTEM_REQUIRED holds the
        /// system awake until ES_CONTINUOUS is sent alone.
        /// </summary>
        [Flags]
        public enum EXECUTION_STATE : uint
        {
            NULL = 0,
            ES_AWAYMODE_REQUIRED = 0x00000040,
            ES_CONTINUOUS = 0x80000000,
            ES_DISPLAY_REQUIRED = 0x00000002,
            ES_SYSTEM_REQUIRED = 0x00000001
        }

        /// <summary>
        /// A null add-in name becomes "telnetec". The lowercased name is used both in folder paths
        /// and for substring matching against registry OPEN values.
        /// </summary>
        internal WorkbookCheckerStarter(string addinAppName, ILogger logger)
        {
            _logger = logger;
            _addinAppName = addinAppName?.Trim().ToLower() ?? "telnetec";
            SetLocalOpenChecks();
            // SetDirInfo must finish before any launch, because LaunchNewExcel and
            // WriteBringToFrontFile rely on _lockFile and _settingsDir.
            SetWbInfo();
            SetDirInfo();

            // This doesn't get disposed, but we don't care
            new Thread(CheckKeepAwake) { IsBackground = true }.Start();
        }

        /// <summary>
        /// For each schedule: settle which Excel executable to use, confirm the add-in is
        /// registered for it, resolve the workbook path, skip it if it was recently opened, then
        /// launch and pause. Errors in one schedule are logged and the loop moves on.
        /// </summary>
        internal void CheckWorkbooks(List<WorkbookSchedule> schedules, bool viaShortcut)
        {
            // Select plus ToList builds a new list on every call, so the keep-awake thread sees a
            // new reference even when the caller passes the same list again. A null input is
            // stored as null.
            _updatedSchedules = schedules != null ? schedules.Select(s => s).ToList() : null;
            if (schedules == null)
                return;

            int count = schedules.Count;
            int current = 0;
            foreach (var schedule in schedules)
            {
                try
                {
                    current++;
                    string excelPath = schedule.ExcelAppPath;
                    // Normalized form used as the dictionary key: "C:\Office\EXCEL.EXE" becomes
                    // "c:/office/excel.exe".
                    string excelPathLower = excelPath?.Trim().ToLower().Replace("\\", "/") ?? "";
                    // After normalization, a value with no slash, such as a bare "excel.exe",
                    // counts as blank just like an empty one.
                    bool blankExcelPath = excelPathLower.IsNullOrWhitespace() || !excelPathLower.Contains("/");
                    // A missing executable is marked not registered, then retried through its UNC
                    // form. Only if that also fails is the path treated as blank.
                    if (!blankExcelPath && !File.Exists(excelPath))
                    {
                        _addinNotRegisteredPaths[excelPathLower] = false;
                        var excelUNCPath = excelPath.GetUNCPath();
                        if (excelUNCPath.IsNotWhite() && File.Exists(excelUNCPath))
                        {
                            excelPath = excelUNCPath;
                            excelPathLower = excelUNCPath.Trim().ToLower().Replace("\\", "/");
                        }
                        else
                            blankExcelPath = true;
                    }

                    bool useAltExcelPath = false;
                    DateTime nowUtc = DateTime.MinValue;
                    // This is true when the path is already recorded in _addinNotRegisteredPaths,
                    // that is, the add-in was found missing for it.
                    bool pathNotRegistered = _addinNotRegisteredPaths.ContainsKey(excelPathLower);
                    // Only shortcut launches check registration at this point; other calls get
                    // their registration check further down.
                    if (viaShortcut && !(blankExcelPath || pathNotRegistered) && !ExcelAddInIsRegistered(excelPath))
                    {
                        _addinNotRegisteredPaths[excelPathLower] = false;
                        pathNotRegistered = true;
                    }

                    if (blankExcelPath || pathNotRegistered)
                    {
                        // Don't keep checking for an alternative path too often
                        nowUtc = DateTime.UtcNow;
                        var alternativeCheckSpan = nowUtc - _lastAltCheckUtc;
                        // _lastAltCheckUtc starts at DateTime.MinValue, so the first problem path
                        // always triggers a check. After that the result is reused for 30 minutes
                        // by every schedule in this instance.
                        if (alternativeCheckSpan.TotalMinutes > 30)
                        {
                            // If the original path has since become registered, it is dropped from
                            // the not-registered set and itself becomes the alternative.
                            if (!blankExcelPath && ExcelAddInIsRegistered(excelPath))
                            {
                                try
                                {
                                    _addinNotRegisteredPaths.Remove(excelPathLower);
                                }
                                catch
                                {
                                    // ignored
                                }
                                _altExcelPath = excelPath;
                            }
                            else
                                _altExcelPath = GetAltExcelPath(excelPathLower);

                            _lastAltCheckUtc = nowUtc;
                        }

                        // A cached alternative found for one schedule's bad path is also applied
                        // to later schedules whose paths are bad.
                        if (_altExcelPath.IsNotWhite())
                        {
                            excelPath = _altExcelPath;
                            useAltExcelPath = true;
                        }
                    }

                    // Without an alternative, the chosen path must pass the registry check, or the
                    // schedule is skipped. A blank path always fails here, because File.Exists is
                    // false for it.
                    if (!useAltExcelPath && !ExcelAddInIsRegistered(excelPath))
                    {
                        _addinNotRegisteredPaths[excelPathLower] = false;
                        continue;
                    }

                    string workbookPath = schedule.GetFilePath();
                    if (workbookPath == null)
                    {
                        _logger.LogInfo($"No path found for file {schedule.WorkbookName} in {schedule.WorkbookTopDir}");
                        continue;
                    }

                    // A missing local path is replaced by its UNC form without checking it again;
                    // LaunchNewExcel logs and returns if it still does not exist.
                    if (!File.Exists(workbookPath))
                        workbookPath = workbookPath.GetUNCPath();

                    // The key is the file name alone, so two workbooks with the same name in
                    // different folders share timing entries.
                    string filePathGroupingKeyLower = Path.GetFileName(workbookPath).Trim().ToLower();

                    // A missing entry leaves the out value at DateTime.MinValue, which makes the
                    // span below huge, so that workbook is never skipped for timing.
                    _lastOpenConfirmTime.TryGetValue(filePathGroupingKeyLower, out var lastConfirmedOpenTime);
                    _lastLaunchTime.TryGetValue(filePathGroupingKeyLower, out var lastLaunchTime);
                    var lastOpenCheckTime = lastConfirmedOpenTime.Max(lastLaunchTime);
                    // Startup means the first 180 s of system uptime, going by
                    // Environment.TickCount in milliseconds, read unsigned so it holds past 24.9 days.
                    var startup = (uint)Environment.TickCount / 1000 <= 180;
                    // Example: a shortcut call outside startup skips a workbook seen within 5 s
                    // and pauses 500 ms between launches. A scheduled call during startup uses 60
                    // s and 5000 ms.
                    var skipDelaySeconds = viaShortcut ? (startup ? 15 : 5) : (startup ? 60 : 10);
                    var delaySleepTimeMs = viaShortcut ? (startup ? 2000 : 500) : (startup ? 5000 : 1000);
                    var span = DateTime.UtcNow - lastOpenCheckTime;
                    // For non-shortcut calls, global schedules are also skipped while
                    // FileIsOpenSomewhere reports the workbook open.
                    if ((span.TotalSeconds < skipDelaySeconds) ||
                        (!viaShortcut && schedule.Global && FileOperations.FileIsOpenSomewhere(workbookPath, out _)))
                    {
                        // A shortcut request that is skipped writes a marker file instead of
                        // starting another Excel.
                        if (viaShortcut)
                            WriteBringToFrontFile(filePathGroupingKeyLower);
                        continue;
                    }

                    // The workbook is opened through the shell only for shortcut calls whose
                    // KeyboardShortcut starts with "CURRENT PROCESS:".
                    LaunchNewExcel(workbookPath, excelPath, schedule.OpenAsReadonly, bringToFront: viaShortcut, currentProcess: viaShortcut && schedule.KeyboardShortcut?.StartsWith("CURRENT PROCESS:") == true, rebuildCalcTree: schedule.RebuildCalcTree, lastConfirmedOpenTimeUtc: lastOpenCheckTime);
                    nowUtc = DateTime.UtcNow;
                    // Recorded even when the launch failed, since LaunchNewExcel catches and logs
                    // its own errors; the key is then held back for the skip window.
                    _lastLaunchTime.AddOrUpdate(filePathGroupingKeyLower, nowUtc, (k, v) => nowUtc);
                    // No pause after the last schedule, and skipped schedules never pause because
                    // continue jumps past this.
                    if (current < count)
                        Thread.Sleep(delaySleepTimeMs);
                }
                catch (Exception ex)
                {
                    _logger.LogError("Problem checking schedule for workbook " + schedule?.WorkbookName, ex);
                }
            }
        }

        /// <summary>
        /// Runs forever on the background thread and polls every 100 ms. It calls UpdateKeepAwake
        /// only when CheckWorkbooks has stored a different list reference.
        /// </summary>
        private void CheckKeepAwake()
        {
            List<WorkbookSchedule> lastUpdatedSchedules = null;
            while (true)
            {
                Thread.Sleep(100);
                try
                {
                    // While nothing has been handled yet, or the last list was empty, a null or
                    // empty new list is ignored. After a non-empty list, a null list still passes
                    // through and switches keep-awake off.
                    if (lastUpdatedSchedules == null || lastUpdatedSchedules.Count == 0)
                    {
                        if ((_updatedSchedules?.Count ?? 0) == 0)
                            continue;
                    }

                    if (ReferenceEquals(lastUpdatedSchedules, _updatedSchedules))
                        continue;

                    lastUpdatedSchedules = _updatedSchedules;
                    UpdateKeepAwake(lastUpdatedSchedules);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Keep-awake is wanted when any schedule has KeepAwake set and is either not paused or
        /// paused with an AutoResumeTime other than DateTime.MaxValue.
        /// </summary>
        private void UpdateKeepAwake(List<WorkbookSchedule> schedules)
        {
            var shouldKeepAwake = schedules?.Any(s => s?.KeepAwake == true && 
                                                      (!s.Paused || s.AutoResumeTime != DateTime.MaxValue)) == true;

            // The lock and _keptAwake are static, so all instances agree on the current state.
            lock (_keepAwakeLock)
            {
                if (!_keptAwake && shouldKeepAwake)
                {
                    try
                    {
                        _logger.LogInfo("Keeping awake...");
                        // A zero return means the call failed; _keptAwake is left unchanged, so
                        // the next changed schedule list tries again.
                        if (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS | EXECUTION_STATE.ES_SYSTEM_REQUIRED) == 0)
                            _logger.LogInfo("Null result when keeping awake");
                        else
                            _keptAwake = true;
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Problem keeping awake", ex);
                        return;
                    }
                }

                if (_keptAwake && !shouldKeepAwake)
                {
                    try
                    {
                        _logger.LogInfo("Disabling keep awake...");
                        if (SetThreadExecutionState(EXECUTION_STATE.ES_CONTINUOUS) == 0)
                            _logger.LogInfo("Null result when disabling keep awake");
                        else
                            _keptAwake = false;
                        return;
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Problem disabling keep awake", ex);
                        return;
                    }
                }
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern EXECUTION_STATE SetThreadExecutionState(EXECUTION_STATE esFlags);

        /// <summary>
        /// Finds the Office major version from the file version if it lies between 7 and 30, or
        /// else from an "officeNN" folder in the path. It then reads HKCU
        /// Office\{v}.0\Excel\Options and returns true if "OPEN" or a numbered "OPENn" value
        /// contains the add-in name.
        /// </summary>
        private bool ExcelAddInIsRegistered(string excelPath)
        {
            if (!File.Exists(excelPath))
                return false;

            int minVersion = 7;
            int maxVersion = 30;
            int pathVersion = FileVersionInfo.GetVersionInfo(excelPath)?.FileMajorPart ?? 0;
            // Example: "C:\Program Files\Microsoft Office\Office16\EXCEL.EXE" becomes
            // "c:/programfiles/microsoftoffice/office16/excel.exe". The segment "office16" yields
            // 16 and ends the loop. A failed int.TryParse resets pathVersion to 0.
            if (pathVersion < minVersion || pathVersion > maxVersion)
            {
                pathVersion = 0;
                var pathLower = excelPath.Trim().ToLower().Replace(" ", "").Replace("\\", "/");
                if (pathLower.Contains("programfiles") && pathLower.Contains("office"))
                {
                    foreach (var s in pathLower.Split('/'))
                    {
                        if (s.Contains("office") &&
                            int.TryParse(s.SplitOnUnescaped("office", false).Last().Trim(), out pathVersion) &&
                            pathVersion >= minVersion && pathVersion <= maxVersion)
                            break;
                    }
                }
            }

            // When a version is known, only that version's registry key is read; otherwise every
            // version from 7 to 30 is tried.
            if (pathVersion > 0)
                minVersion = maxVersion = pathVersion;

            for (var i = minVersion; i <= maxVersion; i++)
            {
                var subKey = Registry.CurrentUser.OpenSubKey($@"Software\Microsoft\Office\{i}.0\Excel\Options");
                var value = subKey?.GetValue("OPEN")?.ToString().Trim().ToLower();
                if (value?.Contains(_addinAppName) == true)
                    return true;
                // OPEN1, OPEN2 and so on, up to OPEN99, are read only while the previous value was
                // not blank. A missing "OPEN" means no numbered values are read for that version.
                for (var j = 1; !string.IsNullOrWhiteSpace(value) && j < 100; j++)
                {
                    value = subKey?.GetValue("OPEN" + j.ToString())?.ToString().Trim().ToLower();
                    if (value?.Contains(_addinAppName) == true)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Shared by all schedules in this instance and reset only when the 30-minute window in
        /// CheckWorkbooks passes.
        /// </summary>
        private DateTime _lastAltCheckUtc;
        private string _altExcelPath;
        /// <summary>
        /// Collects EXCEL.EXE files from Program Files folders whose names contain both "microsoft"
        /// and "office", plus Program Files (x86) folders containing "microsoft". It drops the
        /// known bad path, then returns the first registered file by highest major version, with
        /// ties broken by path. Any failure returns null.
        /// </summary>
        private string GetAltExcelPath(string knownBadPathLower)
        {
            try
            {
                var programFilesDir = @"C:\Program Files";
                var x86Dirs = new string[0];
                var searchDirs = Directory.GetDirectories(programFilesDir)?.Where(d =>
                {
                    var dLower = d.ToLower();
                    return dLower.Contains("microsoft") && dLower.Contains("office");
                })?.ToArray() ?? new string[0];

                var x86Path = programFilesDir + " (x86)";
                if (Directory.Exists(x86Path))
                {
                    try
                    {
                        // A failure listing the x86 folders leaves only the 64-bit search folders.
                        x86Dirs = Directory.GetDirectories(x86Path)?.Where(d => d.ToLower().Contains("microsoft"))?.ToArray() ?? new string[0];
                        searchDirs = searchDirs.Concat(x86Dirs).ToArray();
                    }
                    catch
                    {
                        // ignored
                    }
                }

                // Each folder is searched separately, so an error in one folder yields nothing for
                // it without stopping the others.
                return searchDirs.SelectMany(d =>
                    {
                        try
                        {
                            return FileOperations.FindFiles("EXCEL.EXE", d)?.ToArray() ?? new string[0];
                        }
                        catch
                        {
                            // ignored
                        }

                        return new string[0];
                    })
                    .DistinctByRL(f => f.Trim().ToLower()).Where(f => f.Trim().ToLower().Replace("\\", "/") != knownBadPathLower)
                    .OrderByDescending(f => FileVersionInfo.GetVersionInfo(f)?.FileMajorPart ?? 0)
                    .ThenBy(f => f).ToArray()
                    .FirstOrDefault(ExcelAddInIsRegistered);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Writes an empty file named, for example, "dralelio_book.xlsx_bring_to_front.txt" into
        /// the settings folder. Errors are logged, and a failing logger is ignored.
        /// </summary>
        private void WriteBringToFrontFile(string filenameLower)
        {
            try
            {
                var fileName = $"dralelio_{filenameLower}{BringToFrontFileSuffix}";
                var path = Path.Combine(_settingsDir, fileName);
                FileOperations.MultiTryWriteFile(string.Empty, path);
            }
            catch (Exception ex)
            {
                try
                {
                    _logger.LogError("Problem writing bring to front file for " + filenameLower, ex);
                }
                catch
                {
                    // ignored
                }
            }
        }

        /// <summary>
        /// Starts one Excel process for the workbook while holding the lock file, then writes the
        /// open-info CSV named after that process id. Every failure is logged here rather than
        /// thrown to the caller.
        /// </summary>
        private void LaunchNewExcel(string path, string excelPath, bool asReadonly, bool bringToFront, bool currentProcess, bool rebuildCalcTree, DateTime lastConfirmedOpenTimeUtc)
        {
            try
            {
                HighResTimestamp.Now();
                if (path.IsNullOrWhitespace() || !File.Exists(path))
                {
                    _logger.LogInfo($"Unable to find workbook to launch: {path}");
                    return;
                }

                // Get latest correct wb info file path, from the WorkbookInfo.json file
                var wbFileFromInfo = Path.GetFileName(path)?.Trim()?.ToLower();
                string properWbInfoFilePath = null;
                try
                {
                    _wbInfoByWbName?.TryGetValue(wbFileFromInfo, out properWbInfoFilePath);
                }
                catch
                {
                }
                
                var lockFileDir = Path.GetDirectoryName(_lockFile);
                // In current-process mode the shell opens the quoted workbook. Otherwise Excel
                // starts with "/e /x", prefixed by "/r " for read-only, and the workbook path
                // travels only in the info file.
                var startInfo = currentProcess ?
                    new ProcessStartInfo("\"" + path + "\"") { UseShellExecute = true } :
                    new ProcessStartInfo(excelPath, $"{(asReadonly ? $"/r " : "")}/e /x") { UseShellExecute = true };
                int attempt = 0;
                var lastConfirmedOpenTimeStr = lastConfirmedOpenTimeUtc.ToUtcIso8601String(3);
                _logger.LogInfo($"About to launch workbook {path.Replace("\\", "/")}; asReadOnly = {asReadonly}; bringToFront = {bringToFront}; currentProcess = {currentProcess}; rebuildCalcTree = {rebuildCalcTree}; lastConfirmedOpenTimeUtc = {lastConfirmedOpenTimeStr}");
                while (true)
                {
                    Exception finalException = null;
                    try
                    {
                        attempt++;
                        // Opening the lock file with FileShare.None lets only one holder launch at
                        // a time. The CSV is written before the lock is released. If the file is
                        // held elsewhere or missing, the open throws and the loop retries.
                        using (new FileStream(_lockFile, FileMode.Open, FileAccess.Read, FileShare.None))
                        {
                            try
                            {
                                // Example: "C:\wb\book.xlsx|True|False|True|0|False|" followed by
                                // the time string, since bool values format as "True" and "False".
                                var wbInfo = string.Format(_wbOpenInfoFmt, path, asReadonly, false, true, 0, rebuildCalcTree, lastConfirmedOpenTimeStr);
                                string fileName = null;
                                int procID = 0;
                                using (var proc = Process.Start(startInfo))
                                {
                                    procID = proc.Id;
                                    // The info file is keyed by the started process id, for
                                    // example dralelio#4242.csv for process 4242. It goes in the
                                    // lock file's directory.
                                    fileName = $"dralelio#{procID}.csv";
                                }

                                var fullWbInfoFile = Path.Combine(lockFileDir, fileName);
                                FileOperations.MultiTryWriteFile(wbInfo, fullWbInfoFile);

                                // Waits up to 30 s for the new process to become idle before
                                // raising its window; errors here are ignored because the launch
                                // itself already succeeded.
                                if (bringToFront)
                                {
                                    try
                                    {
                                        using (var proc = Process.GetProcessById(procID))
                                        {
                                            proc.WaitForInputIdle(30000);
                                            SetForegroundWindow(proc.MainWindowHandle);
                                        }
                                    }
                                    catch
                                    {
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Recording the failure lets the outer catch rethrow it instead of
                                // retrying, so a failure after taking the lock does not start
                                // Excel again.
                                finalException = ex;
                                throw;
                            }
                        }

                        break;
                    }
                    catch
                    {
                        if (finalException != null)
                            throw finalException;

                        // At 100 ms per retry, 100 attempts give roughly ten seconds before giving
                        // up.
                        if (attempt >= 100)
                            throw new Exception($"Unable to get lock on file {_lockFile}");
                        Thread.Sleep(100);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, not the stack trace.
                _logger.LogError("Problem launching " + path + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the ExcelControl folder and watches it for "dralelio_*" files through
        /// OnFileChange. It then seeds _lastOpenConfirmTime from the write times of existing
        /// "_open.txt" and "_calced.txt" files.
        /// </summary>
        private void SetLocalOpenChecks()
        {
            // Built the same way as _settingsDir in SetDirInfo, so the watched folder and the
            // marker-file folder are the same.
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleLio", _addinAppName, "ExcelControl");
            if (String.IsNullOrWhiteSpace(path))
            {
                _logger.LogError("Unable to create control path");
                return;
            }

            try
            {
                Directory.CreateDirectory(path);
            }
            catch
            {
            }

            DirectoryOperations.WatchDirectory(path, OnFileChange, "dralelio_*.*");

            try
            {
                DirectoryOperations.GetFiles(path).ForEach(file =>
                {
                    if (file.EndsWith(WbOpenFileSuffix) || file.EndsWith(WbCalcedFileSuffix))
                    {
                        try
                        {
                            var lastOpenTimeUtc = File.GetLastWriteTimeUtc(file);
                            // For example, "dralelio_book.xlsx_open.txt" gives the key
                            // "book.xlsx", which matches the grouping key used in CheckWorkbooks.
                            // Replace removes every occurrence of the prefix and suffixes, not
                            // just the ends.
                            var filePathGroupingKeyLower = Path.GetFileName(file).Replace(SettingsFilePrefix, "").Replace(WbOpenFileSuffix, "").Replace(WbCalcedFileSuffix, "");
                            _lastOpenConfirmTime.AddOrUpdate(filePathGroupingKeyLower, lastOpenTimeUtc, (k, v) => lastOpenTimeUtc);
                        }
                        catch
                        {
                            // ignored
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                _logger.LogError("Problem getting all settings", ex);
            }
        }
        /// <summary>
        /// The file is read once at construction; later changes reach _wbInfoByWbName only through
        /// the handler's callback.
        /// </summary>
        private void SetWbInfo()
        {
            _wbInfoFileHander = new FileHandler<Dictionary<string, string>>(
                _addinAppName, "WorkbookInfo", "WorkbookInfo.json", "wbinfo", d =>
                {
                    _wbInfoByWbName = d ?? new Dictionary<string, string>();
                });
            _wbInfoByWbName = _wbInfoFileHander.ReadFile();
        }

        /// <summary>
        /// Builds the settings and launch folder paths and creates the launch folder. If the shared
        /// _lockFile does not already point to an existing file, it is set to
        /// LaunchExcel/LockFile.txt and created empty when missing.
        /// </summary>
        private void SetDirInfo()
        {
            try
            {
                _settingsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleLio", _addinAppName, "ExcelControl");
            }
            catch
            {
            }

            try
            {
                _launchFileDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DraleLio", _addinAppName, "LaunchExcel");
            }
            catch
            {
            }

            if (String.IsNullOrWhiteSpace(_launchFileDir))
            {
                _logger.LogError("Unable to create launch path");
                return;
            }

            try
            {
                Directory.CreateDirectory(_launchFileDir);
            }
            catch
            {
            }

            bool lockFileExists = false;
            if (_lockFile != null)
            {
                try
                {
                    lockFileExists = File.Exists(_lockFile);
                }
                catch
                {
                }
            }
            // If the lock file cannot be created here, every LaunchNewExcel call fails after its
            // 100 retries.
            if (!lockFileExists)
            {
                _lockFile = Path.Combine(_launchFileDir, "LockFile.txt");
                if (!File.Exists(_lockFile))
                {
                    try
                    {
                        FileOperations.WriteFile("", _lockFile);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Handles only calls where both paths are equal and the name ends in an open or calced
        /// suffix. It stamps the current time, not the file's write time, under the same key that
        /// CheckWorkbooks uses.
        /// </summary>
        public void OnFileChange(string fullPath, string oldFullPath)
        {
            if (fullPath == null || fullPath != oldFullPath)
                return;
            if (!fullPath.EndsWith(WbCalcedFileSuffix) && !fullPath.EndsWith(WbOpenFileSuffix))
                return;

            var nowUtc = HighResTimestamp.UtcNow();
            var filePathGroupingKeyLower = Path.GetFileName(fullPath).Replace(SettingsFilePrefix, "").Replace(WbOpenFileSuffix, "").Replace(WbCalcedFileSuffix, "");
            _lastOpenConfirmTime.AddOrUpdate(filePathGroupingKeyLower, nowUtc, (k, v) => nowUtc);
        }

        private const string SettingsFilePrefix = "dralelio_";
        private const string WbOpenFileSuffix = "_open.txt";
        private const string WbCalcedFileSuffix = "_calced.txt";
        private static readonly object _keepAwakeLock = new object();
        private static bool _keptAwake;

        /// <summary>
        /// Written by CheckWorkbooks and read without a lock by the keep-awake thread, which
        /// compares only the reference.
        /// </summary>
        private List<WorkbookSchedule> _updatedSchedules;
    }
}
