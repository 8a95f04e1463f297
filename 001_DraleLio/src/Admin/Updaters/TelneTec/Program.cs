/*
 * Runs a Windows Forms updater process in one of three modes chosen by command-line flags: a
 * config and add-in update check, a Python environment download, or a single-file download. Main
 * passes the arguments to Start. Start hooks the exception handlers and calls Init, which resolves
 * the code and config folders, loads the configuration and gets a logger. Start then builds the
 * form and a background job thread for the chosen mode. The update thread starts at once, while
 * the download threads start from the form's Shown event and close the form when done, so
 * Application.Run returns. Each mode also starts a watchdog thread that kills the process after a
 * fixed wait, and the exception handlers log failures and can relaunch the executable with a
 * "restart" argument.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;


namespace DraleLio.Admin.Updaters.TelneTec
{

    internal static class Program
    {
        /// <summary>
        /// Used as the mutex name, the application name given to Config.InitConfig, the temp
        /// directory key for downloads, and in the startup log line.
        /// </summary>
        const string AppName = "DraleLio_Updater";
        /// <summary>
        /// Set by Init to the name of the folder that holds the Current folder.
        /// </summary>
        private static string _addinAppName;
        
        /// <summary>
        /// Read from the "default" subfolder of the config directory to fill _config.
        /// </summary>
        const string ConfigFilename = "telnetec-addin-config.json";
        /// <summary>
        /// Besides naming the logger channel and log file, Init matches this text in the assembly
        /// path to decide whether the running folder is the code folder.
        /// </summary>
        const string LoggerChannel = "updater";
        
        /// <summary>
        /// Exit code passed to Environment.Exit when RestartSelf kills the running process.
        /// </summary>
        const int ExitedOnException = -1;

        /// <summary>
        /// Held in a static field so the owned named mutex stays reachable for the whole process;
        /// it stays null in the two download modes.
        /// </summary>
        static Mutex mutex = null;

        #region [ props ]

            /// <summary>
            /// Assembly version, set in InitializeConfiguration and shown in the startup log line.
            /// </summary>
            static string _version;

            /// <summary>
            /// Folder named Current that Init resolves; its "config" subfolder holds the
            /// configuration.
            /// </summary>
            static string _codeDir;

            /// <summary>
            /// _codeDir plus "config", with forward slashes.
            /// </summary>
            static string _configDir;

            /// <summary>
            /// Raw arguments, given to Config.InitConfig; Start then reads the mode flags through
            /// Config.
            /// </summary>
            static string[] _args;

            /// <summary>
            /// Add-in config read from ConfigFilename; Init keeps retrying until it is not null.
            /// </summary>
            static AddInConfig _config;

            /// <summary>
            /// Most calls use ?. because handlers and watchdogs can run before Init has set the
            /// logger.
            /// </summary>
            static ILogger _logger;

            /// <summary>
            /// Log file path built in Init from the logger's Directory and Channel, and shown in
            /// the form's error labels.
            /// </summary>
            internal static string LogFile;

            private static TelneTecUpdaterForm _mainForm;

            /// <summary>
            /// The job thread for the chosen mode; in the download modes it is created in Start but
            /// started only from the Shown handler.
            /// </summary>
            private static Thread _jobThread;
            /// <summary>
            /// Set before the first start so a later Shown event does not start the same thread
            /// twice, which would throw.
            /// </summary>
            private static bool _threadStarted;

            /// <summary>
            /// Counts unhandled exceptions for the log messages; the first-chance handler resets it
            /// to 0 after a gap of more than 8 hours.
            /// </summary>
            private static int _numExceptions;
            /// <summary>
            /// Only incremented, and private to this class, so the 1000th first-chance exception of
            /// the process is treated as terminating.
            /// </summary>
            private static int _numFirstChanceExceptions;

        #endregion [ props ]

        

        [STAThread]
        static void Main(string[] args)
        {
            // Kept in a static field because Start takes no parameters and hands them to Init.
            _args = args;
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Start();
        }

        
        #region [ Start/Init ]

            static void Start()
            {
                // Handlers are hooked before Init so exceptions raised while loading configuration
                // also reach them.
                Application.ThreadException += OnUnhandledAppThreadException;
                AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
                AppDomain.CurrentDomain.FirstChanceException += CurrentDomain_FirstChanceException;

                Init(_args);

                // Python takes precedence: with both flags set, isDownload is false and the Python
                // download runs.
                bool isPython = Config.FlagIsSet("python");
                bool isDownload = !isPython && Config.FlagIsSet("download");

                // Only the update mode takes the mutex, so download runs can overlap with an
                // update instance or with each other.
                if (!(isPython || isDownload))
                {
                    // Prevent multiple executions of this app from running concurrently
                    bool createdNew;
                    // With initiallyOwned true, the mutex is acquired when this call creates it;
                    // createdNew false means another process already holds the name.
                    mutex = new Mutex(true, AppName, out createdNew);
                    if (!createdNew)
                    {
                        // --> Do not fail silently

                        _logger?.LogFatal("Application is already running");
                        _logger?.Flush();

                        // Returning before Application.Run ends the process without showing a
                        // form.
                        return;
                    }
                }

                var procID = 0;
                // The Process object is disposed once its ID has been read for the startup log
                // line.
                using (Process pr = Process.GetCurrentProcess())
                {
                    procID = pr.Id;
                }

                string architecture = "?";
                // For example, an X64 process on an X64 OS gives "X64", and an X64 process on an
                // Arm64 OS gives "X64(on Arm64)"; if either lookup throws, the value stays "?".
                try { architecture = RuntimeInformation.ProcessArchitecture.ToString() == RuntimeInformation.OSArchitecture.ToString() ? RuntimeInformation.ProcessArchitecture.ToString() : StringExtensions.Fmt("{0}(on {1})", RuntimeInformation.ProcessArchitecture, RuntimeInformation.OSArchitecture); } catch { }

                // Wrapped in try so a formatting or logging failure does not stop startup.
                try { _logger?.LogInfo(StringExtensions.Fmt("Starting {0} version {1} (proc ID = {2}); runtime version {3}; config directory = {4}; framework = {5}; architecture = {6}; OS description = {7}; add-in AppName = {8}{9}", AppName, _version, procID, Environment.Version, _configDir, RuntimeInformation.FrameworkDescription, architecture, RuntimeInformation.OSDescription, _addinAppName, isPython ? " (Python)" : isDownload ? " (file)" : "")); } catch { }

                _mainForm = new TelneTecUpdaterForm();
                _mainForm.SetLogger(_logger);
                // In the download modes the form only hosts the message loop, so it is hidden,
                // minimized and shrunk to zero size, and its buttons are removed.
                if (isPython || isDownload)
                {
                    // The job is started from Shown rather than here, so it begins once the
                    // message loop is running and the form exists on screen.
                    _mainForm.Shown += _mainForm_Shown;
                    // Each setting has its own try so one failing control does not prevent the
                    // rest from being applied.
                    try { _mainForm.Hide(); } catch {}
                    try { _mainForm.WindowState = FormWindowState.Minimized; } catch { }
                    try { _mainForm.Height = 0; } catch { }
                    try { _mainForm.Width = 0; } catch { }
                    try { _mainForm.InstallBtn.Hide(); } catch { }
                    try { _mainForm.ExitBtn.Hide(); } catch { }
                    try { _mainForm.AddInLbl.Text = ""; } catch { }
                    try { _mainForm.ConfigLbl.Text = isPython ? "Downloading Python environment..." : "Downloading file..."; } catch {}

                    if (isPython)
                    {
                        // IsBackground lets the process end when the form closes, even if the
                        // thread is still running.
                        _jobThread = new Thread(DownloadPython) { IsBackground = true };
                    }
                    else
                    {
                        _jobThread = new Thread(DownloadFile) { IsBackground = true };
                    }
                }
                else
                {
                    // In update mode the thread starts before Application.Run; the form already
                    // exists, so the worker can pass it to ConfigAppUpdater and update its labels.
                    _jobThread = new Thread(SetUpdater) { IsBackground = true };
                    _jobThread.Start();
                }


                // Blocks until the form closes; because the job and watchdog threads are
                // background threads, the process then exits.
                Application.Run(_mainForm);
            }

            private static void _mainForm_Shown(object sender, EventArgs e)
            {
                // Hidden again here because Application.Run shows the form, which undoes the
                // settings applied in Start.
                try { _mainForm.Hide(); } catch { }
                try { _mainForm.WindowState = FormWindowState.Minimized; } catch { }
                try { _mainForm.Height = 0; } catch { }
                try { _mainForm.Width = 0; } catch { }

                // Returns when there is no job (update mode) or when it has already been started.
                if (_jobThread == null || _threadStarted)
                {
                    return;
                }

                _threadStarted = true;
                _jobThread.Start();
            }

            static void SetUpdater()
            {
                // Watchdog for the update mode: 432,000,000 ms is 5 days, after which the process
                // is killed.
                try { new Thread(KillAfterUpdateTimeout) { IsBackground = true }.Start(); } catch { }

                // Must run before UpdateConfigs and CheckForAppUpdate, which use the form and
                // logger given here.
                ConfigAppUpdater.Init(_mainForm, _logger);

                // Read in the catch below: if UpdateConfigs sets the out value and then throws,
                // that value is kept; otherwise it stays false and the message says "updating".
                bool isCheckOnly = false;
                try
                {
                    ConfigAppUpdater.UpdateConfigs(false, out isCheckOnly);
                }
                catch (Exception exc)
                {
                    _logger?.LogError(StringExtensions.Fmt("Problem {0} configs", isCheckOnly ? "checking" : "updating"), exc);
                    _mainForm.UpdateLabelText(_mainForm.ConfigLbl, StringExtensions.Fmt("Config {0} error (see {1})", isCheckOnly ? "check" : "update", LogFile));
                    _mainForm.UpdateLabelText(_mainForm.AddInLbl, "Skipping add-in check");

                    // A config failure skips the add-in check, and the form stays open showing the
                    // error labels.
                    return;
                }

                // The add-in check runs on a pool task; SetUpdater returns as soon as the task is
                // queued, so the job thread ends while the form stays open.
                Task.Run(() =>
                {
                    // Stays false when the check throws, so SetButtons gets the no-update state
                    // after an error.
                    bool isPresent = false;
                    try
                    {
                        isPresent = ConfigAppUpdater.CheckForAppUpdate().UpdateAvailable;
                    }
                    catch (Exception exc)
                    {
                        _logger?.LogError("Problem checking add-in", exc);
                        _mainForm.UpdateLabelText(_mainForm.AddInLbl, StringExtensions.Fmt("Add-In check error (see {0})", LogFile));
                    }

                    // Runs after success or failure, so the buttons are always set once the check
                    // finishes.
                    _mainForm.SetButtons(isPresent);

                    return;
                }).ConfigureAwait(false);
            }

            private static void DownloadPython()
            {
                // Watchdog for the Python download: 1,800,000 ms is 30 minutes.
                try { new Thread(KillAfterPythonDownloadTimeout) { IsBackground = true }.Start(); } catch { }

                // Declared outside the try so the catch can name the environment and find the
                // output path.
                string pythonEnv = null;
                string outputPath = null;

                try
                {
                    pythonEnv = Config.GetStringVal("pyEnv");
                    outputPath = Config.GetStringVal("outfile");
                    
                    // Gets the environment named by pyEnv into pythonDir and reports to outfile;
                    // any failure is handled below.
                    PythonEnvDownloader.DownloadPythonEnv(pythonEnv, Config.GetStringVal("pythonDir"), outputPath, _logger);
                }
                catch (Exception exc)
                {
                    _logger?.LogError("Problem getting Python environment " + pythonEnv, exc);

                    // The error text goes to the output path only when one was given and no file
                    // exists there yet, so a file already written is not overwritten.
                    if (outputPath != null && !File.Exists(outputPath))
                    {
                        FileOperations.WriteFile("ERROR: " + exc?.Message, outputPath);
                    }
                }
                finally
                {
                    // Closing the form in finally ends Application.Run, so the process exits after
                    // both success and failure.
                    CloseMainForm();
                }
            }

            private static void DownloadFile()
            {
                // Watchdog for the file download: 85,000 ms is 85 seconds.
                try { new Thread(KillAfterFileDownloadTimeout) { IsBackground = true }.Start(); } catch { }
                
                // Declared outside the try so the finally block can remove the temp directory.
                string tempDir = null;
                try
                {
                    bool targetExists = false;
                    string url = Config.GetStringVal("url");
                    // A missing url or target throws into the outer catch, which writes the
                    // message to the error file.
                    if (url.IsNullOrWhitespace())
                    {
                        throw new Exception("No URL provided");
                    }

                    string targetPath = Config.GetStringVal("target");
                    if (targetPath.IsNullOrWhitespace())
                    {
                        throw new Exception("No target provided");
                    }

                    // If the existence check throws, the target is treated as absent.
                    try { targetExists = File.Exists(targetPath); } catch { }
                    // MinValue is the baseline when the target is absent, so any write time read
                    // later counts as newer.
                    DateTime modTime = DateTime.MinValue;
                    if (targetExists)
                    {
                        try { modTime = File.GetLastWriteTime(targetPath); } catch { }
                        _logger?.LogInfo(StringExtensions.Fmt("Target file {0} already exists; last write time = {1}", targetPath, modTime.ToIso8601String()));
                    }

                    string targetDir = Path.GetDirectoryName(targetPath);
                    // Temp directory keyed on AppName; the callback sends its messages to the info
                    // log.
                    tempDir = DirectoryOperations.GetTempDir(AppName, null, null, e => _logger?.LogInfo(e));
                    
                    
                    // The file is fetched into the temp directory under the target's file name,
                    // and the target is written only by the later copy, once a downloaded file
                    // exists.
                    string tempFilePath = Path.Combine(tempDir, Path.GetFileName(targetPath)).Replace("\\", "/");
                    _logger?.LogInfo(StringExtensions.Fmt("About to download {0} to {1}", url, tempFilePath));
                    // Credentials are optional: username, pwd and pk are read with TryGetStringVal
                    // and passed as they are.
                    FileDownloader.DownloadFile(tempFilePath, url, _logger, Config.TryGetStringVal("username"), Config.TryGetStringVal("pwd"), Config.TryGetStringVal("pk"));

                    // Holds only a copy failure; any other failure in the block below is swallowed
                    // by its empty catch.
                    Exception exc = null;
                    try
                    {
                        if (File.Exists(tempFilePath))
                        {
                            long size = 0L;
                            try { size = new FileInfo(tempFilePath).Length; } catch { }
                            _logger?.LogInfo(StringExtensions.Fmt("About to copy temp file {0} to target {1}; file size = {2}", tempFilePath, targetPath, size));
                            
                            try
                            {
                                // A failure here is only logged; the copy then fails, and that
                                // failure is reported.
                                if (!Directory.Exists(targetDir))
                                {
                                    Directory.CreateDirectory(targetDir);
                                }
                            }
                            catch (Exception exc1)
                            {
                                _logger?.LogError("Problem creating target dir " + targetDir, exc1);
                            }

                            try
                            {
                                // Overwrites an existing target.
                                File.Copy(tempFilePath, targetPath, true);
                            }
                            catch (Exception exc1)
                            {
                                exc = exc1;
                            }

                            try
                            {
                                // The temp file is deleted whether or not the copy worked.
                                FileOperations.Delete(tempFilePath);
                            }
                            catch {}

                            if (File.Exists(targetPath))
                            {
                                bool wasUpdated = false;
                                // For example, a target last written at 10:00 and rewritten at
                                // 10:05 logs "is newer = True"; a failed copy leaves the old time
                                // and logs False.
                                try { wasUpdated = File.GetLastWriteTime(targetPath) > modTime; } catch { }
                                _logger?.LogInfo(StringExtensions.Fmt("File downloaded to {0}; is newer = {1}", targetPath, wasUpdated));
                            }
                            else
                            {
                                _logger?.LogInfo("Download returned but file does not exist after copy");
                            }
                        }
                        else
                        {
                            _logger?.LogInfo("Download returned but file does not exist");
                        }
                    }
                    catch {}

                    // The copy failure is rethrown so the outer catch records it in the error
                    // file.
                    if (exc != null)
                    {
                        _logger?.LogError("File copy error", exc);
                        throw exc;
                    }
                }
                catch (Exception exc)
                {
                    _logger?.LogError("Problem downloading file: " + exc?.Message);

                    string errPath = null;
                    try 
                    {
                        errPath = Config.GetStringVal("errorfile");

                        // The message goes to the error file only when errorfile is set to
                        // non-blank text.
                        if (errPath.IsNotWhite())
                        {
                            // Writes only the message text, not the stack trace.
                            FileOperations.MultiTryWriteFile(exc?.Message, errPath);
                        }
                        else
                        {
                            _logger.LogInfo("No error file specified");
                        }
                    }
                    catch (Exception exc1)
                    {
                        _logger?.LogError(StringExtensions.Fmt("Problem writing to error file {0}: ", errPath) + exc1?.Message);
                    }

                }
                finally
                {
                    // The temp directory is removed before the form closes, so nothing is left
                    // behind once Application.Run returns.
                    try { if (tempDir != null && Directory.Exists(tempDir))  DirectoryOperations.Delete(tempDir); }
                    catch {}
                    CloseMainForm();
                }
            }

            private static void KillAfterFileDownloadTimeout()
            {
                // Sleeps for the whole timeout; a download that finishes first closes the form,
                // and because this is a background thread it dies with the process.
                Thread.Sleep(85000);

                try { _logger?.LogInfo("About to kill Updater in file download"); } catch { }
                try { CloseMainForm(); } catch { }
                // Kill ends the process even if closing the form did not.
                Process.GetCurrentProcess().Kill();
            }

            private static void KillAfterPythonDownloadTimeout()
            {
                Thread.Sleep(1800000);

                try { _logger?.LogInfo("About to kill Updater in Python download"); } catch { }
                try { CloseMainForm(); } catch { }
                Process.GetCurrentProcess().Kill();
            }

            private static void KillAfterUpdateTimeout()
            {
                Thread.Sleep(432000000);
                try { _logger?.LogInfo("About to kill Updater"); } catch { }
                try { CloseMainForm(); } catch { }
                Process.GetCurrentProcess().Kill();
            }

            private static void CloseMainForm()
            {
                // Flushed first so log lines written before the close reach the file.
                try { _logger?.Flush(); } catch { }

                // The workers and watchdogs run off the UI thread, so the close is marshalled to
                // the form's thread with Invoke.
                if (_mainForm.InvokeRequired)
                {
                    Action wrk = () => { _mainForm.Close(); };
                    _mainForm.Invoke(wrk);
                }
                else
                {
                    _mainForm.Close();
                }
            }

            /// <summary>This should ONLY be called once per process</summary>
            static void Init(string[] args)
            {
                // Fallback code folder, used when the assembly folder does not match
                // LoggerChannel, is a debug build output, or has no config subfolder.
                string defPath = "C:/DraleLio/TelneTec/Current";
                // Counts retries after a null config; it is not reset, so once five retries are
                // used each further null config throws, is logged by the catch and retried after a
                // one-second pause.
                int retCount = 0;
                // Exits only through the break at the end of a pass that loaded a config without
                // throwing.
                while (true)
                {
                    try
                    {
                        // CodeBase is a file URI; its AbsolutePath gives the assembly's file path.
                        FileInfo fi = new FileInfo(new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).AbsolutePath);
                        // For example, a path containing "updater" in any letter case uses the
                        // assembly's own folder; any other path uses defPath.
                        _codeDir = fi.FullName.ToLower().Contains(LoggerChannel) ? fi.Directory.FullName : defPath;
                        // Paths are compared in lower case with forward slashes, so "\Bin\Debug"
                        // also matches.
                        if (_codeDir.ToLower().Replace("\\", "/").Contains("/bin/debug") || !Directory.Exists(Path.Combine(_codeDir, "config")))
                        {
                            _codeDir = defPath;
                        }

                        // The config is always read from a folder named Current. Any other folder
                        // is replaced by a Current sibling, e.g. ".../TelneTec/1.2" becomes
                        // ".../TelneTec/Current".
                        if (!_codeDir.Trim().ToLower().Contains("current"))
                        {
                            _codeDir = Path.Combine(Path.GetDirectoryName(_codeDir), "Current");
                        }
                        
                        // The add-in name is the parent of Current, e.g.
                        // "C:/DraleLio/TelneTec/Current" gives "TelneTec".
                        _addinAppName = Path.GetDirectoryName(_codeDir).Replace("\\", "/").Split('/').Last();
                        // Forward slashes keep the config paths in one style.
                        _configDir = Path.Combine(_codeDir, "config").Replace("\\", "/");
                        // Also sets _version, which the startup log line reads.
                        InitializeConfiguration(args, _configDir);

                        // We can now get a logger
                        string targetAddInConfigFile = Path.Combine(_configDir, "default", ConfigFilename);
                        _logger = Logger.GetLogger(LoggerChannel);
                        // Both parts use ?., so a null logger leaves null arguments for
                        // Path.Combine.
                        LogFile = Path.Combine(_logger?.Directory, _logger?.Channel + ".log");
                        _config = Config.GetConfigObjFromJsonFile<AddInConfig>(targetAddInConfigFile);
                        if (_config == null)
                        {
                            if (retCount == 5)
                            {
                                throw new Exception("config is null");
                            }
                            retCount++;
                            // Waits 100 to 999 ms, since Random.Next excludes the upper bound.
                            Thread.Sleep(new Random().Next(100, 1000));
                            continue;
                        }
                        else
                        {
                            // Uses the entity from the add-in config, or Config.Entity when that
                            // is null.
                            _logger?.SetEntity(_config.entity ?? Config.Entity);
                        }

                    }
                    catch (Exception exc)
                    {
                        try 
                        {
                            _logger = _logger ?? Logger.GetLogger(LoggerChannel);
                            _logger?.LogError("Problem in init", exc, false, 10*60);
                            _logger?.Flush();

                            // Protect against window restarts in a loop w/out a pause
                            Thread.Sleep(1000);
                        }
                        catch {}

                        continue;
                    }

                    // Reached only after a config loaded without an exception.
                    break;
                }

            }

            private static void InitializeConfiguration(string[] args, string configRootDir)
            {
                // For example, "DOMAIN\name" becomes "name": backslashes become slashes and the
                // last segment is kept.
                string rootName = Environment.UserName;
                rootName = rootName.Replace("\\", "/").Split('/').Last();

                _version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
                // Kill is passed as the callback, so a kill requested by the config layer ends
                // this process.
                Config.InitConfig(AppName, _version, rootName, configRootDir, args, () => Kill(), true);
            }

            private static void Kill()
            {
                // The FailFast task runs 5 seconds later and ends the process if Environment.Exit
                // has not returned control by then.
                Task.Run(async () => 
                { 
                    await Task.Delay(5*1000).ConfigureAwait(false);
                    Environment.FailFast("Environment.Exit did not kill process");
                    return; 
                }).ConfigureAwait(false);
                Environment.Exit(0);
            }

        #endregion [ Start/Init ]

        #region [ OnException ]

            /// <summary>
            /// Handles exceptions on the UI thread; it logs and flushes, and the application keeps
            /// running.
            /// </summary>
            private static void OnUnhandledAppThreadException(object sender, ThreadExceptionEventArgs args)
            {
                _numExceptions++;

                try
                {
                    Exception exc = args.Exception ?? new Exception(StringExtensions.Fmt("Unknown exception caused by: {0}", args));

                    var logger = _logger ?? Logger.GetLogger(LoggerChannel);
                    logger.LogError(StringExtensions.Fmt("Application thread exception occurred (num = {0}); error = {1}", _numExceptions, exc?.Message), exc);
                    logger.Flush();

                    // Logs "Still alive" 10 seconds later to show the process survived the
                    // exception.
                    Task.Run(async () =>
                    {
                        await Task.Delay(10*1000).ConfigureAwait(false);
                        try { logger.LogInfo("Still alive"); } catch {}
                        return;
                    }).ConfigureAwait(false);
                }
                catch
                {
                }
            }

            /// <summary>
            /// Handles exceptions that no code caught; when the runtime is terminating, it logs
            /// them as fatal and then relaunches the executable.
            /// </summary>
            private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
            {
                _numExceptions++;

                bool isTerminating = false;
                try
                {
                    isTerminating = args?.IsTerminating ?? false;
                    // ExceptionObject may not be an Exception, so it is wrapped to give a message.
                    Exception exc = args.ExceptionObject as Exception ?? new Exception(StringExtensions.Fmt("Unknown exception caused by: {0}", args));

                    var logger = _logger ?? Logger.GetLogger(LoggerChannel);
                    if (isTerminating)
                    {
                        logger.LogFatal(StringExtensions.Fmt("Fatal application exception occurred (num = {0}); error = {1}; is terminating = {2}", _numExceptions, exc?.Message,  args?.IsTerminating ?? false), exc);
                    }
                    else
                    {
                        logger.LogError(StringExtensions.Fmt("Application exception occurred (num = {0}); error = {1}; is terminating = {2}", _numExceptions, exc?.Message, args?.IsTerminating ?? false), exc);
                    }
                    logger.Flush();

                    if (!isTerminating)
                    {
                        Task.Run(async () =>
                        {
                            await Task.Delay(10*1000).ConfigureAwait(false);
                            try { logger.LogInfo("Still alive"); } catch {}
                            return;
                        }).ConfigureAwait(false);
                    }
                }
                catch
                {
                }

                // Outside the try, so a failure while logging still leads to the restart.
                if (isTerminating)
                {
                    RestartSelf(tryNum: 0);
                }
            }

            /// <summary>
            /// Set by RestartSelf; while true, first-chance events are ignored and new restarts
            /// that start from try 0 return at once.
            /// </summary>
            private static bool _restartInProgress = false;

            private static DateTime _lastFirstChanceException = DateTime.MinValue;

            /// <summary>
            /// These dictionaries act as sets: only the keys matter, and TryAdd returns true just
            /// for the first time a key is added.
            /// </summary>
            private static readonly ConcurrentDictionary<string, bool> _seenSystemNetErrors = new ConcurrentDictionary<string, bool>();
            private static ConcurrentDictionary<string, bool> _permissionErrorsSeen = new ConcurrentDictionary<string, bool>();
            private static ConcurrentDictionary<string, bool> _seenHandleErrors = new ConcurrentDictionary<string, bool>();
            private static ConcurrentDictionary<string, bool> _firstChanceMessageInProgress = new ConcurrentDictionary<string, bool>();

            private static void CurrentDomain_FirstChanceException(object sender, FirstChanceExceptionEventArgs e)
            {
                try
                {
                    // Ignores first-chance events during a restart so the restart's own exceptions
                    // are not logged or counted.
                    if (_restartInProgress) return;

                    string message = null;
                    Exception exc = null;
                    try { exc = e?.Exception; } catch { }
                    try { message = exc?.Message ?? ""; } catch { }

                    var msgLower = message?.ToLower();
                    if (msgLower != null)
                    {
                        // Closed-handle and thread-abort messages are logged once per distinct
                        // text, then ignored.
                        if (msgLower.Contains("safe handle has been closed") || msgLower.Contains("thread was being aborted"))
                        {
                            if(_seenHandleErrors.TryAdd(msgLower, false))
                            {
                                (_logger ?? Logger.GetLogger(LoggerChannel))?.LogInfo("Ignoring FirstChanceException: " + message);
                            }
                            return;
                        }
                    }

                    // System.Net exceptions .. e.g. "WebRequest.GetResponse() can't access required resource"
                    if (msgLower != null && msgLower.Contains("system.net") && msgLower.Contains("access"))
                    {
                        if (_logger != null)
                        {
                            // Any System.Net access message turns off central logging for the
                            // logger.
                            _logger.CentralLoggingDisabled = true;
                        }

                        // The first time a given System.Net access message is seen, the handler
                        // returns without logging; repeats go on to be logged.
                        if (_seenSystemNetErrors.TryAdd(msgLower, false))
                        {
                            return;
                        }
                    }
                    else if (msgLower.Contains("permission") || msgLower.Contains("access"))
                    {
                        // Prevent filling up logs when there are permission issues
                        if (!_permissionErrorsSeen.TryAdd(message ?? "", false))
                        {
                            exc = new Exception(message);
                        }
                    }

                    // Trap additional first chance exceptions that occur while handling the first chance exception
                    if (!_firstChanceMessageInProgress.TryAdd(message ?? "", false))
                    {
                        return;
                    }

                    // Keeps the previous time before overwriting it, so the gap can be measured.
                    var oldLastFirstChanceException = _lastFirstChanceException;
                    var now = HighResTimestamp.Now();
                    _lastFirstChanceException = now;

                    // Reset num exceptions for certain intervals between events
                    if (oldLastFirstChanceException != DateTime.MinValue)
                    {
                        var delta = now - oldLastFirstChanceException;
                        // For example, events at 08:00 and 17:00 are 9 hours apart, so
                        // _numExceptions is reset; only the unhandled-exception counter is reset,
                        // not the first-chance one.
                        if (delta.TotalHours > 8)
                        {
                            _numExceptions = 0;
                        }
                    }

                    _numFirstChanceExceptions++;
                    
                    // Logging runs on a pool task so the handler returns quickly; exceptions
                    // thrown inside come back here and are blocked by the in-progress set.
                    Task.Run(async () =>
                    {
                        bool isTerminating = false;
                        try
                        {
                            // An event is terminating at 1000 or more first-chance exceptions or
                            // when its message contains "hresult".
                            isTerminating = _numFirstChanceExceptions >= 1000 || msgLower?.Contains("hresult") == true;
                            var logger = _logger ?? Logger.GetLogger(LoggerChannel);
                            if (isTerminating)
                            {
                                logger?.LogFatal(StringExtensions.Fmt("Fatal FirstChanceException (count = {0}): {1}", _numFirstChanceExceptions, exc?.Message), exc);
                            }
                            else
                            {
                                logger?.LogError(StringExtensions.Fmt("FirstChanceException: {1}", _numFirstChanceExceptions, exc?.Message), exc);
                            }
                            logger?.Flush();
                            if (!isTerminating)
                            {
                                Task.Run(async () =>
                                { 
                                    await Task.Delay(10*1000).ConfigureAwait(false);
                                    try { logger.LogInfo("Still alive"); } catch {}
                                    return;
                                }).ConfigureAwait(false);
                            }
                        }
                        catch {}
                        finally
                        {
                            // Removed in finally so the same message can be logged again once this
                            // logging has finished.
                            _firstChanceMessageInProgress.TryRemove(message ?? "", out var _);
                        }

                        if (isTerminating)
                        {
                            // Called after the finally, so the in-progress entry is cleared before
                            // the restart.
                            RestartSelf(tryNum: 0);
                        }

                    }).ConfigureAwait(false);
                }
                catch {}
            }

            private static void RestartSelf(int tryNum)
            {
                // Only a new restart (try 0) is blocked while one is in progress; retries pass a
                // higher tryNum and go ahead.
                if (_restartInProgress && tryNum == 0) return; 

                _restartInProgress = true;

                Process proc = null;
                var logger = _logger;
                if (logger == null)
                {
                    try { logger = Logger.GetLogger(LoggerChannel); } catch { }
                }

                try
                {
                    // The entry assembly's path, so the new process runs the same executable.
                    string path = Assembly.GetEntryAssembly().Location;

                    logger?.LogInfo("About to restart self; path = " + path);
                    proc = Process.GetCurrentProcess();
                    // The path is quoted so it works with spaces, and "restart" is the only
                    // argument.
                    ProcessStartInfo psi = new ProcessStartInfo("\"" + path + "\"", "restart");

                    psi.UseShellExecute = false;
                    psi.WorkingDirectory = Path.GetDirectoryName(path);
                    // Disposing the Process object releases only the handle; the new process keeps
                    // running.
                    using (Process newProc = Process.Start(psi))
                    {
                        logger?.LogInfo("Started TelneTec Updater; process ID = " + newProc.Id);
                    }

                    try
                    {
                        logger?.LogInfo(StringExtensions.Fmt("Killing self with Proc ID = {0} to force a restart", proc.Id));
                        logger?.Flush();
                        // Kill should end the process here; FailFast and then Exit are fallbacks
                        // in case it returns.
                        proc.Kill();
                        Environment.FailFast("Killed self");
                        Environment.Exit(ExitedOnException);
                    }
                    catch (Exception exc)
                    {
                        logger?.LogError("Problem killing self", exc);
                        // Rethrown so the outer catch logs it and retries.
                        throw exc;
                    }
                }
                catch (Exception exc)
                {
                    try
                    {
                        logger?.LogError("Problem restarting self", exc, false, 60);
                        logger?.Flush();
                    }
                    catch {}

                    // Retries one minute apart: tryNum 0 plus retries 1 to 10 gives at most 11
                    // attempts.
                    if (tryNum < 10)
                    {
                        // Sleeps on the calling thread, which is the handler's thread or a pool
                        // task.
                        Thread.Sleep(60 * 1000);
                        RestartSelf(tryNum + 1);
                    }
                    else
                    {
                        // After the last attempt fails, the flag is cleared so a later event can
                        // start a new restart.
                        _restartInProgress = false;
                    }
                }
                finally
                {
                    if (proc != null)
                    {
                        try { proc.Dispose(); } catch { }
                    }
                }
            }

        #endregion [ OnException ]
    }
}
