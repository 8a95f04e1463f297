/*
 * Runs the TelneTec updater's config and add-in update cycles against CappCentral, showing each
 * step on two labels of the updater form and logging details through the injected logger. Init
 * must run first, because every method writes to the form with no null check. All state is static
 * and shared between calls. Timestamps limit checks, downloads and installs to one attempt per two
 * minutes. A failure counter backs off add-in checks. The stored app result carries the check's
 * outcome into DownloadAppUpdate, and the download's outcome into InstallAppUpdate. UpdateConfigs
 * handles config updates on its own and rethrows failures after reporting them.
 */
using System;
using System.IO;
using DraleLio.Utils;
using DraleLio.Utils.Configuration;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;
using DraleLio.Utils.TypeExtensions;
using StringExtensions = DraleLio.Utils.TypeExtensions.StringExtensions;


namespace DraleLio.Admin.Updaters.TelneTec
{
	internal class ConfigAppUpdater
	{
		/// <summary>
		/// Counts add-in failures across the check, download and install steps; only a check that
		/// ends without an exception sets it back to zero.
		/// </summary>
		private static int _consecutiveAppUpdateFails = 0;
		/// <summary>
		/// MinValue makes the first two-minute comparison pass, so the first call after start
		/// always goes ahead; the same holds for the two timestamps below.
		/// </summary>
		private static DateTime _lastConfigCheckUtc = DateTime.MinValue;
		private static DateTime _lastAppCheckUtc = DateTime.MinValue;
		private static DateTime _lastAppUpdateUtc = DateTime.MinValue;
		private static TelneTecUpdaterForm _mainForm = null!;
		private static ILogger _logger = null!;

		private const string AppNameOverride = "TelneTec";
	
		/// <summary>
		/// Shared by the three app steps: the download replaces the check's result with its own,
		/// and InstallAppUpdate hands that result to the installer.
		/// </summary>
		private static UpdateDownloadResult? _appCheckResult = null;


		internal static void Init(TelneTecUpdaterForm mainForm, ILogger logger)
		{
			_mainForm = mainForm;
			_logger = logger;
		}



		/// <summary>
		/// Returns true only when the install reports success; afterAppUpdate bypasses the
		/// two-minute throttle. A failed check sets wasCheckError and rethrows. A failed download
		/// or install rethrows with wasCheckError still false, so callers can tell the two apart.
		/// </summary>
		internal static bool UpdateConfigs(bool afterAppUpdate, out bool wasCheckError)
		{
			wasCheckError = false;

            DateTime checkForUpdateUtc = HighResTimestamp.UtcNow();

			if (!afterAppUpdate && ((checkForUpdateUtc - _lastConfigCheckUtc).TotalMinutes < 2))
			{
				_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "Skipping config update check");
				return false;
			}

			_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "Checking for config update...");

			// With the cfg flag set, the check is skipped and the update is forced;
			// _lastConfigCheckUtc then stays unchanged, so the throttle never holds back later
			// forced runs.
			bool bUpdateAvailable = Config.FlagIsSet("cfg");

			string[]? messages = null;
            Exception? ex = null;

            string? cKeyOverride = GetConfigKeyOverride();
			UpdateDownloadResult? result = null;
            ConfigUpdater? updater = null;


            // Check for updates
            if (!bUpdateAvailable)
			{
				try
				{
					updater = new ConfigUpdater(Config.CappCentralEndpoints, cKeyOverride);

					result = updater.DownloadConfigUpdate(false, 15000, AppNameOverride, GetAppVersionOverride(), true);
					ex = (result == null ? null : result.FailureException);
					messages = (result == null ? null : result.LogMessages);
					bUpdateAvailable = (result == null ? false : result.UpdateAvailable);
				}
				catch (Exception e)
				{
					ex = e;
				}

                // Check messages reach the log only when the check fails; a clean check logs
                // nothing.
                if (ex != null)
                {
                    messages?.ForEach(m => _logger?.LogInfo(m));
                    _mainForm.UpdateLabelText(_mainForm.ConfigLbl, $"Config check error (see {Program.LogFile})");
                    bUpdateAvailable = false;
                    _logger?.LogError("Problem checking for config updates from CappCentral", ex);
                }
                else if (bUpdateAvailable)
				{
					_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "Config update available");
				}
				else
				{
					_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "No config updates available");
				}

				// Stamped even after a failed check, so a retry within two minutes is skipped
				// unless afterAppUpdate is set.
				_lastConfigCheckUtc = checkForUpdateUtc;
			}


			// Rethrow pertinent exception
			if (ex != null)
			{
				wasCheckError = true;
				throw ex;
			}




            // Complete the update and report
            bool bUpdated = false;

			if (bUpdateAvailable)
			{
				_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "Updating configs...");

				try
				{
                    // When forced by the flag no check ran, so the updater is created now. The
                    // check only told that an update exists; the config set is downloaded here.
                    if (updater == null) updater = new ConfigUpdater(Config.CappCentralEndpoints, cKeyOverride);
					result = updater.DownloadConfigUpdate(false, 15000, AppNameOverride, GetAppVersionOverride());
					// If the install runs, its out messages replace the download's, so only the
					// install messages reach the log.
					messages = result.LogMessages;
					ex = result.FailureException;
					// With no config set served, the download leaves TopTempDir null and nothing is installed.
					if (ex == null && result.TopTempDir != null) bUpdated = updater.InstallConfigUpdate(result, out messages);
				}
				catch (Exception e)
				{
					ex = e;
				}

				// Unlike the check step, this step logs its messages whatever the outcome.
				messages?.ForEach(m => _logger?.LogInfo(m));

				if (ex != null)
				{
					_mainForm.UpdateLabelText(_mainForm.ConfigLbl, $"Config update error (see {Program.LogFile})");
					_logger?.LogError("Problem updating configs from CappCentral", ex);
				}
				else if (bUpdated)
				{
					_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "Updated configs applied");
				}
				else
				{
					_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "Configs not updated");
				}
			}
			else
			{
				_mainForm.UpdateLabelText(_mainForm.ConfigLbl, "No config updates available");
			}


			// Rethrow pertinent exception
			if (ex != null)
			{
				throw ex;
			}


			return bUpdated;
		}



		/// <summary>
		/// It always replaces _appCheckResult first, so a skipped call returns a new, unfilled
		/// result rather than the previous one. DownloadAppUpdate sees that result as non-null and
		/// won't run its own check.
		/// </summary>
		internal static UpdateDownloadResult? CheckForAppUpdate()
		{
			var dtUtcNow = HighResTimestamp.UtcNow();
            _appCheckResult = new UpdateDownloadResult();

			if ((dtUtcNow - _lastAppCheckUtc).TotalMinutes < 2)
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Skipping add-in update check");
				return _appCheckResult;
			}

			_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Checking for add-in update...");


			bool bUpdateAvailable = false;
			string[]? messages = null;
			Exception? ex = null;
			bool bSaveLastAppCheckUtc = false;
			string? cKeyOverride = GetConfigKeyOverride();

			// After 3 consecutive failures, checks back off and only run when the count is a
			// multiple of 240; the count grows on failures and on each check skipped here.
			if (_consecutiveAppUpdateFails < 3 || _consecutiveAppUpdateFails % 240 == 0)
			{
				bSaveLastAppCheckUtc = true;

				try
				{
                    var updater = new AppUpdater(Config.CappCentralEndpoints, cKeyOverride);
                    _appCheckResult = updater.DownloadAppUpdate(GetBinaryDir(), AppNameOverride, GetAppVersionOverride(), true);
					ex = (_appCheckResult == null ? null : _appCheckResult.FailureException);
                    messages = (_appCheckResult == null ? null : _appCheckResult.LogMessages);
                    bUpdateAvailable = (_appCheckResult == null ? false : _appCheckResult.UpdateAvailable);
                    // Only a check without an exception clears the back-off; a successful download
                    // or install leaves the count as it is.
                    if (ex == null) _consecutiveAppUpdateFails = 0;
                }
                catch (Exception e)
				{
					ex = e;
				}
			}
			else
			{
				// bSaveLastAppCheckUtc stays false here, so the two-minute throttle still counts
				// from the last real check, and every call after it reaches this counter.
				_consecutiveAppUpdateFails++;
			}

			if (ex != null)
			{
                messages?.ForEach(m => _logger?.LogInfo(m));
                bUpdateAvailable = false;
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, $"Add-In check error (see {Program.LogFile})");
				_consecutiveAppUpdateFails++;
                _logger?.LogError("Problem checking for add-in updates from CappCentral", ex);
			}
			else if (bUpdateAvailable)
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Add-In update available");
			}
            else
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "No Add-In update available");
			}

			// Takes a fresh timestamp rather than dtUtcNow, so the two minutes run from when the
			// check ended, including a failed check.
			if (bSaveLastAppCheckUtc) _lastAppCheckUtc = HighResTimestamp.UtcNow();

			return _appCheckResult;
		}



		/// <summary>
		/// Downloads the update the check found, first running the check if no result exists yet.
		/// Returns true when the download reported no error; the result it stores is what
		/// InstallAppUpdate installs.
		/// </summary>
		internal static bool DownloadAppUpdate()
		{
			if (_appCheckResult == null) _ = CheckForAppUpdate();
            if ((!(_appCheckResult?.UpdateAvailable ?? false))) return false;


			var dtUtcNow = HighResTimestamp.UtcNow();

			if ((dtUtcNow - _lastAppUpdateUtc).TotalMinutes < 2)
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Skipping add-in update");
				return false;
			}
			// Stamped before the download so repeat calls within two minutes are skipped; an error
			// resets it to MinValue so the next attempt isn't held back.
			_lastAppUpdateUtc = dtUtcNow;
			string[]? messages = null;
			Exception? ex = null;
			string? cKeyOverride = GetConfigKeyOverride();

			try
			{
                var updater = new AppUpdater(Config.CappCentralEndpoints, cKeyOverride);
                _appCheckResult = updater.DownloadAppUpdate(GetBinaryDir(), AppNameOverride, GetAppVersionOverride(), false);
                messages = (_appCheckResult == null ? null : _appCheckResult.LogMessages);
				ex = (_appCheckResult == null ? null : _appCheckResult.FailureException);
			}
			catch (Exception e)
			{
				ex = e;
			}

			if (ex != null)
			{
                messages?.ForEach(m => _logger?.LogInfo(m));
                _mainForm.UpdateLabelText(_mainForm.AddInLbl, $"Add-In download error (see {Program.LogFile})");
				_lastAppUpdateUtc = DateTime.MinValue;
				_consecutiveAppUpdateFails++;
                _logger?.LogError("Problem downloading add-in from CappCentral", ex);
				return false;
			}
			else
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Add-In update downloaded");
			}

			return true;
		}



		/// <summary>
		/// Installs from the result DownloadAppUpdate stored; with no result at all it returns
		/// false without touching the labels.
		/// </summary>
		internal static bool InstallAppUpdate()
		{
			if (_appCheckResult == null) return false;

			string[]? messages = null;
			Exception? ex = null;
            bool bAppUpdated = false;
			string? cKeyOverride = GetConfigKeyOverride();

			try
			{
                var updater = new AppUpdater(Config.CappCentralEndpoints, cKeyOverride);
                bAppUpdated = updater.InstallAppUpdate(GetBinaryDir(), _appCheckResult, out messages);
            }
            catch (Exception e)
			{
				ex = e;
			}

			// Installer messages are logged only when the install threw or reported no update.
			if ((ex != null || !bAppUpdated) && messages != null)
			{
				messages?.ForEach(m => _logger?.LogInfo(m));
			}

			if (ex != null)
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, $"Add-In update error (see {Program.LogFile})");
				bAppUpdated = false;
				// Clearing the download timestamp lets the next DownloadAppUpdate run at once
				// instead of waiting two minutes.
				_lastAppUpdateUtc = DateTime.MinValue;
				_consecutiveAppUpdateFails++;
                _logger?.LogError("Problem updating add-in from CappCentral", ex);
			}
			else if (bAppUpdated)
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Add-In updated");
			}
            else
			{
				_mainForm.UpdateLabelText(_mainForm.AddInLbl, "Add-In not updated");
			}

			return bAppUpdated;
		}



        internal static string? GetConfigKeyOverride()
        {
            // A missing, empty or whitespace-only configkey setting all give null, so the updaters
            // get either a non-blank key or none.
            string? configKeyOverride = (Config.IsDefined("configkey") ? Config.GetStringVal("configkey") : null);
            return (!string.IsNullOrWhiteSpace(configKeyOverride)) ? configKeyOverride : null;
        }



        /// <summary>
        /// Returns the parent of the config directory with forward slashes. For example, config at
        /// C:\App\Current\Config gives C:/App/Current, which is then resolved to the junction's
        /// target folder.
        /// </summary>
        internal static string? GetBinaryDir()
        {
			var binDir = Directory.GetParent(Config.ConfigDirectory)?.FullName?.Replace(@"\", "/");


			// If the parent folder is 'Current', then the current app bin folder is being targeted for update
			// Need to de-reference the junction point
			if (binDir != null)
			{
				if (binDir.EndsWith("/Current", StringComparison.OrdinalIgnoreCase) ||
					binDir.EndsWith("/Current/", StringComparison.OrdinalIgnoreCase))
				{
					try
					{
						// Any failure reading the junction is swallowed and the unresolved Current
						// path is returned; a blank target, or one that isn't an existing
						// directory, is ignored the same way.
						var jTarget = JunctionPoints.GetTarget(binDir);
						if (!StringExtensions.IsNullOrWhitespace(jTarget) && Directory.Exists(jTarget))
						{
							binDir = jTarget?.Replace(@"\", "/");
						}
					}
					catch
					{
					}
				}
			}
			return binDir;
        }



        /// <summary>
        /// Takes the text after the first -v in the binary folder path. For example,
        /// C:/Apps/TelneTec-v2.4.1/ loses its trailing slash and yields 2.4.1. The search covers
        /// the whole path, not only the last folder. It returns null when there is no -v, when -v
        /// starts the string, or when nothing follows it.
        /// </summary>
        internal static string? GetAppVersionOverride()
        {
			var version = GetBinaryDir()?.Replace(@"\", "/");
			if (version.IsNullOrWhitespace()) return null;


			if (version.EndsWith("/") && version.Length > 1)
			{
				version = version.Substring(0, version.Length - 1);
			}


			int versionOffset = version.IndexOf("-v", StringComparison.OrdinalIgnoreCase);

			if (versionOffset < 1 || versionOffset >= (version.Length - 2))
			{
				return null;
            }


            string? versionOnly = version.Substring(versionOffset + 2).Trim();
			return (!versionOnly.IsNullOrWhitespace()) ? versionOnly : null;
        }
    }
}
