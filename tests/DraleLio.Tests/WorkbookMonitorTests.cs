/*
 * Tests the workbook monitor at two levels. WorkbookSchedule's open, close and wake rules are
 * checked directly on fixed or current dates. MonitorRun lays out an install under a temporary
 * root and launches WorkbookMonitor.exe under mono with its own HOME and speech input file. It
 * then polls for what the launched EXCEL.EXE recorded and for the handshake CSV. The voice test
 * drives VoiceEvent inside the test process through SPEECH_INPUT_FILE, and resets that
 * process-wide state afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using DraleLio.TelneTec.WorkbookMonitor;
using Xunit;

namespace DraleLio.Tests
{
	public class WorkbookMonitorTests
	{
		/// <summary>
		/// Parses minute-precision times in the invariant culture, so "2026-12-11 23:30" means 11
		/// Dec 2026 at 23:30 whatever the machine locale.
		/// </summary>
		private static DateTime At(string time) => DateTime.ParseExact(time, "yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);

		/// <summary>
		/// An empty string maps to DateTime.MinValue, used here for an unset open or close time;
		/// any other time lands on 1 Jan 2000, so only its clock part matters.
		/// </summary>
		private static DateTime TimeOfDay(string hhmm) => hhmm == "" ? DateTime.MinValue : At("2000-01-01 " + hhmm);

		/// <summary>pausedUntil: null = not paused, "" = paused with no resume time. 11 Dec 2026 is a Friday.</summary>
		private static WorkbookSchedule Schedule(string open, string close, string days = "", string holiday = "", string pausedUntil = null) => new WorkbookSchedule
		{
			OpenTime = TimeOfDay(open),
			CloseTime = TimeOfDay(close),
			Days = days == "" ? null : days.Split(',').Select(int.Parse).ToArray(),
			Holidays = holiday == "" ? null : new[] { At(holiday + " 00:00") },
			Paused = pausedUntil != null,
			AutoResumeTime = string.IsNullOrEmpty(pausedUntil) ? DateTime.MinValue : At(pausedUntil)
		};

		/// <summary>
		/// A 22:00–02:00 window wraps midnight: Friday 23:30 and Saturday 01:00 open, while 21:30
		/// and 02:30 do not. With no close time only the 08:00 check opens. A Mon–Fri list rejects
		/// Saturday 12 Dec, and a holiday on the day blocks opening. A pause until 12:00 blocks
		/// 11:00 but not 12:30, and a pause with no resume time blocks it.
		/// </summary>
		[Theory]
		[InlineData("22:00", "02:00", "", "", null, "2026-12-11 23:30", true)]
		[InlineData("22:00", "02:00", "", "", null, "2026-12-12 01:00", true)]
		[InlineData("22:00", "02:00", "", "", null, "2026-12-11 21:30", false)]
		[InlineData("22:00", "02:00", "", "", null, "2026-12-12 02:30", false)]
		[InlineData("08:00", "", "", "", null, "2026-12-11 08:00", true)]
		[InlineData("08:00", "", "", "", null, "2026-12-11 09:00", false)]
		[InlineData("08:00", "18:00", "1,2,3,4,5", "", null, "2026-12-11 09:00", true)]
		[InlineData("08:00", "18:00", "1,2,3,4,5", "", null, "2026-12-12 09:00", false)]
		[InlineData("08:00", "18:00", "", "2026-12-11", null, "2026-12-11 09:00", false)]
		[InlineData("08:00", "18:00", "", "", "2026-12-11 12:00", "2026-12-11 11:00", false)]
		[InlineData("08:00", "18:00", "", "", "2026-12-11 12:00", "2026-12-11 12:30", true)]
		[InlineData("08:00", "18:00", "", "", "", "2026-12-11 12:30", false)]
		public void OpenIfNotUp_FollowsWindowDaysHolidaysAndPause(string open, string close, string days, string holiday, string pausedUntil, string now, bool expected)
		{
			// The previous check is passed as one minute before now, so each case is a single
			// minute-long step ending at the tested time.
			Assert.Equal(expected, Schedule(open, close, days, holiday, pausedUntil).OpenIfNotUp(At(now), At(now).AddMinutes(-1)));
		}

		/// <summary>
		/// Going from 17:59 to 18:00 on Friday crosses the close time. Going from 18:00 to 18:01
		/// starts at the close time and does not. The same crossing on Saturday falls outside days
		/// 1–5.
		/// </summary>
		[Theory]
		[InlineData("2026-12-11 17:59", "2026-12-11 18:00", true)]
		[InlineData("2026-12-11 18:00", "2026-12-11 18:01", false)]
		[InlineData("2026-12-12 17:59", "2026-12-12 18:00", false)]
		public void CloseIfUp_FiresOnlyOnTheCheckCrossingCloseTimeOnAScheduledDay(string lastCheck, string now, bool expected)
		{
			Assert.Equal(expected, Schedule("08:00", "18:00", "1,2,3,4,5").CloseIfUp(At(now), At(lastCheck)));
		}

		[Fact]
		public void GetWakeTime_IsHalfAMinuteBeforeTheNextOpenOrResume_SkippingQuietDays()
		{
			// GetWakeTime takes no clock argument, so the expected values are built from the real
			// current time.
			var now = DateTime.Now;
			// Seconds are dropped and two hours added, so the HH:mm open time lies ahead of now;
			// near midnight it falls on the next day, e.g. 23:10:45 gives 01:10 tomorrow.
			var open = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0).AddHours(2);
			// Maps DayOfWeek onto 1 = Monday through 7 = Sunday, matching the Mon–Fri list
			// "1,2,3,4,5" above.
			var openDay = (int)open.DayOfWeek == 0 ? 7 : (int)open.DayOfWeek;
			// This is the day after the open day, wrapping 7 to 1; allowing only that day pushes
			// the expected wake a full day later.
			var nextDay = openDay % 7 + 1;
			var resume = now.AddHours(1);

			Assert.Equal(open.AddSeconds(-30), Schedule(open.ToString("HH:mm"), "").GetWakeTime());
			Assert.Equal(open.AddDays(1).AddSeconds(-30), Schedule(open.ToString("HH:mm"), "", nextDay.ToString()).GetWakeTime());
			Assert.Equal(resume.AddSeconds(-30), new WorkbookSchedule { Paused = true, AutoResumeTime = resume }.GetWakeTime());
			// When paused without a resume time, even a daily 08:00 open yields no wake time,
			// which shows as DateTime.MaxValue.
			Assert.Equal(DateTime.MaxValue, Schedule("08:00", "", pausedUntil: "").GetWakeTime());
		}

		[Fact]
		public void OpenTimeCome_StartsExcelOnTheWorkbook_AndWritesTheAddinHandshakeFile()
		{
			var now = DateTime.Now;
			// The open time is one minute past and the close half an hour ahead, both in the
			// sortable "s" format, so the monitor's first check falls inside the window.
			using (var run = new MonitorRun($"\"OpenTime\": \"{now.AddMinutes(-1):s}\", \"CloseTime\": \"{now.AddMinutes(30):s}\""))
			{
				// Blocks until the launched EXCEL.EXE records the /e /x switches and the workbook
				// path, joined by a bar.
				run.WaitFor(run.ExcelRecord, "/e /x|" + run.Book);
				// Read only after the launch is seen; the CSV must begin with the workbook path
				// and the flag fields shown.
				Assert.StartsWith(run.Book + "|False|False|True|0|False|", run.HandshakeFile());
			}
		}

		[Fact]
		public void VoiceShortcutHeard_OpensItsWorkbook()
		{
			// The [75%] suffix sets the recognition threshold; the second argument is the line
			// written to heard.txt for the monitor to read.
			using (var run = new MonitorRun("\"VoiceShortcut\": \"OPEN BOOK ONE [75%]\"", "OPEN BOOK ONE"))
			{
				run.WaitFor(run.ExcelRecord, "/e /x|" + run.Book);
				Assert.StartsWith(run.Book + "|", run.HandshakeFile());
			}
		}

		[Fact]
		public void VoiceShortcutOptions_HoldAfterTheEngineReset()
		{
			TestConfig.Init(); // VoiceEvent starts the process-wide logger
			var heard = Path.GetTempFileName();
			var opened = 0;
			var schedules = new List<WorkbookSchedule> { new WorkbookSchedule { WorkbookName = "Book1.xlsx", VoiceShortcut = "OPEN BOOK ONE [95%]" } };
			// Set in this process because VoiceEvent runs here rather than in a spawned monitor.
			Environment.SetEnvironmentVariable("SPEECH_INPUT_FILE", heard);
			try
			{
				// Interlocked keeps the count exact if the callback runs off the test thread while
				// the loop below reads it.
				VoiceEvent.SetShortcuts(schedules, (wbs, viaShortcut) => Interlocked.Increment(ref opened));
				// What the three-hourly reset does with the list it kept
				VoiceEvent.ClearEngine();
				VoiceEvent.SetShortcuts(schedules, (wbs, viaShortcut) => Interlocked.Increment(ref opened));
				// Heard with a confidence of 13/14: under the 95% threshold, over the default 80%
				File.AppendAllText(heard, "OPEN BOOK ONES\nOPEN BOOK ONE\n");
				var sw = Stopwatch.StartNew();
				// Polls for up to ten seconds for a first open.
				while (opened == 0 && sw.ElapsedMilliseconds < 10000)
					Thread.Sleep(100);
				// One more second lets any later open also be counted, so the assert checks for
				// exactly one open rather than at least one.
				Thread.Sleep(1000);
				Assert.Equal(1, opened);
			}
			finally
			{
				// Clears the engine and the variable so later tests do not start with this
				// shortcut or input file.
				VoiceEvent.ClearEngine();
				Environment.SetEnvironmentVariable("SPEECH_INPUT_FILE", null);
				File.Delete(heard);
			}
		}

		/// <summary>
		/// The monitor laid out in a temporary root with one schedule for root/workbooks/Book1.xlsx in
		/// the Excel stand-in, its own HOME (local app data and Mono's registry, where the add-in is
		/// registered) and root/heard.txt as the speech stand-in's input.
		/// </summary>
		private sealed class MonitorRun : IDisposable
		{
			/// <summary>
			/// Eight hex characters of a new GUID give each run its own root, so concurrent or
			/// leftover runs do not share files.
			/// </summary>
			private readonly string _root = Path.Combine(Path.GetTempPath(), "dltwbm" + Guid.NewGuid().ToString("N").Substring(0, 8));
			private readonly Process _proc;

			public string Book => Path.Combine(_root, "workbooks", "Book1.xlsx");
			private string Home => Path.Combine(_root, "home");
			private string AppDir => Path.Combine(_root, "workbookmonitor");
			private string LogFile => Path.Combine(AppDir, "config", "logs", "dralelio_workbookmonitor", "dralelio_workbookmonitor.log");

			public MonitorRun(string scheduleFields, string heard = "")
			{
				// The test build output, which holds WorkbookMonitor.exe, its DLLs and the stubs
				// folder.
				var buildDir = AppDomain.CurrentDomain.BaseDirectory;
				var excel = Path.Combine(_root, "excel", "EXCEL.EXE");
				var options = Path.Combine(Home, ".mono", "registry", "CurrentUser", "software", "microsoft", "office", "16.0", "excel", "options");
				foreach (var dir in new[] { Path.Combine(AppDir, "config", "default"), Path.GetDirectoryName(excel), Path.GetDirectoryName(Book), options })
					Directory.CreateDirectory(dir);
				// Copies every DLL plus any file whose name contains WorkbookMonitor.exe, which
				// also picks up its .config file.
				foreach (var file in Directory.GetFiles(buildDir).Where(f => f.EndsWith(".dll") || f.Contains("WorkbookMonitor.exe")))
					File.Copy(file, Path.Combine(AppDir, Path.GetFileName(file)));
				File.Copy(Path.Combine(buildDir, "stubs", "EXCEL.EXE"), excel);
				File.WriteAllText(Book, "");
				File.WriteAllText(Path.Combine(_root, "heard.txt"), heard + "\n");
				File.WriteAllText(Path.Combine(options, "values.xml"), "<values>\n<value name=\"OPEN\" type=\"string\">/R &quot;TelneTec.xll&quot;</value>\n</values>\n");
				File.WriteAllText(Path.Combine(AppDir, "config", "default", "default_linux.cfg"), "disable-cappcentral-discovery=true\n");
				// The caller's fields are spliced in as raw JSON, so they must already be quoted
				// key-value pairs.
				File.WriteAllText(Path.Combine(AppDir, "config", "default", "workbook-schedules.json"),
					$"[{{ \"WorkbookName\": \"{Book}\", \"ExcelAppPath\": \"{excel}\", {scheduleFields} }}]");

				// UseShellExecute must be false for the environment changes below to reach the
				// child process.
				var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDir, "WorkbookMonitor.exe") + "\"") { UseShellExecute = false };
				psi.EnvironmentVariables["HOME"] = Home;
				// Removed so that local app data falls back to HOME/.local/share, where
				// HandshakeFile looks.
				psi.EnvironmentVariables.Remove("XDG_DATA_HOME");
				psi.EnvironmentVariables["SPEECH_INPUT_FILE"] = Path.Combine(_root, "heard.txt");
				_proc = Process.Start(psi);
			}

			/// <summary>The stand-in's record of how it was started and on which workbook.</summary>
			public string ExcelRecord() => ReadIfThere(Path.Combine(_root, "excel", "excel-standin.log"));

			/// <summary>
			/// Single expects exactly one dralelio#*.csv in the LaunchExcel folder and throws if
			/// there are none or several.
			/// </summary>
			public string HandshakeFile() => File.ReadAllText(Directory.GetFiles(Path.Combine(Home, ".local", "share", "DraleLio", "telnetec", "LaunchExcel"), "dralelio#*.csv").Single());

			/// <summary>
			/// Returns an empty string while the file is absent, so WaitFor keeps polling.
			/// </summary>
			private static string ReadIfThere(string path) => File.Exists(path) ? File.ReadAllText(path) : "";

			/// <summary>
			/// Polls read every 200 ms until it contains text, and gives up after 30 seconds with
			/// the monitor's log in the exception message.
			/// </summary>
			public void WaitFor(Func<string> read, string text)
			{
				var sw = Stopwatch.StartNew();
				while (!read().Contains(text))
				{
					if (sw.ElapsedMilliseconds > 30000)
						throw new TimeoutException("No \"" + text + "\"; monitor log:\n" + ReadIfThere(LogFile));
					Thread.Sleep(200);
				}
			}

			public void Dispose()
			{
				// Kill can throw if the monitor has already exited; that is ignored so the rest of
				// the cleanup still runs.
				try { _proc.Kill(); } catch { }
				_proc.Dispose();
				// With its workbook gone, the Excel stand-in ends
				try { Directory.Delete(_root, true); } catch { }
			}
		}
	}
}
