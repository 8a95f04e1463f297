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
	/// Config counterpart of AppUpdater. It replaces the contents of the config directory in place,
	/// after archiving the old contents.
	/// </summary>
	public class ConfigUpdater : UpdateDownloader
	{
		private readonly List<CappCentralEndpoint> _entityEndpoints;
		private string _configKeyOverride;
		

		public ConfigUpdater(IEnumerable<CappCentralEndpoint> entityEndpoints, string configKeyOverride)
		{
			_entityEndpoints = entityEndpoints.ToList();
			_configKeyOverride = configKeyOverride;
		}


		/// <summary>
		/// failFast and timeoutMillis go straight to TryGetUpdate. Like the app download, this
		/// never throws.
		/// </summary>
		public UpdateDownloadResult DownloadConfigUpdate(bool failFast, int timeoutMillis, string appNameOverride = null,
			string versionOverride = null, bool returnIndicationOnly = false)
		{
			var toLog = new List<string>();
			var result = new UpdateDownloadResult();
			string tempDir = null;
			try
			{
				var configDir = Config.ConfigDirectory?.Replace("\\", "/") ?? string.Empty;
				var configDirLower = configDir.ToLower();
				if (configDirLower.Contains("/bin/"))
					if (configDirLower.Contains("/debug") || configDirLower.Contains("/release"))
					{
						toLog.Add("Exiting config update since in dev");
						result.LogMessages = toLog.ToArray();
						return result;
					}

				//Get the config and any prior backup
				var cappCentralConfig = result.CappCentralConfig = GetAndBackupCappCentralConfig(toLog, out var cappCentralConfigPath);
				result.CappCentralConfigPath = cappCentralConfigPath;

				if(cappCentralConfig == null)
				{
					result.LogMessages = toLog.ToArray();
					return result;
				}

				//Generate the ID if needed
				if (cappCentralConfig.configId.IsNullOrWhitespace())
				{
					var writeConfig = false;
					try
					{
						cappCentralConfig.configId = DirectoryOperations.GetMD5HashAsBase64String(configDir, IgnorePatterns);
						// The file is written only when the hash is non-blank, so a failed hash
						// leaves the stored config alone.
						writeConfig = cappCentralConfig.configId.IsNotWhite();
						toLog.Add($"Generated config ID from config files; ID = {cappCentralConfig.configId}");
					}
					catch (Exception e)
					{
						toLog.Add($"Problem generating config ID from config files: {e?.Message}");
					}

                    if (writeConfig)
						try
						{
							WriteUpdatedCappCentralConfig(cappCentralConfig, cappCentralConfigPath, toLog);
						}
						catch (Exception e)
						{
							toLog.Add($"Problem writing CappCentral config file after generating config ID: {e?.Message}");
						}
				}

				//Make a request
				var configKey = string.IsNullOrWhiteSpace(_configKeyOverride) ? cappCentralConfig.configKey : _configKeyOverride;
				appNameOverride = appNameOverride.IsNullOrWhitespace() ? null : appNameOverride.Trim();
				versionOverride = versionOverride.IsNullOrWhitespace() ? null : versionOverride.Trim();

				//Build the messages
				var body = GetMessageBody<GetConfigRequestMessage>(configKey, cappCentralConfig.configId, appNameOverride, versionOverride);
				if (returnIndicationOnly)
				{
					body.ReturnLatestIdOnly = true;
				}

				//Get the update
				var endpointReturn = new GoodEndpointAndErrorReturn();
				var response = TryGetUpdate<GetConfigResponseMessage, GetConfigRequestMessage>(ConfigMessageType.GetConfigRequest, cappCentralConfig, _entityEndpoints, body, toLog, failFast, timeoutMillis, !Config.CappCentralDiscoveryOn, endpointReturn);

				result.FailureException = endpointReturn.RequestException;

				result.UpdateAvailable = response != null && response.Id.IsNotWhite() && response.Id != cappCentralConfig.configId;

				if (returnIndicationOnly)
				{
					result.LogMessages = toLog.ToArray();
					return result;
				}

				if (response == null || (response.GZippedDir?.Length ?? 0) == 0 && (response.GZippedDirBase64?.Length ?? 0) == 0)
				{
					//Update the ID on the configuration if we got a response so we don't keep hitting other endpoints during this pull
					WriteUpdatedCappCentralConfig(cappCentralConfig, cappCentralConfigPath, toLog);

					result.LogMessages = toLog.ToArray();
					return result;
				}

				//Update the config with the new Id so that future checks don't trigger more updates
				cappCentralConfig.configId = response.Id ?? cappCentralConfig.configId;

				//Extract the response to a Temp dir
				tempDir = result.TopTempDir = ExtractToTempDir(response);

				//Then copy the entity.cfg file from the current configuration default directory so it doesn't lose it...if this is in a host directory, it is ignored since tat entity.cfg needs to eb in the configuration
				CopyFile("entity.cfg", Path.Combine(configDir, "default"), Path.Combine(tempDir, "default"), false, false);
				
				//Then copy the host files over...this shouldn't update any host files so it should stay intact
				var tempHostDir = Path.Combine(tempDir, "host");
				//Checking parent 2 times and appHost makes it possible to override the host file at the parent level!  Or at least should make it so it is possible soon.
				CopyFile(CappCentralCfgFilename, configDir, tempHostDir, false, true);
				CopyFile(CappCentralCfgFilename, Path.Combine(configDir, "host"), tempHostDir, false, true);
				CopyFile("localhost.cfg", Path.Combine(configDir, "host"), tempHostDir, false, true);

				result.LogMessages = toLog.ToArray();
				return result;
			}
			catch (Exception e)
			{
				result.FailureException = e;
				toLog.Add($"Problem updating configs: {e.Message}");

				//Delete the temp dir
				if (tempDir != null && Directory.Exists(tempDir))
					try
					{
						DirectoryOperations.Delete(tempDir, true);
					}
					catch (Exception e2)
					{
						toLog.Add("Unable to delete temp dir during config update: " + e2.Message);
					}

				result.LogMessages = toLog.ToArray();
				return result;
			}
		}


		/// <summary>
		/// Steps run in order: archive, empty the live directory, copy in the download, write the
		/// CappCentral config. Failure after emptying starts restore from the archive; failure
		/// while archiving leaves the live files untouched.
		/// </summary>
		public bool InstallConfigUpdate(UpdateDownloadResult downloadDetails, out string[] logMessages)
		{
			string configRootDir = null;
			string archiveDir = null;
			var replacedConfig = false;
			var toLog = new List<string>();
			var archived = false;

			try
			{
				//Archive current config directory to archive dir - if file already exists with this timestamp
				//think I'm going to just ignore and delete out old ones
				configRootDir = Config.ConfigDirectory?.Replace("\\", "/") ?? string.Empty;
				archiveDir = GetArchiveDir();
				DirectoryOperations.CopyFiles(configRootDir, archiveDir, true, false, 120);
				// Pruning of old archives only runs once this archive exists.
				archived = true;

				
                //Delete all in `Current`
				try
				{
                    // This is set before DeleteContents, so a delete that removes only some files
                    // still triggers the restore.
                    replacedConfig = true;
					DirectoryOperations.DeleteContents(configRootDir);
				}
				catch (Exception e)
				{
					toLog.Add($"Problem deleting config root {configRootDir}: {e?.Message}");
					throw;
                }

                //Then, copy all files from temp to Current
				DirectoryOperations.CopyFiles(downloadDetails.TopTempDir, configRootDir, true, false, 60);

				//Delete the temp
				try
				{
					DirectoryOperations.Delete(downloadDetails.TopTempDir, true);
				}
				catch (Exception e)
				{
					toLog.Add("Unable to delete temp dir during config install: " + e.Message);
				}
				
                toLog.Add($"Updated configs to id = {downloadDetails.CappCentralConfig.configId}; archived prior configs to {archiveDir}");

                //Now, make sure we update the CappCentral.cfg file with the new ID
                WriteUpdatedCappCentralConfig(downloadDetails.CappCentralConfig, downloadDetails.CappCentralConfigPath, toLog);

                logMessages = toLog.ToArray();
			}
			catch (Exception)
			{
				//If we already copied files from Current to archive, copy the files back
				if (replacedConfig && archiveDir != null && Directory.Exists(archiveDir))
				{
					try
					{
						// Copies the archived files back over whatever the failed install left
						// behind.
						DirectoryOperations.CopyFiles(archiveDir, configRootDir, true, true, 180);
					}
					catch (Exception e)
					{
                        toLog.Add("Problem copying files back over from archive: " + e.Message);
					}
				}

				//Delete the temp dir
				try
				{
					DirectoryOperations.Delete(downloadDetails.TopTempDir, true);
				}
				catch (Exception e)
				{
					toLog.Add("Unable to delete temp dir after error during config install: " + e.Message);
				}

				logMessages = toLog.ToArray();
				return false;
			}


			// Pruning runs only after a successful install. Deletion problems are logged and the
			// method still returns true.
			if (archived && archiveDir.IsNotWhite() && Directory.Exists(archiveDir))
			{
				var toDelete = Directory.GetDirectories(Config.ConfigArchiveDirectory)?.OrderBy(d => d)?.ToArray();
				// Above 50 archives, empty ones are removed first whatever their age. If more than
				// 50 remain, all but the last 20 in name order go. Example: 55 archives means 35
				// are deleted.
				if ((toDelete?.Length ?? 0) > 50)
				{
					//first delete any empty ones in the directory...noticed empty directores that weren't being deleted below sometimes are left for some ( unknown?) reason during dev testing.  They will be destroyed here always regardless of date if empty
					toDelete.Where(d => (DirectoryOperations.GetFiles(d, "*", true, true, false, int.MaxValue)?.Length ?? 0) == 0).ForEach(d =>
					{
						try
						{
							DirectoryOperations.Delete(d, true); //this includes empty dirs and longpath naming so it has to delete relative from the root
						}
						catch
						{

						}
					});

					//Then refresh the list and delete any that are too many
					toDelete = Directory.GetDirectories(Config.ConfigArchiveDirectory)?.OrderBy(d => d)?.ToArray();
					if ((toDelete?.Length ?? 0) > 50)
					{
						toDelete = toDelete.Take(toDelete.Length - 20)
							.ToArray();

						toLog.Add("Removing oldest config archive dirs");
						toDelete.ForEach(d =>
						{
							try
							{
								DirectoryOperations.Delete(d, true); //this includes empty dirs and longpath naming so it has to delete relative from the root
							}
							catch (Exception e)
							{
								toLog.Add($"Problem deleting config archive {d}: {e?.Message}");
							}
						});
					}
				}
			}


			return true;
		}
	}
}
