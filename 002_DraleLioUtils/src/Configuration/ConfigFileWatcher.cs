using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Configuration
{
	/// <summary>
	/// Singleton that watches *.cfg and *.json in the config directory. It batches changed file
	/// names into Config.HandleConfigFileChange calls; kill.cfg instead triggers the kill callback.
	/// </summary>
	internal class ConfigFileWatcher
	{
		#region private and internal static variables

		private static ConfigFileWatcher _configFileWatcher;

		/// <summary>
		/// Starts as Config.ConfigDirectory when the type loads; only SetWatchedDir changes it.
		/// </summary>
		private static string _watchedDir = Config.ConfigDirectory;
		private readonly FileSystemWatcher _cfgWatcher;
		private readonly FileSystemWatcher _jsonWatcher;
		private const string KillConfigFilename = "kill.cfg";
		private static Action _killCallback;
		/// <summary>
		/// Keyed by file name, so several changes to one file before a flush give one notification.
		/// Access it under its SyncRoot.
		/// </summary>
		private static readonly Dictionary<string, bool> Updates = new Dictionary<string, bool>();

		private static readonly PauseProcessor _pauseProcessor = new PauseProcessor(NotifyConfigClass, 2 * 1000, 3, true); //Poll on interval or when 3 events registered

		private static readonly object WatcherLockObj = new object();
		private static bool _safeCallbacks;

		#endregion
		
		
		#region constructor

		/// <summary>
		/// If the directory is missing, both watchers stay null and Disable does nothing.
		/// </summary>
		private ConfigFileWatcher(bool enabled = true)
        {
            //If it doesn't exist, can't watch it
            if (!Directory.Exists(_watchedDir))
                return;

            _cfgWatcher = DirectoryOperations.WatchDirectory(_watchedDir, (n, o) => OnConfigFileChange(n),
                "*.cfg", true, null, false, !enabled);
            _jsonWatcher = DirectoryOperations.WatchDirectory(_watchedDir, (n, o) => OnConfigFileChange(n),
                "*.json", true, null, false, !enabled);
		}
		#endregion


		#region internal static methods

		/// <summary>
		/// Only exists since JIT is not active in Singleton...if JIT was online contstructor could have better locking.
		/// NOTE:  That refactoring was made and deemed unnecessary as this would also be thread safe unless
		/// app only called this method before calling Config.Init...snyce it is never made null once constructed there would be no threat of second object or new object creation until after entire shutdown.  Then new object needed.
		/// </summary>
		internal static void StartWatch(Action killCallback, bool safeCallbacks)
		{
			// The unlocked check is a fast path. The check is repeated under the lock so two
			// callers cannot both construct a watcher.
			if (_configFileWatcher != null)
				return;
			
			lock (WatcherLockObj)
			{
				if (_configFileWatcher != null)
					return;

				_safeCallbacks = safeCallbacks;
				_killCallback = killCallback;
				// A leftover kill.cfg is removed up front, and only when there is a callback, so
				// it is not taken as a fresh kill request.
				if (_killCallback != null)
				{
					//Quickly try to delete the kill file if it exists, ignoring any problems (will likely be found later)
					try
					{
						var killFile = Path.Combine(Config.ConfigDirectory, KillConfigFilename);
						if (File.Exists(killFile))
							FileOperations.Delete(killFile);
					}
					catch
					{
						// ignored
					}
				}

				// The processor starts before the watchers exist, so the first file events have a
				// running consumer.
				_pauseProcessor.Start();

                _configFileWatcher = new ConfigFileWatcher();
			}
		}




        internal static void SetWatchedDir(string watchedDir)
        {
			//NOTE:  This does nothing with respect Allowing FileWatching since that is a situation that will look at all file changes, not just host keys
			watchedDir = Config.CreateConfigTopLevelDir(watchedDir);
			lock (WatcherLockObj)
			{
				_watchedDir = watchedDir;
				if (_configFileWatcher != null)
				{
					//A watcher started while its directory was missing has no OS watchers; it counts as enabled
					var enabled = _configFileWatcher._cfgWatcher?.EnableRaisingEvents ?? true;
					var existingWatcher = _configFileWatcher;
					//Disable the current so that it doesn't do straight-up load again to this new directory...this should be slen and not required since the next line will change the OS watcher to new directory which will start new watcher
					existingWatcher.Disable();
					//Make a new instance which will be started if the previous was...this will also update the OS directory watches
					_configFileWatcher = new ConfigFileWatcher(enabled);
					try
					{
						existingWatcher._cfgWatcher.Dispose(); //This removes the OS directory watch for it (also stops it from monitoring at all, which is the point)
					}
					catch
					{
						//Ignore
					}
					try
					{
						existingWatcher._jsonWatcher.Dispose(); //This removes the OS directory watch for it (also stops it from monitoring at all, which is the point)
					}
					catch
					{
						//Ignore
					}
				}
			}
        }
		#endregion


		#region private static methods


		private static void OnConfigFileChange(string fullPath)
		{
			try
			{
				// Linux file names are case-sensitive, so there the name keeps its case.
				var filename = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? Path.GetFileName(fullPath).TryTrim() : Path.GetFileName(fullPath).TryTrim().TryToLower();
				if (string.IsNullOrEmpty(filename))
					return;

				
				//If it is the kill cfg file, we need to do something different than normal
				if (filename == KillConfigFilename && _killCallback != null)
				{
					var dir = Path.GetDirectoryName(fullPath)?.Replace("\\", "/")?.Trim()?.ToLower();
					if (string.IsNullOrWhiteSpace(dir))
						return;
					if (dir.EndsWith("/"))
						dir = dir.Substring(0, dir.Length - 1);
					var configDir = Config.ConfigDirectory.Trim().ToLower().Replace("\\", "/");
					if (string.IsNullOrWhiteSpace(configDir))
						return;
					if (configDir.EndsWith("/"))
						configDir = configDir.Substring(0, configDir.Length - 1);
					// Example: /apps/myapp-v2/config becomes /apps/current/config. A change seen
					// through a versioned path then matches a config directory reached through the
					// Current link.
					if(!dir.Contains("current"))
					 dir = string.Join("/", dir.Split('/').Select(p => p.Contains("-v") ? "current" : p));
					if (!configDir.Contains("current"))
						configDir = string.Join("/", configDir.Split('/').Select(p => p.Contains("-v") ? "current" : p));
					var normalizedFilePath = fullPath.Contains("current") ? fullPath : string.Join("/", fullPath.Replace("\\", "/").Split('/').Select(p => p.Contains("-v") ? "current" : p));
					if (dir == configDir)
					{
						if (File.Exists(fullPath) || File.Exists(normalizedFilePath))
						{
							//Do not delete it since it may not be completely written yet...simply call back the app so it can trigger the kill - its job to delete and to check for open files/other indication that the app may not be able to stone immediately
							Task.Run(() => _killCallback()).ConfigureAwait(false);
							return;
						}
					}
				}

				//Record that this file has changed
				lock (((System.Collections.ICollection)Updates).SyncRoot)
					Updates[filename] = false;

				_pauseProcessor.RegisterEvent();
			}
			catch (Exception e)
			{
				//Confirmed this happens since directories could be removed before we finish processsing the change
				if (_safeCallbacks || e?.Message?.ToLower().Contains("could not find a part of the path") == true)
					return;
				throw;
			}
		}

		private static void NotifyConfigClass()
		{
			if (Updates.Count <= 0)
				return;

			//Copy values under lock to avoid collection modified error while we do callbacks
			var updates = Updates.CopyAndClearThreadSafe();
			var keys = updates.Keys.ToArray();
			foreach (var filename in keys)
			{
                //Pass this along to the Config.cs class - it will filter based on whether the filename is in the current 
				//config that it manages or not
                try
                {
					 Config.HandleConfigFileChange(filename);
				}
				catch
				{
					// With safeCallbacks set, one failing file does not stop the rest of the
					// batch.
					if (!_safeCallbacks)
						throw;
				}
			}
		}

		private void Disable()
		{
			if (_cfgWatcher == null)
				return;
			// Both watchers are created together, so checking one for null covers both.
			_cfgWatcher.EnableRaisingEvents = false; //Just make sure no more callbacks happen until we create the new watcher
			_jsonWatcher.EnableRaisingEvents = false; //Just make sure no more callbacks happen until we create the new watcher
		}
		#endregion
	}
}
