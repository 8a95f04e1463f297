/*
 * Tests the Logger with the channel settings TestConfig.Init loads, mostly by reading the log
 * files it writes. The tests cover line format, level filtering, repeat limiting, rolling, and
 * posting to a central log URL. Each test tags its messages with a fresh Guid marker and keeps
 * only the file lines holding it, because log files are shared between tests. Central posting is
 * observed through an HttpListener on TestConfig.CentralLogPort that records each request's path
 * and body. A separate AppDomain starts the logger while its config file is locked.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Logging;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>Channels t-file, t-roll and t-central are set in TestConfig's logging-config.json.</summary>
    public class LoggerTests
    {
        /// <summary>
        /// string.Format fills in channel, level and message. The entity part is optional; the date
        /// has millisecond precision. The messages used hold only letters, spaces and hex digits,
        /// so they need no regex escaping.
        /// </summary>
        private const string LinePattern = @"^\d\d/\d\d/\d\d\d\d \d\d:\d\d:\d\d\.\d\d\d \| (entity=[^|]+ \| )?machine=[^|]+ \| process=\d+ \| channel={0} \| level={1} \| message={2}$";

        /// <summary>
        /// xUnit builds a new instance for each test, so Init runs before every test.
        /// </summary>
        public LoggerTests() => TestConfig.Init();

        [Theory]
        [InlineData("T-File", "t-file", "t-file.log", LogLevel.Info)]
        [InlineData(null, "dralelio_tests", "dralelio_tests.log", LogLevel.Debug)]
        public void Log_WritesFormattedLines_DropsLevelsAboveMaxAndRepeats(string channel, string written, string file, LogLevel dropped)
        {
            var marker = Guid.NewGuid().ToString("N");
            // "T-File" is written as channel "t-file", so channel names come out in lower case;
            // the null channel falls back to "dralelio_tests".
            var log = Logger.GetLogger(channel);
            log.Log(dropped, "dropped " + marker);
            log.LogWarning("kept " + marker);
            // Three identical errors within the 60-second limit leave one line, so the file holds
            // two marked lines: the warning and one error.
            for (var i = 0; i < 3; i++)
                log.LogError("repeat " + marker, maxFrequencyInSecs: 60);
            // Flush makes the queued lines reach the file before it is read.
            log.Flush();

            var lines = File.ReadAllLines(Path.Combine(log.Directory, file)).Where(l => l.Contains(marker)).ToArray();
            Assert.Equal(2, lines.Length);
            Assert.Matches(string.Format(LinePattern, written, "Warning", "kept " + marker), lines[0]);
            Assert.Matches(string.Format(LinePattern, written, "Error", "repeat " + marker), lines[1]);
        }

        [Fact]
        public void Log_RollsTheFileOnceItReachesMaxSize()
        {
            var log = Logger.GetLogger("t-roll");
            var path = Path.Combine(log.Directory, "t-roll.log");
            Directory.CreateDirectory(log.Directory);
            // Exactly 1,048,576 bytes of filler; the test expects the next log call to move this
            // file aside and start a fresh one.
            File.WriteAllText(path, new string('x', 1048576));
            log.LogInfo("after roll");
            log.Flush();

            Assert.EndsWith("message=after roll", File.ReadAllText(path).Trim());
            // A rolled file keeps exactly the filler; Contains is used because other rolled t-roll
            // files may already exist.
            Assert.Contains(Directory.GetFiles(log.Directory, "t-roll.*.log"), f => new FileInfo(f).Length == 1048576);
        }

        [Theory]
        [InlineData("/var/log/app/", "a.log", "/var/log/app/a.log")]
        [InlineData(null, "a.log", null)]
        [InlineData("/var/log/app", null, null)]
        public void GetFilePath_JoinsDirectoryAndFileName_NullWithoutEither(string directory, string fileName, string expected)
            => Assert.Equal(expected, new LoggingConfig { Directory = directory, FileName = fileName }.GetFilePath());

        [Fact]
        public void GetLogger_LoggingConfigLocked_WriterStillWrites()
        {
            var dir = Path.Combine(Path.GetTempPath(), "dltlock" + Guid.NewGuid().ToString("N").Substring(0, 8), "config");
            Directory.CreateDirectory(Path.Combine(dir, "default"));
            File.WriteAllText(Path.Combine(dir, "default", "default_linux.cfg"), "disable-cappcentral-discovery=true\n");
            File.WriteAllText(Path.Combine(dir, "default", "logging-config.json"), "[]");
            // Held open by another handle (an editor, a copy) while the logger starts; Config and
            // the logger are process-wide, so they start afresh in a domain of their own
            var domain = AppDomain.CreateDomain("locked" + Guid.NewGuid(), null, AppDomain.CurrentDomain.SetupInformation);
            // DoCallBack takes a static method with no arguments, so the folder path travels as
            // domain data.
            domain.SetData("dir", dir);
            // FileShare.None keeps every other handle, even a read-only one, from opening the
            // config while the callback runs.
            using (new FileStream(Path.Combine(dir, "default", "logging-config.json"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                domain.DoCallBack(LogWithoutFlush);
            // Runs after the handle closes, since the locked file couldn't be deleted before.
            try { Directory.Delete(Path.GetDirectoryName(dir), true); } catch { }

            // The count comes back as data from the other domain; exactly one line means the
            // logger wrote despite the unreadable config.
            Assert.Equal(1, domain.GetData("lines"));
        }

        private static void LogWithoutFlush()
        {
            Config.InitConfig("DraleLio_Tests", "1.0.0", "tester", (string)AppDomain.CurrentDomain.GetData("dir"), new string[0], null, true);
            var log = Logger.GetLogger("t-locked");
            log.LogInfo("written");
            // The line is expected in the file named after the application, not one named after
            // the channel.
            var path = Path.Combine(log.Directory, "dralelio_tests.log");
            int Lines() => File.Exists(path) ? File.ReadAllLines(path).Count(l => l.EndsWith("message=written")) : 0;
            // No Flush here; this waits up to 30 × 100 ms, about 3 seconds, for the line to
            // appear.
            for (var i = 0; i < 30 && Lines() == 0; i++)
                Thread.Sleep(100);
            AppDomain.CurrentDomain.SetData("lines", Lines());
        }

        private static HttpListener StartCentralLog(BlockingCollection<string> posted, int replyDelayMillis = 0)
        {
            // Each request becomes "path body", e.g. "/log " followed by the posted line; the
            // optional delay holds each reply to test that Flush waits.
            var listener = new HttpListener();
            listener.Prefixes.Add("http://127.0.0.1:" + TestConfig.CentralLogPort + "/");
            listener.Start();
            new Thread(() =>
            {
                // Closing the listener in a test's finally makes GetContext throw, and the empty
                // catch ends this background thread.
                try
                {
                    while (true)
                    {
                        var context = listener.GetContext();
                        Thread.Sleep(replyDelayMillis);
                        using (var reader = new StreamReader(context.Request.InputStream))
                            posted.Add(context.Request.Url.AbsolutePath + " " + reader.ReadToEnd());
                        context.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        [Fact]
        public void Log_PostsLinesToCentralLogUrl_ExceptLocalOnly()
        {
            var posted = new BlockingCollection<string>();
            var listener = StartCentralLog(posted);
            try
            {
                var marker = Guid.NewGuid().ToString("N");
                var log = Logger.GetLogger("t-central");
                // Both local-only forms, the flag and the "[local_only]" prefix, still write to
                // the file but are not posted.
                log.LogInfo("local " + marker, localOnly: true);
                log.LogInfo("[local_only] " + marker);
                log.LogInfo("central " + marker);
                log.LogError("central error " + marker);
                log.Flush();

                // Each Take gives up after 10 seconds by throwing, so a missing post fails the
                // test instead of hanging.
                var received = new[] { posted.Take(new CancellationTokenSource(10000).Token), posted.Take(new CancellationTokenSource(10000).Token) };
                var fileLines = File.ReadAllLines(Path.Combine(log.Directory, "t-central.log")).Where(l => l.Contains(marker)).ToArray();
                Assert.Equal(4, fileLines.Length);
                // The last two file lines are the posted ones; sorting puts the Info post first
                // (false sorts before true), so arrival order doesn't matter.
                Assert.Equal(fileLines.Skip(2).Select(l => "/log " + l), received.OrderBy(r => r.Contains("level=Error")));
                // No third post arrived, so neither local-only message was sent.
                Assert.Empty(posted);
            }
            finally
            {
                listener.Close();
            }
        }

        [Fact]
        public void Flush_WaitsForCentralLogPosts()
        {
            var posted = new BlockingCollection<string>();
            var listener = StartCentralLog(posted, 300);
            try
            {
                var marker = Guid.NewGuid().ToString("N");
                var log = Logger.GetLogger("t-central");
                log.LogInfo("one " + marker);
                log.LogInfo("two " + marker);
                log.Flush();

                // Counted right after Flush with no waiting, so Flush must have waited for both
                // posts, each held 300 ms by the listener.
                Assert.Equal(2, posted.Count(p => p.Contains(marker)));
            }
            finally
            {
                listener.Close();
            }
        }
    }
}
