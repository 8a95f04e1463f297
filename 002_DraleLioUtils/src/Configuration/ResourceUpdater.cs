using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraleLio.Utils.Files;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Configuration
{
	/// <summary>
	/// Fetches a named resource from CappCentral. Each version is served as one folder,
	/// "&lt;name&gt;_&lt;suffix&gt;", holding the resource file; it is copied under the target
	/// directory and its Id is kept in cappcentral.json's resourceIds.
	/// </summary>
	public class ResourceUpdater : UpdateDownloader
	{
		private readonly List<CappCentralEndpoint> _entityEndpoints;
		private string _configKeyOverride;


		public ResourceUpdater(IEnumerable<CappCentralEndpoint> entityEndpoints, string configKeyOverride)
		{
			_entityEndpoints = entityEndpoints.ToList();
			_configKeyOverride = configKeyOverride;
		}


		/// <summary>
		/// Returns true when a newer version was installed. targetFilename is the resource file of
		/// the installed version, new or not (null when none is installed); exception is set when
		/// CappCentral gave no answer.
		/// </summary>
		public bool UpdateResource(string resourceName, string targetDir, out string targetFilename, Action<string> log,
			int timeoutMillis, out Exception exception)
		{
			var toLog = new List<string>();
			string tempDir = null;
			exception = null;
			targetFilename = GetInstalledFile(resourceName, targetDir);
			try
			{
				var cappCentralConfig = GetAndBackupCappCentralConfig(toLog, out var cappCentralConfigPath);
				if (cappCentralConfig.resourceIds == null)
					cappCentralConfig.resourceIds = new Dictionary<string, string>();

				//The stored Id only counts while the file installed for it is still there
				string currentId = null;
				if (targetFilename != null)
					cappCentralConfig.resourceIds.TryGetValue(resourceName, out currentId);

				var configKey = string.IsNullOrWhiteSpace(_configKeyOverride) ? cappCentralConfig.configKey : _configKeyOverride;
				var body = GetResourceRequestMessageBody<GetResourceRequestMessage>(configKey, currentId, resourceName);

				var endpointReturn = new GoodEndpointAndErrorReturn();
				var response = TryGetUpdate<GetResourceResponseMessage, GetResourceRequestMessage>(ConfigMessageType.GetResourceRequest, cappCentralConfig, _entityEndpoints, body, toLog, false, timeoutMillis, !Config.CappCentralDiscoveryOn, endpointReturn);

				if (response == null)
				{
					exception = endpointReturn.RequestException ?? new Exception($"No answer from CappCentral for resource {resourceName}");
					return false;
				}

				if (response.Id.IsNullOrWhitespace() || response.Id == currentId || (response.GZippedDir?.Length ?? 0) == 0 && (response.GZippedDirBase64?.Length ?? 0) == 0)
				{
					toLog.Add($"No update for resource {resourceName}; installed file = {targetFilename}");
					return false;
				}

				//Copy the served version folder under the target dir
				tempDir = ExtractToTempDir(response);
				var versionDir = Directory.GetDirectories(tempDir).FirstOrDefault();
				if (versionDir == null)
					throw new Exception($"No version folder in resource {resourceName}");

				var targetVersionDir = Path.Combine(targetDir, Path.GetFileName(versionDir));
				DirectoryOperations.CopyFiles(versionDir, targetVersionDir, true, false, 120);
				targetFilename = Directory.GetFiles(targetVersionDir).FirstOrDefault();

				cappCentralConfig.resourceIds[resourceName] = response.Id;
				WriteUpdatedCappCentralConfig(cappCentralConfig, cappCentralConfigPath, toLog);
				toLog.Add($"Updated resource {resourceName} to id = {response.Id}; file = {targetFilename}");
				return true;
			}
			catch (Exception e)
			{
				exception = e;
				toLog.Add($"Problem updating resource {resourceName}: {e.Message}");
				return false;
			}
			finally
			{
				if (tempDir != null && Directory.Exists(tempDir))
					try
					{
						DirectoryOperations.Delete(tempDir, true);
					}
					catch (Exception e)
					{
						toLog.Add("Unable to delete temp dir during resource update: " + e.Message);
					}

				toLog.ForEach(s => log?.Invoke(s));
			}
		}


		/// <summary>
		/// The file in the highest-named "&lt;name&gt;_*" folder of the target dir, or null.
		/// </summary>
		private static string GetInstalledFile(string resourceName, string targetDir)
		{
			if (!Directory.Exists(targetDir))
				return null;

			return Directory.GetDirectories(targetDir, resourceName + "_*")
				.OrderByDescending(d => d.ToLower())
				.Select(d => Directory.GetFiles(d).FirstOrDefault())
				.FirstOrDefault(f => f != null);
		}
	}
}
