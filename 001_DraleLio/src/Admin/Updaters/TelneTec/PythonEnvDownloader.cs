/*
 * Brings a named Python environment up to date in four steps. ResourceUpdater fetches the archive
 * into pythonDir/Resources. The archive is unzipped into a folder named after its parent
 * directory, and a link named pyEnv under pythonDir is pointed at that folder. Older unpacked
 * copies whose path contains pyEnv plus an underscore are pruned, and the path to use is written
 * to outFile for the caller to read. Download errors are thrown, while link, delete and write
 * errors are only logged.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Data;
using System.IO;

using DraleLio.Utils;
using DraleLio.Utils.TypeExtensions;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;
using DraleLio.Utils.Configuration;

namespace DraleLio.Admin.Updaters.TelneTec {
    internal class PythonEnvDownloader {
        #region Methods

        internal static void DownloadPythonEnv(string pyEnv, string pythonDir, string outFile, ILogger logger) {
            // Five minutes: 1000 * 60 * 5 = 300000 ms, passed to UpdateResource as its timeout.
            const int TIMEOUT_MS = 1000 * 60 * 5;

            ResourceUpdater resourceUpdater = new ResourceUpdater(Config.CappCentralEndpoints, ConfigAppUpdater.GetConfigKeyOverride());
            string resourcesDir = Path.Combine(pythonDir, "Resources");
            if (!Directory.Exists(resourcesDir)) {
                Directory.CreateDirectory(resourcesDir);
            }
            resourceUpdater.UpdateResource(
                pyEnv,
                resourcesDir,
                out string targetFilename,
                s => logger?.LogInfo(s),
                TIMEOUT_MS,
                out var updateError);
            if (updateError != null) {
                throw updateError;
            }

            // When no file was produced nothing below runs, so outFile is left untouched.
            if (targetFilename.IsNotWhite() && File.Exists(targetFilename)) {
                // The unzip folder takes the name of the directory holding the archive. For
                // example, a target of "C:\py\Resources\env_7\env.zip" with pythonDir "C:\py"
                // unzips to "C:/py/env_7", with separators normalised and any trailing one
                // removed.
                string unzipFolderPath = DirectoryOperations.RemovePathSeparatorIfPresent(Path.Combine(pythonDir,
                    Path.GetDirectoryName(targetFilename).Replace(@"\", "/").Split('/').Last()).Replace(@"\", "/"));
                // A version already unpacked (nothing newer was served) is used as it is.
                if (!Directory.Exists(unzipFolderPath)) {
                    FileOperations.UnZip(targetFilename, unzipFolderPath);
                }

                string pyEnvPath = DirectoryOperations.RemovePathSeparatorIfPresent(Path.Combine(pythonDir, pyEnv).Replace(@"\", "/"));
                if (Directory.Exists(unzipFolderPath)) {

                    //create a softlink (symlinkd) to the version we want to use
                    try {
                        DirectoryOperations.CreateLink(pyEnvPath, unzipFolderPath, true);
                    }
                    catch (Exception e) {
                        logger?.LogError($"Problem creating junction {pyEnvPath}", e);
                    }
                }

                // Lowercased copies let the filter below compare paths case-insensitively. The
                // trailing underscore means only names like "pyenv_..." match, not the pyEnv link
                // itself.
                string pyEnvPathLower = pyEnvPath.ToLower();
                string unzipFolderPathLower = unzipFolderPath.ToLower();
                string pyEnvLower = pyEnv.ToLower() + "_";

                //apart from the current environment directories, keep only the two most
                //  recent environments once there are more than three of them
                var oldEnvDirs = DirectoryOperations.GetDirectories(
                    pythonDir, "*", false, false, true, false, int.MaxValue)
                    .Where(d => {
                        string dl = DirectoryOperations.RemovePathSeparatorIfPresent(d.Replace(@"\", "/")).ToLower();
                        return dl.Contains(pyEnvLower) && dl != pyEnvPathLower && dl != unzipFolderPathLower;
                    })
                    .OrderByDescending(d => d.ToLower())
                    .ToList();
                if (oldEnvDirs.Count > 3) {
                    foreach (var envDir in oldEnvDirs.Skip(2)) {
                        logger?.LogInfo("About to delete Python environment dir " + envDir);
                        try {
                            DirectoryOperations.Delete(envDir, true);
                        }
                        catch(Exception e) {
                            logger?.LogError("Problem deleting " + envDir, e);
                        }
                    }
                }

                // The link is preferred. If it could not be made, the unzip folder is written
                // instead, and an empty string if neither exists.
                string outFileContent = 
                    Directory.Exists(pyEnvPath) ? pyEnvPath :
                    Directory.Exists(unzipFolderPath) ? unzipFolderPath :
                    string.Empty;
                //write the out file
                try {
                    FileOperations.MultiTryWriteFile(outFileContent, outFile);
                }
                catch (Exception e) {
                    logger?.LogError("Problem writing out file " + outFile, e);
                }
            }
        }

        #endregion
    }
}
