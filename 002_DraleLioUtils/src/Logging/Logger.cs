using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Diagnostics;
using DraleLio.Utils.TypeExtensions;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Files;
using DraleLio.Utils.InProcPubSub;
using System.Linq;
using DraleLio.Utils.Networking;
using System.Threading.Tasks;

namespace DraleLio.Utils.Logging
{
    /// <summary>
    /// Thread-safe multi-channel logger.  Logs messages to per-channel log files.  Flexibly
    /// configured via config files.  Intelligently rolls
    /// log files by size and date.  Supports optimized logging of exceptions including
    /// inner exceptions and exception messages.
    /// </summary>
    public class Logger : ILogger
    {
        private const string LoggingConfigFileName              = "logging-config.json";
        private const string DefaultChannel                     = "default";
        private const int LogThreadSleepIntervalMillis          = 100;  // Max time to wait for thread to log next batch of messages
        private const int DefaultMaxFileSizeInMb                = 50;   // If log file size exceeds this, roll file
        private const int MaxRowsAtOnce                         = 10000;
        private const int QueueDangerLevelNumMsgs               = 1000000;
        private const int DefaultDaysTilCompress                = 30;   // Compress log files older than this many days
        private const int DefaultDaysTilDelete                  = 60;   // Delete log files older than this many days
        private const string LogMsgFormat                       = "{0} | machine={1} | process={2} | channel={3} | level={4} | message={5}{6}";
        private const string LogMsgFormatEntity                 = "{0} | entity={1} | machine={2} | process={3} | channel={4} | level={5} | message={6}{7}";
        private const string EnvNotSetInd                       = "<<notset>>";

        private static string                                                  AppName                                  = null;
        private static int                                                     _processId                               = 0;
        private static string                                                  _env                                     = null;
        private static ConcurrentDictionary <string, LoggingConfig>            Configs                                  = new ConcurrentDictionary<string, LoggingConfig>();
        private static ConcurrentDictionary <string, Logger>                   Loggers                                  = new ConcurrentDictionary<string, Logger>();
        private static ConcurrentDictionary
            <string, ConcurrentQueue<Tuple<DateTime, LogLevel, string, Exception, bool>>> MessageQueues                   = new ConcurrentDictionary<string, ConcurrentQueue<Tuple<DateTime, LogLevel, string, Exception, bool>>>();
        private static ConcurrentDictionary
            <string, ConcurrentQueue<List<string>>>                                    CentralLogFormattedMessagesListsQueues   = new ConcurrentDictionary<string, ConcurrentQueue<List<string>>>();
        private static InProcClient <string>                                   ConfigChangeInProcClient                 = null;
        private static Thread                                                  LoggingThread                            = null;
        private static Thread                                                  CentralLoggingThread                     = null;
        private static ConcurrentDictionary <string, DateTime>                 _logMessageTimes                         = new ConcurrentDictionary<string, DateTime>();
        private static string                                                  _machine                                 = null;
        private static HttpMessageClient                                       _centralLogClient                        = new HttpMessageClient();
        private static bool                                                    _centralLoggingDisabled                  = false;
        private static bool                                                    _doNotLogStack                           = false;
        private static int                                                     _numStackExceptions                      = 0;
        private static bool                                                    _doNotLogInnerEx                         = false;
        private static int                                                     _numInnerExExceptions                    = 0;
        private static bool                                                    _doNotLogInnerExMsg                      = false;
        private static int                                                     _numInnerExMsgExceptions                 = 0;

        private static bool _tooManyCentralLogErrors;
        private static int _numCappCentralErrors;

        private LoggingConfig _loggingConfig;
        private static DateTime currDate                               = DateTime.Today;
        private static string   _entity                                = null;
        private static readonly object InitLockObj                     = new object();
        private static readonly object WriteInitLockObj                = new object();
        private readonly ConcurrentQueue<Tuple<DateTime, LogLevel, string, Exception, bool>> _messages;
        private static DateTime _lastCentralLogErrorTimeUtc            = DateTime.MinValue;
        private static readonly object WriteCentralInitLockObj         = new object();
        private static DateTime _lastLogFileErrorTimeUtc               = DateTime.MinValue;
        private static int _midPosts                                   = 0;                 // Number of central log posts to server in progress.  Used to help flush pending posts.

        #region Public Methods
        /// <summary>
        /// Prepares a logger.  Logger will immediately start logging to configured log file.  Default
        /// logging configurations are determined by configuration.
        /// </summary>
        /// <param name="channel">Name of channel to which to log.</param>
        Logger(string channel)
        {
            try 
            {
                _machine    = Environment.MachineName;
            }
            catch { }

            _loggingConfig = GetLoggingConfig(channel);
            // Loggers for the same channel share one static queue, which the background thread
            // drains by channel name.
            _messages = MessageQueues.GetOrAdd(channel, new ConcurrentQueue<Tuple<DateTime, LogLevel, string, Exception, bool>>());
        }

        public string Channel
        {
            get { return _loggingConfig.GetChannel(); }
        }

        public string Directory
        {
            get { return _loggingConfig.GetDirectory(); }
        }

        /// <summary>
        /// Log a message at the given logging level (unless that level is above the max error level, above which messages
        /// aren't recorded).  Also include an exception, if any, from which to extract messages including inner
        /// messages.
        /// </summary>
        /// <param name="level">logging level of message</param>
        public void Log(LogLevel level, string message, Exception ex = null, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            if (LoggingIsOff(level))
                return;

            DateTime now = HighResTimestamp.Now();

            if (maxFrequencyInSecs > 0)
            {
                try
                {
                    // Throttling is keyed on level plus message text, or the exception message
                    // when the text is null. A repeat within maxFrequencyInSecs of the last logged
                    // copy is dropped.
                    string keyMsg = $"{level.ToString()}|{(message ?? ex?.Message)}";

                    if (_logMessageTimes.TryGetValue(keyMsg, out DateTime lastLogged))
                    {
                        if ((now - lastLogged).TotalSeconds < maxFrequencyInSecs)
                            return;
                    }

                    // The check and the update are separate steps, so two threads racing on the
                    // same key can both log.
                    _logMessageTimes.AddOrUpdate(keyMsg, now, (k,v) => now);
                }
                catch { }
            }
          
            try
            {
                _messages.Enqueue(Tuple.Create(now, level, message, ex, localOnly));
            }
            catch { }
        }

        /// <summary>
        /// Shortcut method for logging exceptions that have no message of their own
        /// </summary>
        /// <param name="level"></param>
        /// <param name="ex"></param>
        public void Log(LogLevel level, Exception ex, bool localOnly = false, int maxFrequencyInSecs = 0)
        {
            Log(level, null, ex, localOnly, maxFrequencyInSecs);
        }

        /// <summary>
        /// Calling this method "flushes" the in-memory log/message, i.e.,
        /// it immediately outputs all unwritten messages.  Call this
        /// method in any shutdown scenario to ensure that all log messages
        /// are recorded before exiting.
        /// </summary>
        public void Flush()
        {
            try
            {
                WriteMessagesAndRollFiles(true);
            }
            catch { }
        }

        public void SetEntity(string entity)
        {
            _entity = entity;
        }

        public bool CentralLoggingDisabled { get => _centralLoggingDisabled; set => _centralLoggingDisabled = value; }

        #endregion Public Methods
        #region Private Methods

        /// <summary>
        /// Returns whether logging is "off," i.e., whether the given 
        /// logging level is higher than the logger's configured max
        /// logging level.
        /// </summary>
        /// <param name="level">level in question</param>
        /// <returns>whether logging is off</returns>
        private bool LoggingIsOff(LogLevel level)
        {
            // A lower LogLevel number means more severe, so a message is dropped when its level is
            // above the configured maximum, or when the channel is disabled.
            return (int)level > (int)_loggingConfig.MaxLoggingLevel || _loggingConfig.Disabled;
        }

        /// <summary>
        /// This should be called when config file changes.
        /// </summary>
        /// <param name="config"></param>
        private void RefreshConfig(LoggingConfig config)
        {
            _loggingConfig = config;
        }

        /// <summary>
        /// Returns a Logger for the given channel (creating the logger via constructor
        /// if one does not yet exist for that channel).  The returned logger will
        /// immediately start logging to configured log file.  Default
        /// logging configurations are determined by
        /// configuration.
        /// </summary>
        /// <param name="channel">Name of channel to which to log.</param>
        public static ILogger GetLogger(string channel = null)
        {
            InitStaticVariables();

            // Channel names are trimmed and lower-cased, so "Orders" and "orders " share one
            // logger. A null channel falls back to the app name, then to "default".
            channel = (channel ?? Config.AppName)?.Trim()?.ToLower();
            if (channel.IsNullOrWhitespace())
                channel = DefaultChannel;

            // GetOrAdd is passed an instance built before the call, so the constructor runs on
            // every GetLogger call even when a logger already exists. That constructor also
            // fetches the channel config and registers a queue.
            return Loggers.GetOrAdd(channel, new Logger(channel));
        }

        private static void InitStaticVariables()
        {
            // Double-checked init: ConfigChangeInProcClient is assigned only after the logging
            // config loads, so other callers do not return early while initialisation is only half
            // done.
            if (ConfigChangeInProcClient != null)
                return;

            try
            {
                lock (InitLockObj)
                {
                    if (ConfigChangeInProcClient != null)
                        return;

                    using (Process proc = Process.GetCurrentProcess())
                    {
                        _processId = proc.Id;
                    }

                    _env = GetEnvironment();
                    AppName = Config.AppName ?? "unknown";

                    // Subscribe to config changes and load the logging config now
                    var changeNotificationClient = Config.GetChangeNotificationClient(OnConfigChange);
                    changeNotificationClient.SubscribeToAll();
                    // The config is loaded once directly, since the subscription only reports
                    // later changes.
                    OnConfigChange(LoggingConfigFileName);
                    ConfigChangeInProcClient = changeNotificationClient;

                    // Start up separate thread for doing file output
                    LoggingThread = new Thread(LogMessages) { IsBackground = true };
                    LoggingThread.Start();

                    // ... and for posting messages to central log, if configured
                    CentralLoggingThread = new Thread(PostCentralLoggingMessages) { IsBackground = true };
                    CentralLoggingThread.Start();
                }
            }
            catch { }
        }

        /// <summary>
        /// Called on separate thread beginning when class is instantiated.
        /// Thread sleeps briefly, outputs log messages to file(s), and
        /// repeats.
        /// </summary>
        private static void LogMessages()
        {
            while (true)
            {
                Thread.Sleep(Logger.LogThreadSleepIntervalMillis);
                try
                {
                    WriteMessagesAndRollFiles();
                }
                catch { }
            }
        }

        /// <summary>
        /// Called on separate thread beginning when class is instantiated.
        /// Thread sleeps briefly, outputs central log messages, and
        /// repeats.
        /// </summary>
        private static void PostCentralLoggingMessages()
        {
            while (true)
            {
                Thread.Sleep(LogThreadSleepIntervalMillis);
                try
                {
                    WriteCentralLogMessages();
                }
                catch { }
            }
        }

        /// <summary>
        /// Outputs messages in queue (1 thread per channel).  Rolls log file if needed.
        /// </summary>
        private static void WriteMessagesAndRollFiles(bool isFlush = false)
        {
            if (isFlush)
            {
                AwaitCentralLogPosts();
            }

            // This check runs without the lock as a cheap early exit and is repeated inside the
            // lock, because another thread may have drained the queues in between.
            if (!MessageQueues.Values.Any(mq => mq.Count > 0))
                return;

            lock (WriteInitLockObj)
            {
                if (isFlush)
                {
                    AwaitCentralLogPosts();
                }

                if (!MessageQueues.Values.Any(mq => mq.Count > 0))
                    return;

                foreach (var mqKvp in MessageQueues)
                {
                    int count = 0;
                    string channel = mqKvp.Key;
                    var messageQueue = mqKvp.Value;
                    int numMessages = messageQueue?.Count ?? 0;

                    if (!Configs.TryGetValue(channel, out LoggingConfig config))
                    {
                        // Not able to find config.  This shouldn't happen, but might as well remove the messages, if any.
                        for (int i = 0; i < numMessages; i++)
                        { messageQueue?.TryDequeue(out Tuple<DateTime, LogLevel, string, Exception, bool> message); }
                        continue;
                    }

                    bool shouldCheckForDelayAndStop = config.KillProcAfterDelaySeconds > 0 && !isFlush;
                    // A channel with a kill delay is still visited when its queue is empty. That
                    // opens its file, but the delay check only runs when a message is present.
                    if (numMessages == 0 && !shouldCheckForDelayAndStop && !isFlush)
                        continue;   // nothing to see here

                    // localNow holds local time from HighResTimestamp.Now(), because queued
                    // timestamps are local and the delay check subtracts one from the other. It is
                    // only read when shouldCheckForDelayAndStop is true.
                    var localNow = shouldCheckForDelayAndStop ? HighResTimestamp.Now() : DateTime.MinValue;  // for now use local time until parse to ease dt comparisons

                    // Time to write...
                    bool checkIfFileShouldBeRolled = false;
                    string filePath = PrepLogFile(config);

                    // Connect formatted msgs to posting to central log
                    List<string> formattedMessages = null;
                    // A list is collected only when a central URL or URL format is set and
                    // forwarding is neither switched off nor suspended. A null list means the
                    // messages go to the local file only.
                    if ((!string.IsNullOrWhiteSpace(config?.CentralLogUrl) || !string.IsNullOrWhiteSpace(config?.CentralLogUrlFormat)) &&
                        !_centralLoggingDisabled && !_tooManyCentralLogErrors)
                        formattedMessages = new List<string>(messageQueue.Count);
                    string centralLogUrl = formattedMessages == null ? null : config.GetCentralLogUrl();

                    Exception fileException = null;
                    try
                    {
                        using (var stream = new FileStream(filePath, FileMode.Append, FileAccess.Write, FileShare.Read))
                        using (var sw = new StreamWriter(stream))
                        {
                            bool isFirst = true;
                            // Each pass writes at most MaxRowsAtOnce (10000) messages per channel,
                            // so one busy channel cannot hold the write lock indefinitely.
                            while (count < MaxRowsAtOnce && messageQueue.TryPeek(out Tuple<DateTime, LogLevel, string, Exception, bool> message))
                            {
                                // First check for stopping timeout
                                if (isFirst && shouldCheckForDelayAndStop)
                                {
                                    // Only the oldest queued message is checked: if it has waited
                                    // longer than KillProcAfterDelaySeconds, the writer has fallen
                                    // that far behind. For example, a message queued 95 seconds
                                    // ago with a limit of 60 stops the process.
                                    var secondsDiff = (localNow - message.Item1).TotalSeconds;
                                    if (secondsDiff > config.KillProcAfterDelaySeconds)
                                    {
                                        string msgKillProc = $"Killing process since process delay of {secondsDiff} exceeds configured max of {config.KillProcAfterDelaySeconds}";
                                        var killProcMsg = new Tuple<DateTime, LogLevel, string, Exception, bool>(localNow, LogLevel.Fatal, msgKillProc, null, false);
                                        string killProcLogMsg = GetFormattedMessage(channel, killProcMsg, out _);
                                        if (formattedMessages != null)
                                        {
                                            try
                                            {
                                                // PostAsync is not awaited here; the pause and
                                                // AwaitCentralLogPosts below are the only time the
                                                // post gets before the process is killed, and
                                                // _midPosts does not count this post.
                                                _centralLogClient.PostAsync(killProcLogMsg, centralLogUrl).ConfigureAwait(false);
                                            }
                                            catch { }
                                        }

                                        try
                                        {
                                            sw.WriteLine(killProcLogMsg);
                                            sw.Flush();
                                            stream.Flush(true);
                                        }
                                        catch { }

                                        if (formattedMessages != null)
                                        {
                                            Thread.Sleep(2000);
                                            AwaitCentralLogPosts();
                                        }

                                        using (var proc = Process.GetCurrentProcess())
                                        {
                                            // Killing the process drops every message still queued
                                            // on every channel; only the kill message is written
                                            // and flushed to disk first.
                                            proc.Kill();
                                        }
                                    }
                                }
                                isFirst = false;

                                // A message from a later day than currDate ends this batch without
                                // being dequeued. The file is rolled below and the message is
                                // written to the new file on the next pass.
                                if (message.Item1.Date > currDate)
                                {
                                    checkIfFileShouldBeRolled = true;
                                    break;
                                }

                                string strMessage = GetFormattedMessage(channel, message, out bool localOnly);
                                localOnly = localOnly || formattedMessages == null;
                                if (!localOnly)
                                {
                                    formattedMessages.Add(strMessage);
                                }

                                sw.WriteLine(strMessage);

                                // Dequeue happens only after the line is written, so a write that
                                // throws leaves the message at the head of the queue to be retried
                                // on the next pass.
                                messageQueue.TryDequeue(out message);

                                count++;

                                if (config.WriteToConsole)
                                    Console.WriteLine(strMessage);
                            }

                            if (isFlush)
                            {
                                // Make sure everything is processed in case we're flushing and exiting
                                sw.Flush();
                                stream.Flush(true);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        fileException = ex;
                    }

                    if (formattedMessages != null)
                    {
                        if (fileException == null)
                        {
                            _lastLogFileErrorTimeUtc = DateTime.MinValue;
                        }
                        else
                        {
                            DateTime now = HighResTimestamp.UtcNow();
                            // A local file error is reported to the central log at most once every
                            // 10 minutes; a successful write resets the timer so the next failure
                            // is reported at once.
                            if ((now - _lastLogFileErrorTimeUtc).TotalMinutes >= 10)
                            {
                                _lastLogFileErrorTimeUtc = now;
                                string strMessage2 = GetFormattedMessage(channel, new Tuple<DateTime, LogLevel, string, Exception, bool>(HighResTimestamp.Now(), LogLevel.Error, "Problem writing to log file", fileException, false), out _);
                                formattedMessages.Add(strMessage2);

                                // The message text is matched against an English substring, so
                                // this cleanup runs only when the exception message reads that
                                // way. It deletes all of the directory's files from before today.
                                if (fileException.Message?.Contains("not enough space") ?? false)
                                {
                                    // Delete files before today to free up space, if any
                                    try
                                    {
                                        DirectoryOperations.DeleteFilesBeforeDate(config.GetDirectory(), DateTime.Today);
                                    }
                                    catch { }
                                }
                            }
                        }
                        try
                        {
                            if (formattedMessages.Count > 0)
                                CentralLogFormattedMessagesListsQueues.GetOrAdd(channel, new ConcurrentQueue<List<string>>()).Enqueue(formattedMessages);
                        }
                        catch { }

                        // During a flush, wait up to about 5 seconds, polling every 100 ms, for
                        // the central queues to drain, then up to another 5 seconds for in-flight
                        // posts.
                        int centralWaitCount = 0;   // Have to wait on central queue empty to end this wait, or 5 seconds elapses
                        if (isFlush)
                        {
                            for (; centralWaitCount <= 5000; centralWaitCount += LogThreadSleepIntervalMillis)
                            {
                                if (CentralLogFormattedMessagesListsQueues.Count == 0)
                                    break;
                                if (CentralLogFormattedMessagesListsQueues.All(kvp => (kvp.Value?.Count ?? 0) == 0))
                                    break;
                                Thread.Sleep(LogThreadSleepIntervalMillis);
                            }
                            AwaitCentralLogPosts();
                        }
                    }

                    fileException = null;

                    if (checkIfFileShouldBeRolled)
                        RollLogFile(filePath, config);

                    // If it gets overloaded, then drop the oldest messages
                    if (messageQueue.Count > QueueDangerLevelNumMsgs)
                    {
                        for (int i = 0; i < QueueDangerLevelNumMsgs - 10000; i++)
                            messageQueue.TryDequeue(out var message);
                    }
                }
            }
        }

        /// <summary>
        /// Outputs messages in central queue (1 thread per channel).
        /// </summary>
        private static void WriteCentralLogMessages()
        {
            if (!CentralLogFormattedMessagesListsQueues.Values.Any(fm => fm.Count > 0))
                return;

            // Once more than 10 central errors build up, forwarding stops; it resumes only after
            // 180 minutes pass since _lastCentralLogErrorTimeUtc, and then the count starts again
            // from zero.
            if (_numCappCentralErrors > 10)
            {
                if ((HighResTimestamp.UtcNow() - _lastCentralLogErrorTimeUtc).TotalMinutes > 180)
                {
                    _numCappCentralErrors = 0;
                    _tooManyCentralLogErrors = false;
                }
                else
                    _tooManyCentralLogErrors = true;
            }

            lock (WriteCentralInitLockObj)
            {
                if (!CentralLogFormattedMessagesListsQueues.Values.Any(fm => fm.Count > 0))
                    return;

                foreach (var fmKvp in CentralLogFormattedMessagesListsQueues)
                {
                    string channel = fmKvp.Key;
                    var fmsQueue = fmKvp.Value;
                    int numMessages = fmsQueue?.Count ?? 0;

                    if (!Configs.TryGetValue(channel, out LoggingConfig config))
                    {
                        // Not able to find config.  This shouldn't happen, but might as well remove the messages, if any.
                        for (int i = 0; i < numMessages; i++)
                        { fmsQueue?.TryDequeue(out var formattedMessage); }
                        continue;
                    }

                    string centralLogUrl = config.GetCentralLogUrl();
                    while (fmsQueue.TryDequeue(out var formattedMessagesList))
                    {
                        if (formattedMessagesList == null || formattedMessagesList.Count == 0)
                            continue;

                        if (centralLogUrl.IsNullOrWhitespace())
                            continue;

                        Exception err = null;
                        // _midPosts counts batches being posted to the central log;
                        // AwaitCentralLogPosts polls it during a flush or a kill.
                        Interlocked.Increment(ref _midPosts);
                        // Each post is waited for in turn, so the decrement below comes only after
                        // the whole batch is posted; after the first failure the rest are skipped.
                        formattedMessagesList.ForEach(fm =>
                        {
                            try
                            {
                                if (err != null)
                                    return;
                                _centralLogClient.PostAsync(fm, centralLogUrl).GetAwaiter().GetResult();
                            }
                            catch (Exception ex)
                            {
                                // Above 10 errors central logging is suspended for 180 minutes
                                // after the last recorded error time.
                                ++_numCappCentralErrors;
                                err = err ?? ex;
                            }
                        });
                        Interlocked.Decrement(ref _midPosts);

                        if (err != null)
                        {
                            DateTime now = HighResTimestamp.UtcNow();
                            // Central-log failures are written to the local file at most once an
                            // hour. They are queued with localOnly = true so the failure report is
                            // not itself forwarded.
                            if ((now - _lastCentralLogErrorTimeUtc).TotalMinutes > 60)
                            {
                                // Record the failure in the local log only
                                if (MessageQueues.TryGetValue(channel, out var messageQueue))
                                {
                                    _lastCentralLogErrorTimeUtc = now;
                                    messageQueue?.Enqueue(new Tuple<DateTime, LogLevel, string, Exception, bool>(HighResTimestamp.ToLocalTime(now), LogLevel.Error, "Problem writing to central log", err, true));
                                }
                            }
                        }
                    }
                }
            }
        }

        private static void AwaitCentralLogPosts()
        {
            if (_midPosts <= 0)
                return;

            for (int i = 0; i < 5000; i += LogThreadSleepIntervalMillis)
            {
                if (_midPosts <= 0)
                    return;
                Thread.Sleep(LogThreadSleepIntervalMillis);
            }
        }

        private static string GetFormattedMessage(string channel, Tuple<DateTime, LogLevel, string, Exception, bool> message, out bool localOnly)
        {
            localOnly = message.Item5;
            string eol          = Environment.NewLine;
            string timestamp    = message.Item1.ToString("MM/dd/yyyy HH:mm:ss.fff");
            LogLevel level      = message.Item2;
            string MESSAGE      = message.Item3;
            // Text starting with "[local_only]" keeps a message out of the central log even when
            // the caller did not pass localOnly. The prefix stays in the text written.
            if (!localOnly && MESSAGE?.StartsWith(LocalOnlyPrefix) == true)
            {
                localOnly = true;
            }
            var ex              = message.Item4;
            string exMessage    = ex?.Message;
            // Exceptions whose message says "used by another process" are logged without stack or
            // inner details, and the counters that switch those details off are left alone.
            bool fileInUse      = exMessage?.Contains("used by another process", true) ?? false;

            string exStackTrace = _doNotLogStack && !fileInUse
                                ? "    " + "[not logging stack]"
                                : null;

            if (!_doNotLogStack && !fileInUse)
            {
                try
                {
                    exStackTrace = ex?.StackTrace.IsNotWhite() == true
                                 ? "    " + ex?.StackTrace
                                 : null;
                }
                catch (Exception ex2)
                {
                    string ex2Msg = null;
                    try
                    {
                        ex2Msg = ex2?.Message ?? String.Empty;
                    }
                    catch { }

                    _numStackExceptions++;
                    // More than three failures to read a stack, or one failure mentioning both
                    // "permission" and "failed", turns off stack logging for the rest of the
                    // process.
                    if (_numStackExceptions > 3 || ex2Msg.Contains("permission", true) && ex2Msg.Contains("failed", true))
                        _doNotLogStack = true;

                    exStackTrace = "    " + "[failed to get stack: {0}]".Fmt(ex2Msg);
                }
            }

            string innerEx      = _doNotLogInnerEx && !fileInUse
                                ? "    " + "[not logging inner exception]"
                                : null;

            if (!_doNotLogInnerEx || !_doNotLogInnerExMsg)
            {
                if (!fileInUse)
                {
                    bool doInnerExMsg = !_doNotLogInnerExMsg;

                    if (!_doNotLogInnerEx)
                    {
                        try
                        {
                            innerEx = ex?.InnerException == null ? null : $"    {ex.InnerException.ToString()}";
                            // With the full inner exception text written, its message alone is
                            // skipped. Only a failure reading the full text, or that option being
                            // off, falls back to the inner message.
                            doInnerExMsg = false;
                        }
                        catch (Exception ex2)
                        {
                            string ex2Msg = null;
                            try
                            {
                                ex2Msg = ex2?.Message ?? String.Empty;
                            }
                            catch { }

                            _numInnerExExceptions++;
                            if (_numInnerExExceptions >= 3 || ex2Msg.Contains("permission", true) && ex2Msg.Contains("failed", true))
                                _doNotLogInnerEx = true;
                            innerEx = "    " + "[failed to get inner exception as string: {0}]".Fmt(ex2Msg);
                        }
                    }
                    if (doInnerExMsg)
                    {
                        try
                        {
                            innerEx = ex?.InnerException?.Message.IsNotWhite() == true ? $"    {ex.InnerException.Message}" : null;
                        }
                        catch (Exception ex2)
                        {
                            string ex2Msg = null;
                            try
                            {
                                ex2Msg = ex2?.Message ?? String.Empty;
                            }
                            catch { }

                            _numInnerExMsgExceptions++;
                            if (_numInnerExMsgExceptions >= 3 || ex2Msg.Contains("permission", true) && ex2Msg.Contains("failed", true))
                                _doNotLogInnerExMsg = true;
                            innerEx = "    " + "[failed to get inner exception message: {0}]".Fmt(ex2Msg);
                        }
                    }
                }
            }
            // An exception with no message and no stack adds nothing, so any inner-exception text
            // is dropped too.
            string strMessage   = exMessage.IsNotWhite() || exStackTrace.IsNotWhite()
                                ? "{0}    {1}{0}{2}{0}{3}".Fmt(eol, exMessage, exStackTrace, innerEx)
                                : "";

            if (!_entity.IsNullOrWhitespace())
            {
                return LogMsgFormatEntity.Fmt(
                    timestamp,
                    _entity,
                    _machine,
                    _processId,
                    channel,
                    level,
                    MESSAGE,
                    strMessage);
            }
            else
            {
                return LogMsgFormat.Fmt(
                    timestamp,
                    _machine,
                    _processId,
                    channel,
                    level,
                    MESSAGE,
                    strMessage);
            }
        }

        /// <summary>
        /// Returns the path to the log file for the given logging configuration (providing missing
        /// settings with defaults), and rolls log file if needed.
        /// </summary>
        /// <param name="config"></param>
        /// <returns></returns>
        private static string PrepLogFile(LoggingConfig config)
        {
            string filePath = config.GetFilePath();

            if (config.NewFilePerProcess)
            {
                string pathNoExt = GetPathNoExtension(filePath, out string ext);
                filePath = $"{pathNoExt}_{Logger._processId}{ext}";
            }

            if (File.Exists(filePath))
            {
                FileInfo fInfo = new FileInfo(filePath);
                // A file rolls once it reaches MaxFileSizeInMb MiB, for example 50 × 1048576 =
                // 52,428,800 bytes, or when it was last written before today.
                if (fInfo.Length >= config.MaxFileSizeInMb * 1048576 || fInfo.LastWriteTime.Date < DateTime.Today)
                {
                    RollLogFile(filePath, config);
                }
            }
            else
            {
                DirectoryOperations.Create(filePath, true);
            }

            return filePath;
        }

        /// <summary>
        /// Rolls log file, renaming it with date and deleting and compressing old ones.
        /// </summary>
        /// <param name="path">Log file path</param>
        /// <param name="config">Configuration for log file</param>
        private static void RollLogFile(string path, LoggingConfig config)
        {
            try
            {
                string baseName = GetPathNoExtension(path, out string extension);

                // The archive is named for currDate, the day the file was written, before currDate
                // moves on to today. For example, app.log becomes app.2024-01-05.log.
                string strDate = currDate.ToString("yyyy-MM-dd");
                currDate = DateTime.Today;

                int numExisting = 1;
                string newPath = $"{baseName}.{strDate}.{numExisting}{extension}";
                bool fileOfDayWithNumExists = File.Exists(newPath);
                string newPath2 = $"{baseName}.{strDate}{extension}";
                bool fileOfDayWithoutNumExists = File.Exists(newPath2);

                // After the first roll of a day, the unnumbered archive is renamed to .1 and later
                // ones take .2, .3 and so on.
                if (fileOfDayWithoutNumExists)
                {
                    File.Copy(newPath2, newPath);
                    FileOperations.Delete(newPath2);
                }
                if (!fileOfDayWithoutNumExists && !fileOfDayWithNumExists)
                    newPath = newPath2;
                else
                {
                    while (File.Exists(newPath))
                    {
                        numExisting++;
                        newPath = $"{baseName}.{strDate}.{numExisting}{extension}";
                    }
                }

                // Copy then delete, not a move. If the delete fails, the data sits in both files
                // and the live file rolls again later.
                File.Copy(path, newPath);
                FileOperations.Delete(path);
            }
            catch { } // empty catch is intentional
            finally
            {
                // It's not worth crashing a process if an exception is thrown here
                try
                {
                    ZipAndDeleteOldLogFiles(config);
                }
                catch { }
            }
        }

        /// <summary>
        /// Zips up and deletes old log files, according to configuration on how old
        /// files can be before zipped or deleted.
        /// </summary>
        /// <param name="config"></param>
        private static void ZipAndDeleteOldLogFiles(LoggingConfig config)
        {
            DateTime today = DateTime.Today;
            string dir  = config.GetDirectory();

            // First compress and delete old files
            DateTime compressDate = today.AddDays(-1 * Math.Abs(config.DaysTilCompress == 0 ? Logger.DefaultDaysTilCompress : config.DaysTilCompress));
            DirectoryOperations.CompressFilesBeforeDate(dir, compressDate)
                               .ForEach(FileOperations.Delete);

            DateTime deleteDate = today.AddDays(-1 * Math.Abs(config.DaysTilDelete == 0 ? Logger.DefaultDaysTilDelete : config.DaysTilDelete));
            DirectoryOperations.DeleteFilesBeforeDate(dir, deleteDate);

            // Now, if we've got a lot of space filled up, delete oldest files until only reaching 75% of the number of
            //    log files we can have if they are all at max size
            int oneGb = 1073741824;
            int oneMb = 1048576;
            // An int holds 1 GiB, so 50 MB files give 1073741824 / 52428800 = 20 files. The newest
            // 15 (75%) are kept and older *.log files are deleted. At 512 MB or more, maxNumFiles
            // is below 2 and this cap is skipped.
            int maxNumFiles = oneGb / (Math.Max(1, config.MaxFileSizeInMb) * oneMb);
            if (maxNumFiles < 2)
                return;

            var fileLastWriteTimes = DirectoryOperations.GetFileLastWriteUtcTimes(dir, "*.log");
            if (fileLastWriteTimes == null || fileLastWriteTimes.Count == 0)
                return;

            fileLastWriteTimes.OrderByDescending(kvp => kvp.Value)
                              .Skip((int)(0.75 * maxNumFiles))
                              .ForEach(kvp => { try { FileOperations.Delete(kvp.Key); } catch { } });
        }

        /// <summary>
        /// Returns path (based on given path) without extension, and gets extension into
        /// out param.
        /// </summary>
        /// <param name="path">path to log file</param>
        /// <param name="extensionWithDot">(out param) extension from path</param>
        /// <returns></returns>
        private static string GetPathNoExtension(string path, out string extensionWithDot)
        {
            extensionWithDot = null;

            string filename = System.IO.Path.GetFileName(path);
            int extIdx = filename.LastIndexOf(".");
            // A dot only at the start of the name, or no dot at all, counts as no extension, and
            // extensionWithDot stays null.
            if (extIdx <= 0)
                return path;

            extensionWithDot = filename.Substring(extIdx);

            // The last dot in the full path falls inside the filename, because the filename has
            // already been shown to contain one.
            extIdx = path.LastIndexOf(".");
            return path.Substring(0, extIdx);
        }

        private static void OnConfigChange(string configFilename)
        {
            configFilename = configFilename.Trim().ToLower();
            // Any .cfg change counts, because the env value used in the log directory may come
            // from another config file.
            if (!configFilename.EndsWith(".cfg") && !(configFilename.ToLower() == LoggingConfigFileName))
                return;

            _env = GetEnvironment();

            LoggingConfig[] configs = null;
            try
            {
                // The file is read first as an array; if that throws, it is read again as one
                // object. If both throw, no configs are read and the channels keep the ones they
                // have.
                configs = Config.GetConfigArrayFromJsonFile<LoggingConfig>(LoggingConfigFileName) ?? new LoggingConfig[0];
            }
            catch { }

            if (configs == null)
            {
                try
                {
                    var config = Config.GetConfigObjFromJsonFile<LoggingConfig>(LoggingConfigFileName);
                    configs = config == null ? new LoggingConfig[0] : new LoggingConfig[] { config };
                }
                catch
                {
                    configs = new LoggingConfig[0];
                }
            }

            foreach (var config in configs)
            {
                Configs[config.GetChannel()] = config;
            }

            foreach (var logger in Loggers.Values)
            {
                logger.RefreshConfig(GetLoggingConfig(logger.Channel));
            }

            // The default channel must always have a config, or the writer would throw away the
            // messages of a logger that falls back to it.
            if (!Configs.ContainsKey(DefaultChannel))
                Configs[DefaultChannel] = GetLoggingConfig(DefaultChannel);

            // Preparing and pruning files runs on a thread-pool task, so the config-change
            // callback does not wait on disk work.
            Task.Run(() => configs.ForEach(c =>
            {
                try
                {
                    PrepLogFile(c);
                    ZipAndDeleteOldLogFiles(c);
                }
                catch { }
            })).ConfigureAwait(false);
        }

        private static LoggingConfig GetLoggingConfig(string channel)
        {
            channel = channel?.Trim().ToLower() ?? Config.AppName?.Trim().ToLower();
            if (channel.IsNullOrWhitespace())
                channel = DefaultChannel;

            // A channel with no configured entry gets Info level and 50 MB files; its directory
            // and file name are filled in below.
            var loggingConfig = Configs.GetOrAdd(channel, new LoggingConfig()
            {
                Channel = channel,
                Directory = null,
                FileName = null,
                MaxLoggingLevel = LogLevel.Info,
                MaxFileSizeInMb = DefaultMaxFileSizeInMb
            });

            if (string.IsNullOrEmpty(loggingConfig.GetDirectory()?.Trim()))
            {
                // The directory is <base>/logs/<env>/<app>, lower-cased, or <base>/logs/<app> when
                // no env is set.
                string envDir = _env == EnvNotSetInd ? AppName : Path.Combine(_env, AppName);
                string baseDir = Config.ConfigDirectory ?? DirectoryOperations.GetCodeDirectory();
                if (baseDir != null)
                    loggingConfig.Directory = Path.Combine(baseDir, "logs", envDir).ToLower();
            }

            if (string.IsNullOrEmpty(loggingConfig.FileName.TryTrim()))
            {
                loggingConfig.FileName = "{0}.log".Fmt(AppName).ToLower();
            }

            return loggingConfig;
        }

        private static string GetEnvironment()
        {
            string env = null;
            if (Config.IsDefined("env"))
                env = Config.GetStringVal("env").TryTrim().TryToLower();
            
            return env ?? EnvNotSetInd;
        }
        private const string LocalOnlyPrefix = "[local_only]";

        #endregion Private Methods
    }
}
