/*
 * Holds one workbook's schedule settings and answers time questions about them: whether it should
 * be open now, whether its close time was just crossed, and when to wake next. IsQuietTime blocks
 * all three while paused, on holidays and on days outside Days. The open and close checks take the
 * previous check time, so some fire only on the check that crosses a boundary. ToReportRow
 * flattens the settings into a row whose columns line up with ReportLabels.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Resources;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Windows.Forms;
using DraleLio.Utils.Files;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.TelneTec.WorkbookMonitor
{
	public class WorkbookSchedule
	{
		/// <summary>
		/// Column headers for ToReportRow, matched by position, so a new setting must go in at the
		/// same index in both.
		/// </summary>
		internal static readonly object[] ReportLabels = new object[]
		{
			"Workbook",
			"TopDirectory",
			"MaxWaitMinutes",
			"ReadOnly",
			"StartTime",
			"StopTime",
			"SaveBeforeStop",
			"NotifyByEmail",
			"NotifyByText",
			"Days",
			"Holidays",
			"ManualCalcModeOk",
			"Global",
			"Paused",
			"AutoResumeTime",
			"KeyboardShortcut",
			"VoiceShortcut",
			"RebuildCalcTree",
			"KeepAwake"
		};

		public string WorkbookName { get; set; }
		public string WorkbookTopDir { get; set; }
		public double MaxWaitMinutes { get; set; }
		public bool OpenAsReadonly { get; set; }
		public string[] NotifyEmails { get; set; }
		public string[] NotifyPhoneNumbers { get; set; }
		public DateTime OpenTime { get; set; }
		public DateTime CloseTime { get; set; }
		public bool SaveBeforeClose { get; set; }
		public int[] Days { get; set; }
		public DateTime[] Holidays { get; set; }
		public bool ManualCalcModeOk { get; set; }
		public bool Global { get; set; }
		public bool Paused { get; set; }
		public DateTime AutoResumeTime { get; set; }
		public string ExcelAppPath { get; set; }
		public string KeyboardShortcut { get; set; }
		public string VoiceShortcut { get; set; }
		public bool RebuildCalcTree { get; set; }
		public bool KeepAwake { get; set; }


		public string GetFilePath()
		{
			// A name with a slash or backslash is taken as a full path and returned with forward
			// slashes. A bare name is searched for under WorkbookTopDir, and with no top directory
			// there is no path.
			if (WorkbookName?.Replace("\\", "/").Contains("/") ?? false)
			{
				return WorkbookName.Replace("\\", "/");
			}

			if (string.IsNullOrWhiteSpace(WorkbookTopDir))
			{
				return null;
			}

			return FileOperations.FindFile(WorkbookName, WorkbookTopDir);
		}


		public bool OpenIfNotUp(DateTime currLocalDt, DateTime lastCheckLocalDt)
		{
			if (IsQuietTime(currLocalDt))
			{
				return false;
			}

			// With no open time, or open equal to close, every non-quiet check returns true unless
			// a keyboard or voice shortcut is set.
			if (OpenTime == DateTime.MinValue || OpenTime == CloseTime)
			{
				return KeyboardShortcut.IsNullOrWhitespace() && VoiceShortcut.IsNullOrWhitespace();
			}

			DateTime openDt = new DateTime(
				currLocalDt.Year, currLocalDt.Month, currLocalDt.Day, OpenTime.Hour, OpenTime.Minute, 0, DateTimeKind.Local);

			if (CloseTime == DateTime.MinValue)
			{
				// Without a close time only the check that crosses the open time is true, e.g.
				// open 09:00, last check 08:59, current 09:00.
				return currLocalDt >= openDt && lastCheckLocalDt < openDt;
			}

			DateTime closeDt = new DateTime(
				currLocalDt.Year, currLocalDt.Month, currLocalDt.Day, CloseTime.Hour, CloseTime.Minute, 0, DateTimeKind.Local);

			// A close time at or before the open time means the window runs past midnight, e.g.
			// open 22:00, close 02:00 ends 02:00 the next day; up to that close time the window is
			// the one opened the day before.
			if (closeDt <= openDt)
			{
				if (currLocalDt <= closeDt)
				{
					openDt = openDt.AddDays(-1);
				}
				else
				{
					// Later on the same evening, e.g. 23:00 with open 22:00 and close 02:00, the
					// close moves to 02:00 tomorrow so 23:00 falls inside the window.
					closeDt = closeDt.AddDays(1);
				}
			}

			return currLocalDt >= openDt && currLocalDt <= closeDt;
		}


		public bool CloseIfUp(DateTime currLocalDt, DateTime lastCheckLocalDt)
		{
			if (IsQuietTime(currLocalDt))
			{
				return false;
			}

			if (CloseTime == DateTime.MinValue)
			{
				return false;
			}

			DateTime closeDt = new DateTime(
				currLocalDt.Year, currLocalDt.Month, currLocalDt.Day, CloseTime.Hour, CloseTime.Minute, 0, DateTimeKind.Local);

			// True only for the check whose interval crosses today's close time.
			return currLocalDt >= closeDt && lastCheckLocalDt < closeDt;
		}


		public bool IsQuietTime(DateTime currLocalDt)
		{
			// Days runs from 1 for Monday to 7 for Sunday, and a null or empty Days allows every
			// day. Holidays must be stored at midnight to match, because Contains compares whole
			// DateTime values.
			return Paused && (AutoResumeTime == DateTime.MinValue || AutoResumeTime > currLocalDt) || 
				(Holidays?.Contains(currLocalDt.Date) == true) || ((Days?.Length ?? 0) > 0 && !Days.Contains(GetDayOfWeek(currLocalDt)));
		}


		public DateTime GetWakeTime()
		{
			DateTime now = HighResTimestamp.Now();

			if (Paused)
			{
				// While paused, wake 30 seconds before the resume time but no earlier than now.
				// With no future resume time there is nothing to wait for.
				return AutoResumeTime > now ? DateTimeExtensions.Max(AutoResumeTime.AddSeconds(-30), now) : DateTime.MaxValue;
			}

			if (OpenTime == DateTime.MinValue || OpenTime == CloseTime)
			{
				return KeyboardShortcut.IsNullOrWhitespace() && VoiceShortcut.IsNullOrWhitespace() ? now.AddSeconds(10) : DateTime.MaxValue;
			}

			DateTime openDt = new DateTime(now.Year, now.Month, now.Day, OpenTime.Hour, OpenTime.Minute, 0, DateTimeKind.Local);

			if (openDt < now)
			{
				openDt = openDt.AddDays(1);
			}

			int numTries = 0;

			// Paused was handled above, so only holidays and Days make a day quiet here. The
			// search gives up if 31 candidate days in a row are quiet.
			while (IsQuietTime(openDt))
			{
				numTries++;
				openDt = openDt.AddDays(1);

				if (numTries > 30)
				{
					return DateTime.MaxValue;
				}
			}

			return openDt.AddSeconds(-30);
		}


		private int GetDayOfWeek(DateTime currLocalDt)
		{
			int weekday = (int)currLocalDt.DayOfWeek;
			// DayOfWeek counts Sunday as 0, and mapping it to 7 makes the week run from Monday 1
			// to Sunday 7.
			return (weekday == 0 ? 7 : weekday);
		}


		internal object[] ToReportRow()
		{
			string workbookPath = this.WorkbookTopDir?.Trim().ToLower();
			// Drive and local paths get backslashes, while paths starting with "/" or a URL scheme
			// keep their separators. The trimmed lowercase copy only drives this test.
			if (!string.IsNullOrWhiteSpace(workbookPath) &&
				(!workbookPath.StartsWith("/") && !workbookPath.StartsWith("http:") && !workbookPath.StartsWith("https:") &&
				!workbookPath.StartsWith("ftp:") && !workbookPath.StartsWith("ftps:") && !workbookPath.StartsWith("ftpes:")
				&& !workbookPath.StartsWith("sftp:")))
			{
				workbookPath = this.WorkbookTopDir.Replace("/", "\\");
			}
			else
			{
				workbookPath = this.WorkbookTopDir;
			}

			// Unset times and null lists become empty text, and lists are otherwise joined with
			// commas.
			return new object[]
			{
				this.WorkbookName,
				workbookPath,
				this.MaxWaitMinutes,
				this.OpenAsReadonly,
				this.OpenTime == DateTime.MinValue ? "" : this.OpenTime.ToString("hh:mm tt"),
				this.CloseTime == DateTime.MinValue ? "" : this.CloseTime.ToString("hh:mm tt"),
                this.SaveBeforeClose,
				this.NotifyEmails == null ? "" : string.Join(",", this.NotifyEmails),
				this.NotifyPhoneNumbers == null ? "" : string.Join(",", this.NotifyPhoneNumbers),
				this.Days == null ? "" : string.Join(",", this.Days),
				this.Holidays == null ? "" : string.Join(",", this.Holidays.Select(h => h.ToString("yyyy-MM-dd"))),
				this.ManualCalcModeOk,
				this.Global,
				this.Paused,
				this.AutoResumeTime == DateTime.MinValue ? "" : this.AutoResumeTime.ToString("yyyy-MM-dd hh:mm tt"),
				this.KeyboardShortcut,
				this.VoiceShortcut,
				this.RebuildCalcTree,
				this.KeepAwake
			};
		}
	}
}
