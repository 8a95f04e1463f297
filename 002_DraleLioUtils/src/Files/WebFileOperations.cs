using DraleLio.Utils.TypeExtensions;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace DraleLio.Utils.Files {
    /// <summary>
    /// WEB (including FTP) File OPERATIONS
    /// </summary>
    public static class WebFileOperations {
        /// <summary>
        /// Finds and gets the domain name of a URL
        /// </summary>
        /// <param name="url">Either [http,https,ftp,ftps,ftpes]://[uaser:password@]DomainName[/restOfUrl]</param>
        public static string GetDomain(
            string url, out string username, out string pwd
        ) {
            username = pwd = null;
            if (url.IsNullOrWhitespace()) return null;
            url = url.TrimStart();
            string urlL = url.ToLower().Replace("\\", "/");
            int httpStart = urlL.IndexOf("ftp:/");
            if (httpStart < 0) httpStart = urlL.IndexOf("ftps:/");
            if (httpStart < 0) httpStart = urlL.IndexOf("ftpes:/");
            if (httpStart < 0) httpStart = urlL.IndexOf("sftp:/");
            if (httpStart < 0) httpStart = urlL.IndexOf("http:/");
            if (httpStart < 0) httpStart = urlL.IndexOf("https:/");
            if (httpStart < 0) return null;
            // Splitting on ':' decides whether credentials are present. A "user:pwd@host" form
            // gives at least three parts, with '@' in the third part and not in the second. A port
            // such as "host:21" leaves '@' out of parts[2], so it is not taken for credentials.
            string[] parts = urlL.Split(':');
            int end;
            if (!(parts.Length > 2 && parts[2].Contains("@")
            && !parts[1].Contains("@"))) {
                // A search start of scheme length + 3 passes over "://", so the first '/' found
                // ends the host part.
                end = url.IndexOf('/', parts[0].Length + 3);
                if (end >= 0) {
                    return url.Substring(0, end).Trim();
                } else return url.Trim();
            } else {
                int end2 = url.IndexOf(':', 6);
                username = url.Substring(0, end2).Split('/').Last();
                pwd = url.Substring(end2 + 1).Split('@').First();
                string credPar = "{0}:{1}".Fmt(username, pwd);
                int credLoc = url.IndexOf(credPar);
                // The extra +1 also removes the '@' that follows "user:pwd". The url is matched in
                // its original case, so the returned domain keeps its casing.
                url = url.Substring(0, credLoc) + url.Substring(credLoc + credPar.Length + 1);
                end = url.IndexOf('/', parts[0].Length + 3);
                // Credentials are unescaped only after they have been cut from the url, because
                // the match above relies on their encoded form.
                username = Uri.UnescapeDataString(username);
                pwd = Uri.UnescapeDataString(pwd);
                if (end >= 0) {
                    return url.Substring(0, end).Trim();
                } else return url.Trim();
            }
        }

        /// <summary>
        /// Tries to locate any FTP directories that exists at specified url (will recurse if specified).  If timeoutSeconds is greater than zero then only those that were able to be
        /// gathered prior will be included (in preTimeoutFiles).
        /// </summary>
        public static List<string> GetFtpDirs(
            string ftpUrl, out List<string> preTimeoutFiles, string username = null, string pwd = null, bool recursive = false,
            int timeoutSeconds = -1, int maxResults = int.MaxValue, bool ignoreAccessErrors = false
        ) => GetFtpFiles(
            ftpUrl, username, pwd, recursive, true, true, timeoutSeconds, out preTimeoutFiles,
            maxResults, null, ignoreAccessErrors
        );

        /// <summary>
        /// Tries to locate any FTP files that exists at specified url (will recurse if specified) and match the given regex (if provided).
        /// If timeoutSeconds is greater than zero then only those that were able to be gathered prior will be included (in preTimeoutFiles).
        /// </summary>
        public static List<string> GetFtpFiles(
            string ftpUrl, out List<string> preTimeoutFiles, string username = null, string pwd = null, bool recursive = false,
            int timeoutSeconds = -1, int maxResults = int.MaxValue, Regex filenameRegex = null, bool ignoreAccessErrors = false
        ) => GetFtpFiles(
            ftpUrl, username, pwd, recursive, false, false, timeoutSeconds, out preTimeoutFiles,
            maxResults, filenameRegex, ignoreAccessErrors
        );

        /// <summary>
        /// Tries to locate any FTP directories that exists at specified url (will recurse if specified)
        /// </summary>
        public static List<string> GetFtpDirs(string ftpUrl, string username = null, string pwd = null, bool recursive = false,
            int timeoutSeconds = -1, int maxResults = int.MaxValue, bool ignoreAccessErrors = false
        ) => GetFtpFiles(
            ftpUrl, username, pwd, recursive, true, true, timeoutSeconds, out var preTimeoutFiles, maxResults, null, ignoreAccessErrors
        );

        /// <summary>
        /// Tries to locate any FTP files that exists at specified url (will recurse if specified) and match the given regex (if provided)
        /// </summary>
        public static List<string> GetFtpFiles(
            string ftpUrl, string username = null, string pwd = null, bool recursive = false,
            int timeoutSeconds = -1, int maxResults = int.MaxValue, Regex filenameRegex = null, bool ignoreAccessErrors = false
        ) => GetFtpFiles(
            ftpUrl, username, pwd, recursive, false, false, timeoutSeconds, out var preTimeoutFiles,
            maxResults, filenameRegex, ignoreAccessErrors
        );

        /// <summary>
        /// Gets the last-modified time of a single FTP file.
        /// </summary>
        public static DateTime GetFtpFileTime(string ftpUrl, string username = null, string pwd = null, bool toUtc = false) {
            if (ftpUrl.IsNullOrWhitespace()) return DateTime.MinValue;
            ftpUrl = ftpUrl.Replace("\\", "/");
            // Credentials embedded in the url are read only when neither username nor pwd was
            // passed. The fallback is the local user name with a mail-style anonymous password.
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            var ftpWebRequest = GetFtpWebRequest(ftpUrl, out _, out _);
            ftpWebRequest.Credentials = new NetworkCredential(username, pwd);
            ftpWebRequest.Method = "MDTM";
            ftpWebRequest.Proxy = null;

            // MDTM reports the server's time, and LastModified converts it to local time. toUtc
            // turns it back to UTC.
            using var response = (FtpWebResponse)ftpWebRequest.GetResponse();
            return toUtc ? response.LastModified.ToUniversalTime() : response.LastModified;
        }

        /// <summary>
        /// Tries to locate any FTP files that exists at specified url (will recurse if specified) and match the given regex (if provided).
        /// If timeoutSeconds is greater than zero then only those that were able to be gathered prior will be included (in preTimeoutFiles).
        /// </summary>
        private static List<string> GetFtpFiles(
            string ftpUrl, string username, string pwd, bool recursive, bool includeDirs, bool dirsOnly,
            int timeoutSeconds, out List<string> preTimeoutFound,
            int maxResults = int.MaxValue, Regex filenameRegex = null, bool ignoreAccessErrors = false
        ) {
            preTimeoutFound = null;
            if (ftpUrl.IsNullOrWhitespace()) return null;
            ftpUrl = ftpUrl.Replace("\\", "/").TrimStart();

            var urlLower = ftpUrl.ToLower();
            // Anything without "ftp" somewhere in it or without a '/' gives null instead of a
            // list.
            if (!urlLower.Contains("ftp") || !ftpUrl.Contains('/')) return null;

            // One trailing slash, "/." or "/.." is stripped so the root compares equal to the
            // listed entries. "/.." is removed textually and does not move to the parent.
            if (ftpUrl.EndsWith("/")) ftpUrl = ftpUrl.Remove(ftpUrl.Length - 1);
            if (ftpUrl.EndsWith(".")) {
                if (ftpUrl.EndsWith("/.")) ftpUrl = ftpUrl.Substring(0, ftpUrl.Length - 2);
                else if (ftpUrl.EndsWith("/..")) ftpUrl = ftpUrl.Substring(0, ftpUrl.Length - 3);
            }
            FtpWebResponse response = null;
            Stream responseStream = null;
            StreamReader reader = null;
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            var netCred = new NetworkCredential(username, pwd);
            var ftpDirs = new List<string>(100);
            var filesList = new List<string>(1000);
            var namesStack = new Stack<string>(1000);
            namesStack.Push(ftpUrl);
            bool firstPush = true;
            Stopwatch timer = null;
            bool timedOut = false;
            if (timeoutSeconds > 0) {
                timer = new Stopwatch();
                timer.Start();
            }
            var nonFiles = new ConcurrentDictionary<string, bool>();
            while (namesStack.Count > 0) {
                try {
                    // The timeout is checked only between requests, so a single slow NLST can run
                    // well past timeoutSeconds.
                    if (timer != null && timer.ElapsedMilliseconds >= timeoutSeconds * 1000) {
                        timedOut = true;
                        break;
                    }
                    string url = namesStack.Pop();
                    urlLower = url.ToLower();
                    // dir is the lower-cased last segment plus '/', which is used to detect child
                    // entries that repeat this folder's name.
                    var dir = url.Split('/').Last().Trim().ToLower() + "/";
                    var ftpWebRequest = GetFtpWebRequest(url, out var isSecure, out var modUrl);
                    ftpWebRequest.Method = "NLST";
                    ftpWebRequest.Credentials = netCred;

                    response = (FtpWebResponse)ftpWebRequest.GetResponse();
                    responseStream = response.GetResponseStream();
                    reader = new StreamReader(responseStream);

                    // NLST output is split on '\n' with '\r' removed, so CRLF and LF listings both
                    // work. Entries made only of dots ("." and "..") or blank are dropped, as are
                    // paths ending in "/." or "/..", so the walk never pushes the current or
                    // parent folder back onto the stack.
                    List<string> files = reader.ReadToEnd()
                        ?.Split('\n')
                        .Select((n) => n.Replace("\r", ""))
                        .Where((n) => n?.Replace(".", "").IsNotWhite() ?? false)
                        .Select((n) => n.Replace("\\", "/"))
                        .Where((n) => !n.EndsWith("/..") && !n.EndsWith("/."))
                        .ToList();

                    var nameCount = files?.Count ?? 0;
                    // An empty listing is taken to mean an empty directory. It is recorded as a
                    // dir, and a non-recursive, non-dirsOnly call stops here because the first pop
                    // is the only one that matters.
                    if (nameCount == 0) {
                        ftpDirs.Add(url);
                        if (recursive | dirsOnly) continue;
                        else break;
                    }
                    bool isFile = false;
                    // A single-entry listing is ambiguous: NLST on a file usually echoes the
                    // file's own name, while a folder may hold just one child. The entry is
                    // matched against the tail of the requested url to tell these apart.
                    if (nameCount == 1) {
                        var searchUrl = files[0].Trim().ToLower();
                        bool equal = urlLower.EndsWith(searchUrl);
                        if (!equal && searchUrl.Contains("/")) {
                            int slashPos = searchUrl.LastIndexOf('/');
                            // The entry's trailing segments are stripped one at a time until what
                            // is left matches the url's tail. For example, entry "a/b/c.txt"
                            // against url ".../a/b" matches after "/c.txt" is removed, which means
                            // the entry is a child, not the url itself.
                            while (slashPos > 0) {
                                searchUrl = searchUrl.Substring(0, slashPos);
                                equal = urlLower.EndsWith(searchUrl);
                                if (equal) break;
                                slashPos = searchUrl.LastIndexOf('/');
                            }
                            if (!equal) {
                                // A prefix that never matched is remembered in nonFiles. If the
                                // same prefix appears again, TryAdd fails and the entry is then
                                // treated as equal, which sends it through the SIZE probe instead
                                // of trusting the prefix.
                                var added = nonFiles.TryAdd(searchUrl, false);
                                if (!added) equal = true;
                            }
                        }
                        // An echoed name containing a slash is taken as the server returning the
                        // file's own path. A bare matching name is not trusted by itself and is
                        // confirmed with SIZE below.
                        isFile = equal && files[0].Contains("/");
                        // SIZE only succeeds on files, so a thrown exception here is swallowed and
                        // the url is treated as a directory. modUrl is used because the original
                        // scheme may not be one WebRequest.Create accepts.
                        if (!isFile) if (equal) try {
                                // The listing was read to its end; it is closed before the probe
                                // reuses the response, stream and reader variables.
                                try { reader.Close(); } catch { }
                                try { response.Close(); } catch { }
                                ftpWebRequest = (FtpWebRequest)WebRequest.Create(modUrl);
                                if (isSecure) try {
                                        ftpWebRequest.EnableSsl = true;
                                    } catch { } // throws if cpnnection is already bound to ssl.
                                ftpWebRequest.Method = "SIZE";
                                ftpWebRequest.Credentials = netCred;

                                response = (FtpWebResponse)ftpWebRequest.GetResponse();
                                responseStream = response.GetResponseStream();
                                reader = new StreamReader(responseStream);

                                reader.ReadToEnd();

                                isFile = true;
                            } catch { }
                    }
                    if (isFile) {
                        var urlName = url.Split('/').Last();
                        if (filenameRegex == null || filenameRegex.IsMatch(urlName))
                            filesList.Add(url);
                        if (recursive | dirsOnly) continue;
                        else break;
                    }
                    ftpDirs.Add(url);
                    files.Select((n) => {
                        var fname = n.Trim().ToLower();
                        // Some servers list full relative paths to descendants rather than bare
                        // names. When an entry already starts with this folder's name, that
                        // leading segment is dropped before joining, so "dir/x" under ".../dir"
                        // becomes ".../dir/x" and not ".../dir/dir/x". An entry equal to the url's
                        // tail, whole segments only, maps back to the url itself.
                        if (!urlLower.TrimEnd().EndsWith("/" + fname)) { // some directory listings just give relative entries/path to descendant nodes at any generation.
                            return url + (fname.StartsWith(dir)
                                ? n.Substring(n.IndexOf('/'))
                                : "/" + n
                            );
                        } else return url;
                    }).ForEach((n) => {
                        // For dirsOnly without recursive, only the first level's children are
                        // pushed, so each is popped once to classify it as a file or a dir. Later
                        // pops push nothing further. An entry that maps back to this url is the
                        // url's own name echoed, e.g. a file whose SIZE probe failed; listing it
                        // again would give the same entry without end, so it is taken as a file,
                        // as in a plain listing.
                        if ((recursive || (dirsOnly && firstPush)) && n != url)
                            namesStack.Push(n);
                        else if (!dirsOnly && (filenameRegex == null || filenameRegex.IsMatch(n.Split('/').Last())))
                            filesList.Add(n);
                    });
                    // firstPush is cleared only after the root's children are handled. A
                    // non-recursive plain listing exits after the single NLST.
                    if (recursive | dirsOnly) {
                        firstPush = false;
                    } else break;
                } catch (Exception e) {
                    // With ignoreAccessErrors, only an error whose message holds both "550" and
                    // "access" skips that url. Every other error, including timeouts from the
                    // server, still propagates.
                    if (ignoreAccessErrors) {
                        var msg = e?.Message?.ToLower() ?? "";
                        if (msg.Contains("550") && msg.Contains("access")) continue;
                    }
                    throw;
                } finally {
                    // The same response, stream and reader variables are reused across iterations
                    // and by the SIZE probe. Each is closed separately so that one failure to
                    // close does not stop the others from closing.
                    try { if (responseStream != null) responseStream.Close(); } catch { }
                    try { if (response != null) response.Close(); } catch { }
                    try { if (reader != null) reader.Close(); } catch { }
                }
                // The limit is checked against the raw totals, but the returned set is filtered
                // and may exclude the root. If filtering leaves fewer than maxResults, the walk
                // goes on.
                if (filesList.Count + ftpDirs.Count >= maxResults) {
                    List<string> ret2 = filesList;
                    if (!includeDirs) ret2 = filesList.Where((f) => f != ftpUrl).OrderBy((n) => n)
                        .ToList();
                    else if (dirsOnly) ret2 = ftpDirs.Where((d) => d != ftpUrl).OrderBy((n) => n)
                        .ToList();
                    else ret2 = filesList.Concat(ftpDirs).Where((n) => n != ftpUrl).OrderBy((n) => n)
                        .ToList();
                    int ret2Count = ret2.Count;
                    if (ret2Count == maxResults) return ret2;
                    else if (ret2Count > maxResults) return ret2.Take(maxResults).ToList();
                }
            }
            // The root url itself is excluded from the result. Results are sorted ordinally so
            // that repeated calls give a stable order.
            List<string> ret = filesList;
            if (!includeDirs) ret = filesList.Where((f) => f != ftpUrl).OrderBy((n) => n)
                .ToList();
            else if (dirsOnly) ret = ftpDirs.Where((d) => d != ftpUrl).OrderBy((n) => n)
                .ToList();
            else ret = filesList.Concat(ftpDirs).Where((n) => n != ftpUrl).OrderBy((n) => n)
                .ToList();
            // On timeout, the partial results are handed out through preTimeoutFound before
            // throwing. If none were gathered, it stays null.
            if (timedOut) {
                if (ret.Count > 0) preTimeoutFound = ret;
                throw new TimeoutException("Searching {0} exceeded {1} seconds".Fmt(ftpUrl, timeoutSeconds));
            }

            return ret;
        }

        /// <summary>
        /// Creates FTP directories required by the URL
        /// </summary>
        public static void CreateFtpDirectories(string ftpUrl, string username = null, string pwd = null) {
            if (ftpUrl.IsNullOrWhitespace()) return;
            ftpUrl = ftpUrl.Replace("\\", "/");
            var children = new Dictionary<string, bool>();
            var ftpDirName = ftpUrl.TrimStart();
            bool longScheme = ftpUrl.IndexOf(':') > 3;
            while (true) {
                ftpDirName = Path.GetDirectoryName(ftpDirName)?.Replace("\\", "/");
                // The walk goes up until only the host is left, or until a parent repeats. That
                // host-only check is where the offsets 7/8 come in.
                if (ftpDirName.IsNullOrWhitespace() || children.ContainsKey(ftpDirName)) break;
                else if (ftpDirName.LastIndexOf('/') < (longScheme ? 8 : 7)) break;
                else if (ftpDirName.Length > 6 && ftpDirName[5] != '/')
                    ftpDirName = ftpUrl.Substring(0, longScheme ? 7 : 6) + ftpDirName.Substring(longScheme ? 6 : 5);
                children[ftpDirName] = false;
            }
            // Directories are sorted shortest first so that parents are created before their
            // children.
            List<string> childrenOrdered = children.Keys.OrderBy((k) => k.Length).ToList();
            FtpWebResponse response = null;
            Stream responseStream = null;
            StreamReader reader = null;
            Exception lastErr = null;
            bool success = false;
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            foreach (var child in childrenOrdered) {
                try {
                    var ftpWebRequest = GetFtpWebRequest(child, out var isSecure, out var modUrl);
                    ftpWebRequest.Method = "MKD";
                    username = username ?? Environment.UserName;
                    pwd = pwd ?? "user@mail.example";
                    ftpWebRequest.Credentials = new NetworkCredential(username, pwd);

                    response = (FtpWebResponse)ftpWebRequest.GetResponse();
                    responseStream = response.GetResponseStream();
                    reader = new StreamReader(responseStream);

                    reader.ReadToEnd();

                    success = true;
                    lastErr = null;
                } catch (Exception e) {
                    // MKD failures on folders that already exist are expected. The first error is
                    // kept, and it is thrown only if no MKD succeeded.
                    lastErr = lastErr ?? e;
                } finally {
                    try { if (responseStream != null) responseStream.Close(); } catch { }
                    try { if (response != null) response.Close(); } catch { }
                    try { if (reader != null) reader.Close(); } catch { }
                }
            }
            if (!success && lastErr != null)
                throw lastErr;
        }

        /// <summary>
        /// Downloads an FTP file.
        /// </summary>
        public static bool DownloadFtpFile(string targetFilename, string ftpUrl, string username = null, string pwd = null) {
            if (targetFilename.IsNullOrWhitespace() || ftpUrl.IsNullOrWhitespace()) return false;
            ftpUrl = ftpUrl.Replace("\\", "/");
            // The local folder is created first so that writing the file cannot fail for a missing
            // directory. A bare file name has no folder part, so its full path is used.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilename)));
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            byte[] bytes = null;

            using var wc = new WebClient();
            wc.Credentials = new NetworkCredential(username, pwd);
            bytes = wc.DownloadData(ftpUrl);

            FileOperations.WriteFileBytes(bytes, targetFilename);

            return File.Exists(targetFilename);
        }
        /// <summary>
        /// Downloads an HTTP file.
        /// </summary>
        public static bool DownloadHttpFile(string targetFilename, string httpUrl, string username = null, string pwd = null) {
            if (targetFilename.IsNullOrWhitespace() || httpUrl.IsNullOrWhitespace()) return false;
            httpUrl = httpUrl.Replace("\\", "/");
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetFilename)));
            if (username == null && pwd == null) GetCreds(httpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            byte[] bytes = null;

            using var wc = new WebClient();
            // Some HTTP servers turn away requests that have no User-Agent.
            wc.Headers.Add(HttpRequestHeader.UserAgent, "Other");
            // Credentials are attached only when the password is non-blank.
            if (pwd.IsNotWhite()) wc.Credentials = new NetworkCredential(username, pwd);
            bytes = wc.DownloadData(httpUrl);

            FileOperations.WriteFileBytes(bytes, targetFilename);

            return File.Exists(targetFilename);
        }

        /// <summary>
        /// Attempts to upload an FTP file.  If requireDir is false, then upon fail it will try to
        /// create any non-existent directories and try again.
        /// </summary>
        public static bool UploadFtpFile(string sourcePath, string ftpUrl, string username = null, string pwd = null,
            bool requireDir = false
        ) {
            if (sourcePath.IsNullOrWhitespace() || !File.Exists(sourcePath) || ftpUrl.IsNullOrWhitespace())
                return false;
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            var ret = false;
            try {
                // The first attempt's exception is swallowed. The retry after creating directories
                // is not guarded, so its error reaches the caller.
                ret = Upload(sourcePath, ftpUrl, username, pwd);
            } catch { }
            if (!ret) {
                if (!requireDir) CreateFtpDirectories(ftpUrl, username, pwd);
                ret = Upload(sourcePath, ftpUrl, username, pwd);
            }
            return ret;
        }

        /// <summary>
        /// Attempts to append an FTP file.  If requireDir is false, then upon fail it will try to
        /// create any non-existent directories and try again.
        /// </summary>
        public static bool AppendFtpFile(string sourcePath, string ftpUrl, string username = null, string pwd = null,
            bool requireDir = false
        ) {
            if (sourcePath.IsNullOrWhitespace() || !File.Exists(sourcePath) || ftpUrl.IsNullOrWhitespace())
                return false;
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            var ret = false;
            try {
                // Append uses the same retry path as upload. The only difference is the APPE
                // method.
                ret = Upload(sourcePath, ftpUrl, username, pwd, true);
            } catch { }
            if (!ret) {
                if (!requireDir) CreateFtpDirectories(ftpUrl, username, pwd);
                ret = Upload(sourcePath, ftpUrl, username, pwd, true);
            }
            return ret;
        }

        /// <summary>
        /// Attempts to upload or append an FTP file.
        /// </summary>
        private static bool Upload(string sourcePath, string ftpUrl, string username, string pwd,
            bool append = false
        ) {
            if (sourcePath.IsNullOrWhitespace() || !File.Exists(sourcePath) || ftpUrl.IsNullOrWhitespace())
                return false;
            ftpUrl = ftpUrl.Replace("\\", "/");
            using (var client = new WebClient()) {
                client.Credentials = new NetworkCredential(username, pwd);
                client.UploadFile(ftpUrl, append ? WebRequestMethods.Ftp.AppendFile : WebRequestMethods.Ftp.UploadFile, sourcePath);
            }
            return true;
        }

        /// <summary>
        /// Determines if an FTP url is a file and if so the file is deleted. If not a file, recursive set to false, then the ftpUrl must be a directory
        /// that is empty and will be deleted. If recursive set to true, and ftpUrl is a directory then its descendants will also
        /// be deleted. All contained files and sub-dirs will be searchd iteratively and deleted.
        /// </summary>
        public static bool DeleteFtpFile(string ftpUrl, string username = null, string pwd = null, bool recursive = false, int timeoutSeconds = -1) {
            if (ftpUrl.IsNullOrWhitespace()) return false;
            ftpUrl = ftpUrl.Replace("\\", "/");
            if (username == null && pwd == null) GetCreds(ftpUrl, out username, out pwd);
            username = username ?? Environment.UserName;
            pwd = pwd ?? "user@mail.example";
            var netCred = new NetworkCredential(username, pwd);
            // Deepest paths are deleted first by sorting on descending length, so files and
            // subfolders go before their parents. The listing throws on timeout, so nothing is
            // deleted in that case. A url the listing holds both as a file and as a dir is
            // deleted once.
            var urlsToDelete = recursive
                ? GetFtpFiles(
                        ftpUrl, username, pwd, true, true, false, timeoutSeconds,
                        out _ /* will thrw before here + stored in files list if aplic. */
                    )?.Distinct().OrderByDescending((n) => n.Length).ThenByDescending((n) => n).ToList()
                : null;
            if (urlsToDelete == null) {
                urlsToDelete = new List<string>();
                urlsToDelete.Add(ftpUrl);
            }
            // The url itself is added last if the listing left it out, so the root is removed
            // after its contents.
            if (!urlsToDelete.Any((u) => u.Trim().ToLower() == ftpUrl.Trim().ToLower()))
                urlsToDelete.Add(ftpUrl);
            var ret = true;
            foreach (var url in urlsToDelete) {
                var ftpWebRequest = GetFtpWebRequest(url, out var isSecure, out var modUrl);
                ftpWebRequest.Credentials = netCred;
                ftpWebRequest.Method = "DELE";
                WebResponse response = null;
                // DELE is tried first. Its failure is taken to mean a directory, and RMD is then
                // attempted. If RMD fails too, the url was not deleted and the method returns false.
                try {
                    response = ftpWebRequest.GetResponse();
                } catch {
                    // delete failed, so try treat it as a directory.
                    try {
                        if (response != null) response.Close();
                        ftpWebRequest = (FtpWebRequest)WebRequest.Create(modUrl);
                        if (isSecure) try {
                            ftpWebRequest.EnableSsl = true;
                        } catch { } // throws if cpnnection is already bound to ssl.
                        ftpWebRequest.Credentials = netCred;
                        ftpWebRequest.Method = "RMD";
                        response = ftpWebRequest.GetResponse();
                    } catch { ret = false; }
                } finally {
                    try { if (response != null) response.Close(); } catch { }
                }
            }
            return ret;
        }

        private static void GetCreds(string url, out string username, out string pwd) {
            username = pwd = null;
            if (string.IsNullOrWhiteSpace(url)) return;
            // Only the text before the first '@' is used, and a url without one carries no
            // credentials (a last segment such as "host:21" is no user and password). Its last
            // path segment is split into user and password, and both must be non-blank for either
            // one to be set.
            if (!url.Contains('@')) return;
            var parts = url.Split('@')[0].Split('/').Last()
                .Split(':');
            if (parts.Length == 2 && parts[0].IsNotWhite() && parts[1].IsNotWhite()) {
                username = Uri.UnescapeDataString(parts[0]);
                pwd = Uri.UnescapeDataString(parts[1]);
            }
        }

        private static FtpWebRequest GetFtpWebRequest(string url, out bool isSecure, out string modUrl) {
            modUrl = url;
            isSecure = false;
            if (url.IsNullOrWhitespace()) return null;
            var urlL = url.TrimStart().ToLower();
            // ftps and ftpes mark TLS. They are reported through isSecure so that callers can
            // re-enable SSL on follow-up requests.
            isSecure = urlL.StartsWith("ftps:") || urlL.StartsWith("ftpes:");
            FtpWebRequest ret = null;
            try {
                ret = (FtpWebRequest)WebRequest.Create(url);
            } catch (Exception e) {
                // If the ftps or ftpes prefix is rejected as an unknown scheme, the url is
                // rewritten: ftpes becomes ftps, and then plain ftp if needed. If every rewrite
                // fails, the original error is rethrown.
                if (isSecure && e?.Message?.ToLower()?.Contains("prefix") == true) {
                    bool useFtps = urlL.StartsWith("ftpes:");
                    try {
                        modUrl = useFtps ? "ftps:" + url.Substring(6) : "ftp:" + url.Substring(5);
                        ret = (FtpWebRequest)WebRequest.Create(modUrl);
                    } catch (Exception x) {
                        if (useFtps && x?.Message?.ToLower()?.Contains("prefix") == true) {
                            try {
                                modUrl = "ftp:" + url.Substring(6);
                                ret = (FtpWebRequest)WebRequest.Create(modUrl);
                            } catch {
                                modUrl = url;
                                throw e; // throw original.
                            }
                        } else throw;
                    }
                } else throw;
            }

            if (isSecure) try {
                ret.EnableSsl = true;
            } catch { } // throws if cpnnection is already bound to ssl.
            return ret;
        }
    }
}
