using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using DraleLio.TelneTec.WorkbookMonitor.Properties;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;

namespace DraleLio.TelneTec.WorkbookMonitor
{
	/// <summary>
	/// Reads the schedules from workbook-schedules.json in the config folder beside the program,
	/// sets their voice shortcuts, and once a second opens the workbooks whose schedules say so.
	/// kill.cfg in the config folder ends it.
	/// </summary>
	internal static class Program
	{
		private const string AppName = "DraleLio_WorkbookMonitor";
		private const string AddinAppName = "TelneTec";
		// The channel VoiceEvent logs to, so the program has one log
		private const string LoggerChannel = "workbookmonitor";
		private const string SchedulesFilename = "workbook-schedules.json";
		private const int CheckIntervalMillis = 1000;

		private static void Main(string[] args)
		{
			var version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
			var configDir = Path.Combine(DirectoryOperations.GetCodeDirectory(), "config");
			Config.InitConfig(AppName, version, Environment.UserName, configDir, args, () => Environment.Exit(0), true);
			var logger = Logger.GetLogger(LoggerChannel);
			logger.LogInfo($"Starting {AppName} version {version}: {Resources.File_Description}");

			var schedules = Config.GetConfigArrayFromJsonFile<WorkbookSchedule>(SchedulesFilename)?.ToList() ?? new List<WorkbookSchedule>();
			logger.LogInfo($"{schedules.Count} workbook schedule(s) read from {SchedulesFilename}");
			var starter = new WorkbookCheckerStarter(AddinAppName, logger);
			VoiceEvent.SetShortcuts(schedules, starter.CheckWorkbooks);

			var lastCheck = DateTime.Now;
			while (true)
			{
				Thread.Sleep(CheckIntervalMillis);
				var now = DateTime.Now;
				starter.CheckWorkbooks(schedules.Where(s => s.OpenIfNotUp(now, lastCheck)).ToList(), false);
				lastCheck = now;
			}
		}
	}
}
