using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Configuration
{
	/// <summary>
	/// Downloads app code updates and installs them. An install copies the code into a new
	/// versioned directory beside the old ones and repoints the Current link, instead of
	/// overwriting files in place.
	/// </summary>
	public class AppUpdater : UpdateDownloader
	{
		private readonly List<CappCentralEndpoint> _entityEndpoints;
		private string _configKeyOverride;


		/// <summary>
		/// ToList copies the sequence, so later changes to the caller's collection do not affect
		/// which endpoints are tried.
		/// </summary>
		public AppUpdater(IEnumerable<CappCentralEndpoint> entityEndpoints, string configKeyOverride)
		{
			_entityEndpoints = entityEndpoints.ToList();
			_configKeyOverride = configKeyOverride;
		}


		/// <summary>
		/// Never throws: failures go into FailureException and LogMessages. When TopTempDir is left
		/// null, nothing was downloaded and there is nothing to install.
		/// </summary>
		public UpdateDownloadResult DownloadAppUpdate(string codeDir, string appNameOverride = null,
			string versionOverride = null, bool returnIndicationOnly = false)
		{
			var toLog = new List<string>();
			var result = new UpdateDownloadResult();
			string tempDir = null;
			try
			{
				// GetCurrentDir returns null when no Current link is found. Mapping that to empty
				// lets the dev check below run before the blank-path exception is thrown.
				var appDir = GetCurrentDir(codeDir)?.Replace("\\", "/") ?? string.Empty;
				var appDirLower = appDir.ToLower();
				// Backslashes were turned into slashes and the path lowercased, so bin/Debug and
				// bin/Release builds are skipped on any OS.
				if (appDirLower.Contains("/bin/"))
					if (appDirLower.Contains("/debug") || appDirLower.Contains("/release"))
					{
						toLog.Add("Exiting app update since in dev");
						result.LogMessages = toLog.ToArray();
						return result;
					}
				if (string.IsNullOrWhiteSpace(appDir))
					throw new Exception("Unable to locate current symbolic link for app");

				
				//Get the config and any prior backup
				var cappCentralConfig = result.CappCentralConfig = GetAndBackupCappCentralConfig(toLog, out var cappCentralConfigPath);
				result.CappCentralConfigPath = cappCentralConfigPath;

				// Without a CappCentral config the attempt ends here with UpdateAvailable still
				// false.
				if(cappCentralConfig == null)
				{
					result.LogMessages = toLog.ToArray();
					return result;
				}

				//Generate the ID if needed
				if (cappCentralConfig.appId.IsNullOrWhitespace())
				{
					var writeConfig = false;
					//Don't think it is worth actually writing the ID back to disk - This does give us somethign to use for looking for updates now.
					try
					{
						// The ID is a hash of the app files, so an app with no stored ID still
						// sends a value that changes only when its files change.
						cappCentralConfig.appId = DirectoryOperations.GetMD5HashAsBase64String(appDir, IgnorePatterns);
						toLog.Add($"Generated app ID from app files; ID = {cappCentralConfig.appId}");
					}
					catch (Exception e)
					{
						toLog.Add($"Problem generating app ID from app files: {e?.Message}");
					}

					if (writeConfig)
						try
						{
							WriteUpdatedCappCentralConfig(cappCentralConfig, cappCentralConfigPath, toLog);
						}
						catch (Exception e)
						{
							toLog.Add($"Problem writing CappCentral config file after generating app ID: {e?.Message}");
						}
				}

				//Make a request
				var configKey = string.IsNullOrWhiteSpace(_configKeyOverride) ? cappCentralConfig.configKey : _configKeyOverride;
				// Blank overrides become null, so whitespace is never sent as an app name or
				// version.
				appNameOverride = appNameOverride.IsNullOrWhitespace() ? null : appNameOverride.Trim();
				versionOverride = versionOverride.IsNullOrWhitespace() ? null : versionOverride.Trim();

				//Build the messages
				var body = GetMessageBody<GetAppRequestMessage>(configKey, cappCentralConfig.appId, appNameOverride, versionOverride);
				if (returnIndicationOnly)
				{
					body.ReturnLatestIdOnly = true;
				}

				//Get the update
				var endpointReturn = new GoodEndpointAndErrorReturn();
				// Indication-only checks give up after 30 seconds and full downloads after 180
				// seconds. failFast is always false for app updates.
				var response = TryGetUpdate<GetAppResponseMessage, GetAppRequestMessage>(ConfigMessageType.GetAppRequest, cappCentralConfig, _entityEndpoints, body, toLog, false, returnIndicationOnly ? 30000 /* 30 sec for indication only */ : 180000 /* 3 min otherwise */, !Config.CappCentralDiscoveryOn, endpointReturn);

				result.FailureException = endpointReturn.RequestException;

				// An update counts as available only when the server returns a non-blank ID that
				// differs from the local one.
				result.UpdateAvailable = response != null && response.Id.IsNotWhite() && response.Id != cappCentralConfig.appId;

				if (returnIndicationOnly)
				{
					result.LogMessages = toLog.ToArray();
					return result;
				}

				// && binds tighter than ||, so this stops when there is no response, or when both
				// payload forms are empty.
				if (response == null || (response.GZippedDir?.Length ?? 0) == 0 && (response.GZippedDirBase64?.Length ?? 0) == 0)
				{
					//Update the ID on the configuration if we got a response so we don't keep hitting other endpoints during this pull
					WriteUpdatedCappCentralConfig(cappCentralConfig, cappCentralConfigPath, toLog);

					result.LogMessages = toLog.ToArray();
					return result;
				}

				//Update the config with the new Id so that future checks don't trigger more updates
				cappCentralConfig.appId = response.Id ?? cappCentralConfig.appId;

				//Extract the response to a Temp dir
				tempDir = result.TopTempDir = ExtractToTempDir(response);
				// Example: if the archive holds tmp/x/app-v2 and tmp/x/app-v2/lib/tool-v1, the
				// shorter path tmp/x/app-v2 is taken.
				var tempVersionedDir = result.TempVersionedDir = Directory.GetDirectories(tempDir, "*-v*", SearchOption.AllDirectories).OrderBy(d => d.Length).FirstOrDefault(); //Take the shortest directory with the -v* match
				if (tempVersionedDir == null)
					throw new Exception("Unable to locate versioned app directory in update");

				//Then copy the entity.cfg file from the current configuration appDir/config/default directory so it doesn't lose it...if this is in a host directory, it is ignored since tat entity.cfg needs to eb in the configuration
				var tempConfig = Path.Combine(tempVersionedDir, "config");
				var tempConfigDefaultDir = Path.Combine(tempConfig, "default");

				// config/default/entity.cfg is preferred; otherwise the first entity.cfg found
				// under the config directory is used. When neither exists, the update continues
				// without it.
				string entityCfgPath = Path.Combine(Config.ConfigDirectory, "default", "entity.cfg");
				if(!File.Exists(entityCfgPath))
				{
					entityCfgPath = FileOperations.FindFile("entity.cfg", Config.ConfigDirectory);
				}
				if (File.Exists(entityCfgPath))
				{
					var appDefaultConfigDir = Path.GetDirectoryName(entityCfgPath);
					if (appDefaultConfigDir != null)
					{
						CopyFile("entity.cfg", appDefaultConfigDir, tempConfigDefaultDir, false, false);
					}
				}

                //Then copy the host files over...this shouldn't update any host files so it should stay intact
                var tempConfigHostDir = Path.Combine(tempConfig, "host");
				// Order matters: the copy from the host directory runs after the top-level copy
				// into the same target.
				var appHostDir = Path.Combine(Config.ConfigDirectory, "host");
                //Checking parent 2 times and appHost makes it possible to override the host file at the parent level!  Or at least should make it so it is possible soon.
                CopyFile(CappCentralCfgFilename, Config.ConfigDirectory, tempConfigHostDir, true, true);
                CopyFile(CappCentralCfgFilename, appHostDir, tempConfigHostDir, true, true);
				CopyFile("localhost.cfg", appHostDir, tempConfigHostDir, true, true);
				

				result.LogMessages = toLog.ToArray();
				return result;
			}
			catch (Exception e)
			{
				// On failure only the extracted temp directory is removed; the CappCentral config
				// is not written.
				result.FailureException = e;
				toLog.Add($"Problem updating app: {e.Message}");

				//Delete the temp dir
				if (tempDir != null && Directory.Exists(tempDir))
					try
					{
						DirectoryOperations.Delete(tempDir, true);
					}
					catch (Exception e2)
					{
						toLog.Add("Unable to delete temp dir during app update: " + e2.Message);
					}

				result.LogMessages = toLog.ToArray();
				return result;
			}
		}




		/// <summary>
		/// Install the updates using teh provided download details.  This installs as a new directory, then updates the current symbolic link.
		/// </summary>
		public bool InstallAppUpdate(string codeDir, UpdateDownloadResult downloadDetails, out string[] logMessages)
		{
			var toLog = new List<string>();
			try
			{
				//Get the parent dir and make a new directory with the name of the tempVersionedDir leaf

				var appDir = GetCurrentDir(codeDir)?.Replace("\\", "/") ?? string.Empty;

				var codeBaseDir = Directory.GetParent(appDir);
				var newVersionedDir = downloadDetails.TempVersionedDir;
				// The install directory takes the leaf name of the versioned temp dir. Example:
				// tmp/x/app-v3 becomes app-v3 beside the directory that holds Current.
				var installDir = Path.Combine(codeBaseDir.FullName, newVersionedDir.Split(Path.DirectorySeparatorChar).Last());

				//If that dir already exists in the parent, add a number at the end until it does not
				var newDirBase = installDir;
				var suffixNumber = 1;
				// Example: if app-v3 exists, try app-v3_1, then app-v3_2, and so on, so an
				// existing version directory is never overwritten.
				while(Directory.Exists(installDir))
				{
					installDir = newDirBase + "_" + suffixNumber;
					suffixNumber++;
				}

				//Now copy these files
				DirectoryOperations.CopyFiles(newVersionedDir, installDir, true, false, 120);

				//Delete the temp
				try
				{
					DirectoryOperations.Delete(newVersionedDir, true);
				}
				catch (Exception e)
				{
					toLog.Add("Unable to delete temp versioned dir during app install: " + e.Message);
				}

				try
				{
					DirectoryOperations.Delete(downloadDetails.TopTempDir, true); //To be safe, delete entire TopTemp
				}
				catch (Exception e)
				{
					toLog.Add("Unable to delete temp dir during app install: " + e.Message);
				}



				//Update the symbolic link to the new versioned folder
				DirectoryOperations.CreateLink(appDir, installDir, true);

				//Now, make sure we update the CappCentral.cfg file with the new ID
				var cappCentralConfig = downloadDetails.CappCentralConfig;
				toLog.Add($"Updated app to id = {cappCentralConfig.appId}; new version dir is {installDir}");
				// Clearing configId makes the next config check regenerate it from the files that
				// are then on disk.
				cappCentralConfig.configId = null; //Start new with each app id for spot checking in new mode
				WriteUpdatedCappCentralConfig(cappCentralConfig, downloadDetails.CappCentralConfigPath, toLog);


				logMessages = toLog.ToArray();
				return true;
			}
			catch (Exception e)
			{
				toLog.Add("Problem installing app update: " + e.Message);

				//Delete the temp dir
				try
				{
					DirectoryOperations.Delete(downloadDetails.TopTempDir, true);
				}
				catch (Exception e2)
				{
					toLog.Add("Unable to delete temp dir after error during app install: " + e2.Message);
				}

				logMessages = toLog.ToArray();
				return false;
			}
		}


		/// <summary>
		/// Walks up from codeDir and checks each ancestor's subdirectories for a Current link.
		/// Example: from /apps/Current/bin, /apps/Current holds none, then /apps yields
		/// /apps/Current. Returns null once the root is passed.
		/// </summary>
		private string GetCurrentDir(string codeDir)
		{
			var checkDir = codeDir;
			if (string.IsNullOrWhiteSpace(codeDir))
				checkDir = DirectoryOperations.GetCodeDirectory(); //If no code directory, then use code dir

			//Go up parent to parent until we find a "Current" directory at that level...so we end up on the parent level of the entity and look for the last known dir being current.
			while (true)
			{
				var parent = Directory.GetParent(checkDir);
				if (parent == null)
					break;

				var currentDir = Directory.GetDirectories(parent.FullName).FirstOrDefault(IsCurrentDir);
				if (!string.IsNullOrWhiteSpace(currentDir))
					return currentDir;

				checkDir = parent.FullName;
			}

			//Unable to locate an 'current' dir that is a directory, real, OR a link as needed.
			return null;
		}

		/// <summary>
		/// The name must end in Current (case-insensitive) and be a reparse point or a junction, so
		/// a plain folder named Current is rejected. Errors reading attributes fall through to the
		/// junction check.
		/// </summary>
		private bool IsCurrentDir(string dir)
		{
			//Only accept it as a hit if it is a valid junction point or directory link to another (not a real Current)
			string trimmed;
			if (string.IsNullOrWhiteSpace(dir) || !(trimmed = DirectoryOperations.AddPathSeparatorIfMissing(dir.Trim())).EndsWith($"Current{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase))
				return false;

			try
			{
				var info = new FileInfo(trimmed);
				if (info?.Attributes.HasFlag(FileAttributes.ReparsePoint) == true)
					return true;
			}
			catch
			{
				//ignored
			}

			//See if the junction point is valid
			return JunctionPoints.Exists(trimmed);
		}
	}

}
