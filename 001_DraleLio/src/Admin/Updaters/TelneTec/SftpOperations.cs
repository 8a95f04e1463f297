/*
 * Performs listing, timestamp, directory creation, download, upload, append and delete operations
 * on an SFTP server addressed by a URL, each through an UpSftpClient created for the call and
 * disposed afterwards. The client splits the URL into SftpDomain and SftpUrlPath. Listings prefix
 * remote paths with SftpDomain so results are full URLs again, and DeleteFile strips that prefix
 * back off. The private GetFiles walk serves GetDirs, GetFiles and recursive DeleteFile.
 * UploadFile and AppendFile both go through Upload, retrying once after CreateDirectories builds
 * the parent folders.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;

using DraleLio;
using DraleLio.Utils;
using DraleLio.Utils.TypeExtensions;
using DraleLio.Utils.Files;
using DraleLio.Utils.Logging;

using Renci.SshNet;
using Renci.SshNet.Sftp;
using System.Text.RegularExpressions;

namespace DraleLio.Admin.Updaters.TelneTec {
    public class SftpOperations {
        #region Methods

        public static List<string> GetDirs(string sftpUrl, int timeoutSeconds, out List<string> preTimeoutFiles,
            string username = null, string pwd = null, string privateKey = null, bool recursive = false,
            int maxResults = int.MaxValue) {

            // Lists directories only: includeDirs and dirsOnly are both true, so files are never
            // returned.
            return GetFiles(sftpUrl, username, pwd, privateKey, recursive, true, true, timeoutSeconds, out preTimeoutFiles, maxResults);
        }

        public static List<string> GetFiles(string sftpUrl, int timeoutSeconds, out List<string> preTimeoutFiles,
            string username = null, string pwd = null, string privateKey = null, bool recursive = false,
            int maxResults = int.MaxValue, Regex filenameRegex = null) {

            // Lists files only; the regex, if given, is tested against the last path segment, not
            // the full URL.
            return GetFiles(sftpUrl, username, pwd, privateKey, recursive, false, false, timeoutSeconds, out preTimeoutFiles, maxResults, filenameRegex);
        }

        private static List<string> GetFiles(string sftpUrl, string username, string pwd, string privateKey,
            bool recursive, bool includeDirs, bool dirsOnly, int timeoutSeconds, out List<string> preTimeoutFiles,
            int maxResults = int.MaxValue, Regex filenameRegex = null) {
            // Set before any early return so the out value is always defined; it only receives
            // data when the walk times out.
            preTimeoutFiles = null;

            if (sftpUrl.IsNullOrWhitespace()) {
                return null;
            }

            var toReturnDirs = new List<string>();
            var toReturnFiles = new List<string>();
            bool timedOut = false;

            using (UpSftpClient s = new UpSftpClient(sftpUrl, username, pwd, privateKey)) {
                if (s == null) {
                    return null;
                }

                toReturnDirs = new List<string>(100);
                toReturnFiles = new List<string>(1000);
                // A stack, so recursive listing is depth-first: the last subdirectory pushed is
                // listed next.
                var dirQueue = new Stack<string>(1000);

                //start at whatever the directory was passed in
                dirQueue.Push(s.SftpUrlPath);

                Stopwatch watch = null;
                // A timeout of zero or less disables the limit. It is checked only before each
                // directory is listed, so a single slow listing can run past it.
                if (timeoutSeconds > 0) {
                    watch = new Stopwatch();
                    watch.Start();
                }

                while (dirQueue.Count > 0) {
                    if (watch != null && watch.ElapsedMilliseconds >= timeoutSeconds * 1000) {
                        timedOut = true;
                        break;
                    }
                    string dir = dirQueue.Pop();

                    // Entries that are null, have a blank FullName, or consist only of dots (such
                    // as "." and "..") are dropped before the loop.
                    foreach (ISftpFile sftpFile in s.ListDirectory(dir)?.Where(e => e != null &&
                        e.FullName.IsNotWhite() && e.FullName.Replace(".", "").IsNotWhite()).ToList()) {
                        //add the directory
                        if (sftpFile.IsDirectory) {
                            string fileName = sftpFile.FullName.Replace(@"\", @"/");

                            //strip off any trailing slash
                            if (fileName.EndsWith("/")) {
                                fileName = fileName.Substring(0, fileName.Length - 1);
                            }

                            //if this is one of the default directories skip it
                            if (!fileName.EndsWith("/..") && !fileName.EndsWith("/.")) {
                                //only include the directory if it's not blank
                                if (fileName.Replace(".", "").IsNotWhite()) {
                                    // FullName is the absolute remote path, so directories,
                                    // like files, are prefixed with SftpDomain.
                                    toReturnDirs.Add(s.SftpDomain + fileName);
                                }

                                //see if we need to drill-down
                                if (recursive) {
                                    // The push keeps the path from its first slash on; for an
                                    // absolute FullName such as "/data/in", that is the whole
                                    // path.
                                    int idx = fileName.IndexOf("/");
                                    if (idx >= 0) {
                                        dirQueue.Push(fileName.Substring(idx));
                                    }
                                }
                            }
                        }
                        else if (!dirsOnly) {
                            //add the file if we're allowing for files there and the regular expression
                            //  condition, if any, is met
                            string fileName = sftpFile.FullName.Replace(@"\", "/").Split('/').Last();
                            if (filenameRegex == null || filenameRegex.IsMatch(fileName)) {
                                toReturnFiles.Add(s.SftpDomain + sftpFile.FullName.Replace(@"\", "/"));
                            }
                        }
                    }

                    //last escape route, we've hit the maximum results
                    if (toReturnFiles.Count + toReturnDirs.Count >= maxResults) {
                        // The limit is tested against files and directories together, but the list
                        // built here holds only the kinds the caller asked for, minus the starting
                        // URL, sorted. For example, with maxResults 5 and files only, finding 3
                        // files and 2 directories gives a sum of 5 and triggers this check.
                        // resultList then has only 3 entries, so the walk goes on.
                        var resultList = (includeDirs == false) ? toReturnFiles.Where(f => f != sftpUrl).OrderBy(n => n).ToList() :
                            dirsOnly ? toReturnDirs.Where(d => d != sftpUrl).OrderBy(n => n).ToList() :
                            toReturnFiles.Concat(toReturnDirs).Where(n => n != sftpUrl).OrderBy(n => n).ToList();
                        int resultCount = resultList.Count;
                        if (resultCount == maxResults) {
                            //send what we have
                            return resultList;
                        }
                        else if (resultCount > maxResults) {
                            //we've taken in too many results, take the first maxResults number and return it
                            return resultList.Take(maxResults).ToList();
                        }
                        else {
                            //we're less than maxResults, keep going
                        }
                    }
                }
            }

            // Final shaping mirrors the early return: the starting URL is removed by exact string
            // match and the rest is sorted. For dirsOnly, the directory list replaces the file
            // list.
            if (includeDirs == false) {
                toReturnFiles = toReturnFiles.Where(f => f != sftpUrl).OrderBy(n => n).ToList();
            }
            else if (dirsOnly) {
                toReturnFiles = toReturnDirs.Where(d => d != sftpUrl).OrderBy(n => n).ToList();
            }
            else {
                toReturnFiles = toReturnFiles.Concat(toReturnDirs).Where(n => n != sftpUrl).OrderBy(n => n).ToList();
            }

            // On timeout, the sorted partial list goes out through preTimeoutFiles (left null if
            // empty). The call still ends with a TimeoutException, so callers must catch it to use
            // the partial results.
            if (timedOut) {
                if (toReturnFiles.Count > 0) {
                    preTimeoutFiles = toReturnFiles;
                }
                throw new TimeoutException("Searching {0} exceeded {1} seconds".Fmt(sftpUrl, timeoutSeconds));
            }

            //the caller will manage trimming down the number of results
            return toReturnFiles;
        }

        public static DateTime? GetFileTimeUtc(string sftpUrl, string username = null, string pwd = null,
            string privateKey = null) {

            using (UpSftpClient s = new UpSftpClient(sftpUrl, username, pwd, privateKey)) {
                // Reads the time of the path part of the URL; the client is disposed as soon as
                // the value is returned.
                return s.GetFileTime(s.SftpUrlPath, true);
            }
        }

        public static void CreateDirectories(string sftpUrl,
            string username = null, string pwd = null, string privateKey = null) {

            //don't have to do anything
            if (sftpUrl.IsNullOrWhitespace()) {
                return;
            }

            using (UpSftpClient s = new UpSftpClient(sftpUrl, username, pwd, privateKey)) {
                string remotePath = s.SftpUrlPath;
                if (remotePath.IsNullOrWhitespace() || remotePath.Replace("/", "").IsNullOrWhitespace()) {
                    throw new Exception("Invalid directory");
                }

                // Every prefix of the path becomes a key: "/a/b/c" yields "a", "a/b" and "a/b/c",
                // created in that order as "/a", "/a/b" and "/a/b/c".
                if (remotePath.StartsWith("/")) {
                    remotePath = remotePath.Substring(1);
                }
                string[] dirs = remotePath.Split('/');
                var dic = new Dictionary<string, bool>(dirs.Length);
                dic[dirs[0]] = false;
                for (int i = 1; i < dirs.Length; i++) {
                    dic[string.Join("/", dirs.Take(i + 1))] = false;
                }

                //this ordering is critical here, we need to go from the shortest
                //  to the longest
                var dirsToCheck = dic.Keys.OrderBy(k => k.Length).ToList();

                bool atLeastOneDirCreated = false;
                Exception ex = null;
                // A failing level does not stop the deeper ones. An error is thrown only when no
                // level succeeded, and then it is the first error seen.
                foreach (var key in dirsToCheck) {
                    try {
                        //create all of the intermediate directories
                        s.CreateDirectory("/" + key);
                        atLeastOneDirCreated = true;
                        ex = null;
                    }
                    catch (Exception e) {
                        ex = ex ?? e;
                    }
                }

                if (!atLeastOneDirCreated && ex != null) {
                    //didn't create a single directory
                    throw ex;
                }
            }
        }

        public static bool DownloadFile(string targetFilename, string sftpUrl,
            string username = null, string pwd = null, string privateKey = null) {

            //validate
            if (targetFilename.IsNullOrWhitespace() || sftpUrl.IsNullOrWhitespace()) {
                return false;
            }

            //always make sure the target directory exists
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilename)));

            Exception ex = null;
            // If the client constructor throws, the exception escapes before the local file is
            // created or truncated.
            using (UpSftpClient s = new UpSftpClient(sftpUrl, username, pwd, privateKey)) {
                // File.Create truncates an existing target, so an earlier copy is lost once the
                // download starts, even if the download then fails.
                using (var fileStream = File.Create(targetFilename)) {
                    try {
                        s.DownloadFile(s.SftpUrlPath, fileStream);
                    } catch(Exception e) {
                        ex = e;
                    }
                    // Flush is attempted even after a failed download and its own errors are
                    // ignored, so the download exception is the one reported.
                    try {
                        fileStream.Flush();
                    }
                    catch {
                    }
                }
            }

            if (ex != null) {
                //get rid of the target file on a problem
                try {
                    FileOperations.Delete(targetFilename);
                }
                catch {
                }
                throw ex;
            }

            // Reports whether the local file exists after a successful transfer; a zero-byte
            // download still counts.
            return File.Exists(targetFilename);
        }

        public static bool UploadFile(string sourcePath, string sftpUrl,
            string username = null, string pwd = null, string privateKey = null, bool requireDir = false) {

            //validate
            if (sourcePath.IsNullOrWhitespace() || !File.Exists(sourcePath) || sftpUrl.IsNullOrWhitespace()) {
                return false;
            }

            // Defaulted before both attempts, so the retry and CreateDirectories use the same user
            // name.
            username = username ?? Environment.UserName;

            bool uploaded = false;
            try {
                // Any error on this first attempt is swallowed and only leads to the retry below.
                uploaded = Upload(
                    sourcePath, sftpUrl, username, pwd, privateKey, false, requireDir);
            }
            catch {
            }

            if (!uploaded) {
                if (requireDir == false) {
                    CreateDirectories(sftpUrl.Substring(0, sftpUrl.LastIndexOf('/')), username, pwd, privateKey);
                }

                //don't stomp any exceptions that may be thrown here
                uploaded = Upload(sourcePath, sftpUrl, username, pwd, privateKey, false, requireDir);
            }

            return uploaded;
        }

        public static bool AppendFile(string sourcePath, string sftpUrl,
            string username = null, string pwd = null, string privateKey = null, bool requireDir = false) {

            //validate
            if (sourcePath.IsNullOrWhitespace() || !File.Exists(sourcePath) || sftpUrl.IsNullOrWhitespace()) {
                return false;
            }

            username = username ?? Environment.UserName;

            bool uploaded = false;
            try {
                // Same two attempts as UploadFile, only with append set to true.
                uploaded = Upload(
                    sourcePath, sftpUrl, username, pwd, privateKey, true, requireDir);
            }
            catch {
            }

            if (!uploaded) {
                if (requireDir == false) {
                    CreateDirectories(sftpUrl.Substring(0, sftpUrl.LastIndexOf('/')), username, pwd, privateKey);
                }

                //don't stomp any exceptions that may be thrown here
                uploaded = Upload(sourcePath, sftpUrl, username, pwd, privateKey, true, requireDir);
            }

            return uploaded;
        }

        private static bool Upload(string sourcePath, string sftpUrl, string username, string pwd,
            string privateKey, bool append = false, bool requireDir = false) {

            //validate
            if (sourcePath.IsNullOrWhitespace() || !File.Exists(sourcePath) || sftpUrl.IsNullOrWhitespace()) {
                return false;
            }

            using (UpSftpClient s = new UpSftpClient(sftpUrl, username, pwd, privateKey)) {
                if (append) {
                    // Appending reads the whole source into memory first, while a plain upload
                    // streams it from an open FileStream.
                    var slurped = FileOperations.MultiTrySlurpFile(sourcePath, false);
                    s.AppendFile(s.SftpUrlPath, slurped, requireDir);
                }
                else {
                    using (var fs = new FileStream(sourcePath, FileMode.Open, FileAccess.Read)) {
                        s.UploadFile(fs, s.SftpUrlPath, requireDir);
                    }
                }
            }
            // True means the client call returned without throwing; failures surface as
            // exceptions, not as false.
            return true;
        }

        public static bool DeleteFile(string sftpUrl, int timeoutSeconds, out List<string> preTimeoutFiles, 
            string username = null, string pwd = null, string privateKey = null, bool recursive = false) {
            preTimeoutFiles = null;

            // Recursive deletes list both files and directories (includeDirs true, dirsOnly false)
            // and order them by path length, longest first, then by name, so entries inside a
            // folder come before the folder. For example, ".../a/b/f.txt" precedes ".../a/b",
            // which precedes ".../a". A timeout throws from GetFiles before anything is deleted,
            // with the partial list already placed in the caller's preTimeoutFiles.
            var toDelete = recursive == false ? null :
                GetFiles(
                    sftpUrl, username, pwd, privateKey, true, true, false, timeoutSeconds, out preTimeoutFiles)?
                .OrderByDescending(n => n.Length).ThenByDescending(n => n).ToList();
            if (toDelete == null) {
                toDelete = new List<string>();
                toDelete.Add(sftpUrl);
            }

            // GetFiles drops an exact match of the starting URL, so it is normally appended here
            // and deleted last, after its contents. This check is trimmed and case-insensitive.
            if (!toDelete.Any(u => u.Trim().ToLower() == sftpUrl.Trim().ToLower())) {
                toDelete.Add(sftpUrl);
            }

            Exception ex = null;
            using (UpSftpClient s = new UpSftpClient(sftpUrl, username, pwd, privateKey)) {
                //go in reverse order for directories, so we go depth-first
                //  (delete contents of a dir first)
                foreach (string url in toDelete) {
                    try {
                        //strip off the scheme and domain and just keep the remote path
                        string relativeUrl = url.Substring(url.IndexOf(s.SftpDomain) + s.SftpDomain.Length);
                        s.DeleteFile(relativeUrl);
                    }
                    catch (Exception e) {
                        // The rest are still tried; the first error is thrown once all are done.
                        ex = ex ?? e;
                    }
                }
            }

            if (ex != null) {
                throw ex;
            }

            return true;
        }

        #endregion
    }
}
