/*
 * Finds a CappCentral configuration service, fetches app, config or resource packages from it, and
 * unpacks the result into a temporary directory. Requests are built by GetMessageBody or
 * GetResourceRequestMessageBody and passed to TryGetUpdate. TryGetUpdate tries endpoints in a
 * fixed order: a recently verified endpoint, caller-supplied entity endpoints, endpoints from the
 * local cappcentral.json, UDP broadcast discovery, hard-coded internal hosts and then hosted
 * hosts. Each candidate goes through TryGetFromCappCentral, which normalizes host, port and scheme
 * and posts chunked JSON over HTTP; only discovered endpoints fall back to a TCP message client.
 * The endpoint that last answered over HTTP is kept in static state shared by every instance for
 * sixty minutes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using DraleLio.Utils.Files;
using DraleLio.Utils.InProcPubSub;
using DraleLio.Utils.Networking;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Configuration {
    /// <summary>
    /// Instances own only the hard-coded endpoint lists; the verified endpoint, its timestamp and
    /// the progress channel are static, so every instance sees the same values.
    /// </summary>
    public class UpdateDownloader {
        /// <summary>
        /// Publish-only channel. TryGetFromCappCentralRestApi sends (path, fraction) tuples on it:
        /// 0 at start, chunk ratio after each chunk, 1 on completion and -1 on any failure.
        /// </summary>
        private static readonly InProcClient<Tuple<string, double>> _fileDownloadChannel = InProcClient<Tuple<string, double>>.CreatePubOnlyClient("update_downloader");

        protected const string CappCentralCfgFilename = "cappcentral.json";
        /// <summary>
        /// Used both as the UDP discovery port and as the default HTTP port; GetHttpClient leaves
        /// it out of the base URI.
        /// </summary>
        protected const int CappCentralPort = 443;
        /// <summary>
        /// Serves as the UDP reply wait per broadcast address and as the fail-fast HTTP timeout
        /// when the caller passes less than 1000 ms.
        /// </summary>
        protected const int DiscoverWaitInMillis = 2000;

        /// <summary>
        /// Tried only after discovery fails. An endpoint that answers here is appended to the
        /// in-memory config endpoints.
        /// </summary>
        protected readonly CappCentralEndpoint[] KnownInternalEndpoints = new CappCentralEndpoint[] {
                                                                  new CappCentralEndpoint() { host = "config-prod1.example", port = CappCentralPort },
                                                                  new CappCentralEndpoint() { host = "config-prod2.example", port = CappCentralPort }
                                                                };
        /// <summary>
        /// Last resort. A success here clears the recorded error but is not added to
        /// config.endpoints.
        /// </summary>
        protected readonly CappCentralEndpoint[] CommonHostedEndpoints = new CappCentralEndpoint[] {
                                                                   new CappCentralEndpoint() { host = "config-hosted.example", port = CappCentralPort }
                                                                };
        protected readonly string[] IgnorePatterns = new string[] { "/host/",
                                                            $"/{CappCentralCfgFilename}",
                                                            $"/{CappCentralCfgFilename.Replace(".json", "_prior.json")}" };

        /// <summary>
        /// Set only when a REST request succeeds. While it is younger than 60 minutes, TryGetUpdate
        /// uses it exclusively.
        /// </summary>
        protected static CappCentralEndpoint VerifiedGoodEndpoint { get; set; }
        protected static DateTime VerifiedGoodEndpointSetDtUtc { get; set; }

        /// <summary>
        /// A null appNameOverride or versionOverride falls back to Config.AppName or
        /// Config.AppVersion. The request also carries entity, user and this machine's host name.
        /// </summary>
        protected T GetMessageBody<T>(string configKey, string id, string appNameOverride, string versionOverride)
                                        where T : GetCappRequestMessage, new() {
            T requestBody = new T();
            requestBody.App = appNameOverride ?? Config.AppName; requestBody.Version = versionOverride ?? Config.AppVersion;
            requestBody.Entity = Config.Entity;
            requestBody.Username = Config.Username; requestBody.Hostname = Dns.GetHostName();
            requestBody.ConfigKey = configKey;
            requestBody.CurrentId = id;
            return requestBody;
        }

        /// <summary>
        /// Same fields as GetMessageBody, except that the resource name takes the App slot and the
        /// version is fixed at "1.0.0".
        /// </summary>
        protected T GetResourceRequestMessageBody<T>(string configKey, string id, string resourceName)
                                        where T : GetCappRequestMessage, new() {
            T requestBody = new T();
            requestBody.App = resourceName; requestBody.Version = "1.0.0";
            requestBody.Entity = Config.Entity;
            requestBody.Username = Config.Username; requestBody.Hostname = Dns.GetHostName();
            requestBody.ConfigKey = configKey;
            requestBody.CurrentId = id;
            return requestBody;
        }

        /// <summary>
        /// Returns null when no network is available or active, when no broadcast address replies,
        /// or when anything throws. The result is marked as discovered, which is what enables the
        /// socket fallback later.
        /// </summary>
        protected CappCentralEndpoint DiscoverEndpointOnNetwork(List<string> toLog) {
            if (!NetworkingHelpers.NetworksAreAvailable()) {
                toLog.Add("No network available; skipping discovery of CappCentral");
                return null;
            }
            if (!NetworkingHelpers.ActiveNetworkExists()) {
                toLog.Add("No active network exists; skipping discovery of CappCentral");
                return null;
            }

            toLog.Add("Attempting to discover CappCentral");
            try {
                var broadcastAddresses = GetBroadcastIpAddresses();
                toLog.Add($"Broadcasting to: {string.Join(",", broadcastAddresses.Select(add => add.ToString()))}");
                // The list always starts with the limited broadcast address, so at least one
                // thread is started and the event below is always eventually set.
                var nAttempts = broadcastAddresses.Length;
                var resetEvent = new ManualResetEvent(false);
                var toProcess = nAttempts;
                DiscoverServiceResponseBody csResponse = null;
                for (int i = 0 ; i < nAttempts; i++) {
                    // Copies the loop variable so each thread's lambda indexes its own address.
                    var idx = i;
                    ThreadStart ts = () => {
                        try {
                            using (var client = new UdpMessageClient(broadcastAddresses[idx], CappCentralPort)) {
                                // `?? csResponse` keeps an earlier reply when this thread's body
                                // is null. When several addresses reply, whichever thread writes
                                // last wins.
                                csResponse = client.GetResponseSync("CAPPCENTRAL_DISCOVERY_REQUEST", 1,
                                                                     timeoutInMillis: DiscoverWaitInMillis)
                                                    .GetBody<DiscoverServiceResponseBody>(0, false) ?? csResponse;
                            }
                        }
                        catch { /* Swallow */ }

                        // The decrement runs after the catch, so failed or timed-out threads still
                        // count. The last thread to finish releases the waiter.
                        if (Interlocked.Decrement(ref toProcess) == 0)
                            resetEvent.Set();
                    };
                    var thread = new Thread(ts) { IsBackground = true };
                    thread.Start();
                }
                // Has no timeout of its own. It returns once every thread has finished, which
                // takes roughly DiscoverWaitInMillis when nothing answers.
                resetEvent.WaitOne();

                if (csResponse == null)
                    return null;

                toLog.Add("Discovered CappCentral at {0}:{1}".Fmt(csResponse.Host, csResponse.Port));
                return new CappCentralEndpoint { host = csResponse.Host, port = csResponse.Port, discovered = true };
            }
            catch { /* swallow */ }
            return null;
        }

        private IPAddress[] GetBroadcastIpAddresses() {
            var ipAddresses = Dns.GetHostAddresses(string.Empty);
            // Keeps only addresses whose text splits into four dot-separated parts, which drops
            // IPv6 addresses. Dns.GetHostAddresses with an empty name returns the local machine's
            // addresses.
            ipAddresses = (ipAddresses ?? new IPAddress[0]).Where(ip => ip.ToString().Split('.').Length == 4).ToArray();

            var overallBc = new IPAddress[] { IPAddress.Broadcast };
            var lastSegmentOverrides = GetDirectedBroadCastAddress(ipAddresses, new int[] { 3 }) ?? new IPAddress[0];
            var lastTwoSegmentOverrides = GetDirectedBroadCastAddress(ipAddresses, new int[] { 2, 3 }) ?? new IPAddress[0];
            var lastThreeSegmentOverrides = GetDirectedBroadCastAddress(ipAddresses, new int[] { 1, 2, 3 }) ?? new IPAddress[0];

            return overallBc.Concat(lastSegmentOverrides)
                            .Concat(lastTwoSegmentOverrides)
                            .Concat(lastThreeSegmentOverrides)
                            .ToArray();
        }

        /// <summary>
        /// Sets the given octet positions to 255 in each address and ignores indices outside 0..3.
        /// Null input returns null, no indices returns the input unchanged, and a parse failure
        /// returns null, which callers replace with an empty array.
        /// </summary>
        private IPAddress[] GetDirectedBroadCastAddress(IPAddress[] ipAddresses, int[] sectionsToOverride) {
            if (ipAddresses == null)
                return null;
            if (sectionsToOverride == null || sectionsToOverride.Length == 0)
                return ipAddresses;

            try {
                return ipAddresses.Select(ip => {
                    var split = ip.ToString().Split('.');
                    sectionsToOverride.Where(idx => idx >= 0 && idx <= 3)
                                      .ForEach(idx => {
                                          split[idx] = "255";
                                      });
                    return IPAddress.Parse(string.Join(".", split));
                }).ToArray();
            }
            catch { /* swallow */ }

            return null;
        }

        /// <summary>
        /// Names the folder after the current UTC time to the second. If that folder already
        /// exists, it tries the suffixes ".1", ".2" and so on until one is free; the folder itself
        /// is not created here.
        /// </summary>
        protected string GetArchiveDir() {
            var dir = Path.Combine(Config.ConfigArchiveDirectory, HighResTimestamp.UtcNow().ToString("yyyyMMdd_HHmmss"));
            var dirToUse = dir;
            var nthAttempt = 1;
            while (Directory.Exists(dirToUse)) {
                dirToUse = $"{dir}.{nthAttempt}";
                nthAttempt++;
            }
            return dirToUse;
        }

        /// <summary>
        /// Copies each file matching filename to the same relative path under targetDir. Anything
        /// under a config-archive folder is skipped, so archives are never copied into the target.
        /// </summary>
        protected void CopyFile(string filename, string sourceDir, string targetDir, bool overwrite, bool topDirOnly) {
            var sourceDirWithSep = DirectoryOperations.AddPathSeparatorIfMissing(sourceDir);
            var targetDirWithSep = DirectoryOperations.AddPathSeparatorIfMissing(targetDir);
            List<string> srcFiles = null;
            // The marker and each candidate path are lowercased with forward slashes, so the match
            // works whatever the separator or case.
            var configArchiveFolder = $"{Path.DirectorySeparatorChar}config-archive{Path.DirectorySeparatorChar}".ToLower().Replace("\\", "/");
            if (topDirOnly) {
                srcFiles = DirectoryOperations.GetFiles(sourceDirWithSep, filename, false, true, false, int.MaxValue).Where(p => !p.ToLower().Replace("\\", "/").Contains(configArchiveFolder)).ToList();
            } else {
                srcFiles = FileOperations.FindFiles(filename, sourceDirWithSep, int.MaxValue).Where(p => !p.ToLower().Replace("\\", "/").Contains(configArchiveFolder)).ToList();
            }

            foreach (var srcFile in srcFiles) {
                // The relative part is taken by cutting off exactly sourceDirWithSep's length, so
                // returned paths must begin with that prefix.
                var targetFile = targetDirWithSep + srcFile.Substring(sourceDirWithSep.Length);
                // An existing target is kept unless overwrite is set. A failed copy is swallowed,
                // so the remaining files are still processed.
                if (!File.Exists(targetFile) || overwrite) {
                    Directory.CreateDirectory(Path.GetDirectoryName(targetFile));
                    try {
                        File.Copy(srcFile, targetFile, overwrite);
                    } catch { /* swallow */ }
                }
            }
        }

        /// <summary>
        /// Returns the first cappcentral.json under ConfigDirectory whose path does not contain
        /// /config-archive/. Returns null when the file search returns null.
        /// </summary>
        private static string FindCappCentralConfigFile() {
            var files = DirectoryOperations.GetFiles(Config.ConfigDirectory, CappCentralCfgFilename, true, true, false, int.MaxValue);
            if (files == null)
                return null;
            return files.FirstOrDefault(f => f?.Trim().ToLower().Replace("\\", "/").Contains("/config-archive/") != true);
        }

        /// <summary>
        /// If ConfigDirectory/host/cappcentral.json is missing, the first non-archived copy is
        /// moved there. If no copy exists, the host path is used anyway; for a missing path .NET
        /// returns a fixed early placeholder time instead of throwing, so errMsg stays null.
        /// </summary>
        public static DateTime GetCappCentralConfigUpdateTime(out string errMsg) {
            errMsg = null;
            try {
                var hostCfgFile = Path.Combine(Config.ConfigDirectory, "host", CappCentralCfgFilename);
                var hostCfgFilePath = hostCfgFile;
                if (!File.Exists(hostCfgFilePath)) {
                    hostCfgFilePath = FindCappCentralConfigFile();
                    if (hostCfgFilePath.IsNotWhite()) {
                        try {
                            Directory.CreateDirectory(Path.GetDirectoryName(hostCfgFile));
                            File.Copy(hostCfgFilePath, hostCfgFile);
                            // The original is deleted only after the copy is confirmed, so a
                            // failed copy leaves the file in place and its old path is still used.
                            if (File.Exists(hostCfgFile)) {
                                try { FileOperations.Delete(hostCfgFilePath); } catch { /* swallow */ }
                                hostCfgFilePath = hostCfgFile;
                            }
                        }
                        catch { /* swallow */ }
                    } else {
                        hostCfgFilePath = hostCfgFile;
                    }
                }

                if (string.IsNullOrWhiteSpace(hostCfgFilePath)) {
                    errMsg = "CappCentral config file not found";
                    return DateTime.MinValue;
                }

                return File.GetLastWriteTimeUtc(hostCfgFilePath);
            }
            catch (Exception ex) {
                errMsg = $"Problem getting CappCentral config last write time: {ex?.Message}";
                return DateTime.MinValue;
            }
        }

        /// <summary>
        /// Uses the same relocation as GetCappCentralConfigUpdateTime. The result is null only when
        /// reading the file throws. Every other failure yields an empty config with an empty
        /// endpoints array, so callers can iterate endpoints without null checks. filepath reports
        /// the path actually used.
        /// </summary>
        protected CappCentralClientConfig GetAndBackupCappCentralConfig(List<string> toLog, out string filepath) {
            CappCentralClientConfig cfg = null;
            filepath = null;

            try {
                var hostCfgFile = Path.Combine(Config.ConfigDirectory, "host", CappCentralCfgFilename);
                filepath = hostCfgFile;
                if (!File.Exists(filepath)) {
                    filepath = FindCappCentralConfigFile();
                    if (filepath.IsNotWhite()) {
                        try {
                            Directory.CreateDirectory(Path.GetDirectoryName(hostCfgFile));
                            File.Copy(filepath, hostCfgFile);
                            if (File.Exists(hostCfgFile)) {
                                try { FileOperations.Delete(filepath); } catch { /* swallow */ }
                                filepath = hostCfgFile;
                            }
                        }
                        catch { /* swallow */ }
                    } else {
                        filepath = hostCfgFile;
                    }
                }

                try {
                    if (File.Exists(filepath))
                        cfg = FileOperations.MultiTryLoadFromJsonFile<CappCentralClientConfig>(filepath, false, 10, 100);
                }
                catch (Exception ex) {
                    toLog.Add($"Problem reading CappCentral config file {filepath}: {ex?.Message}");
                    return null;
                }

                if (cfg == null) {
                    toLog.Add("No CappCentral config found");
                }
                else {
                    // Only a successfully loaded config is backed up, so an empty or unreadable
                    // file never overwrites the prior copy.
                    BackupConfig(filepath, cfg, toLog);
                }
            }
            catch { }

            // Reached after a successful load or a swallowed outer failure. Both paths guarantee a
            // non-null config with non-null endpoints.
            cfg = cfg ?? new CappCentralClientConfig();
            if (cfg.endpoints == null)
                cfg.endpoints = new CappCentralEndpoint[0];

            return cfg;
        }

        /// <summary>
        /// Writes the parsed object back out as JSON, not a byte copy, to cappcentral_prior.json
        /// beside the source file. A write failure is only logged.
        /// </summary>
        private void BackupConfig(string filepath, CappCentralClientConfig config, List<string> toLog) {
            if (config == null) 
                return;

            var backupPath = Path.Combine(Path.GetDirectoryName(filepath), CappCentralCfgFilename.Replace(".json", "_prior.json"));
            try {
                FileOperations.MultiTryWriteJsonFile(config, backupPath);
            }
            catch (Exception ex) {
                toLog.Add($"Problem writing CappCentral prior config file to {backupPath}: {ex?.Message}");
            }
        }

        /// <summary>
        /// Returns the first non-null response. GoodEndpoint and the first request error are
        /// reported through returnVals, and config.endpoints may be changed in memory; this method
        /// does not write the file.
        /// </summary>
        protected T TryGetUpdate<T, U>(ConfigMessageType messageType, CappCentralClientConfig config, IEnumerable<CappCentralEndpoint> entityEndpoints, U requestBody, 
                                       List<string> toLog, bool failFast, int timeoutMillis, bool skipDiscovery, GoodEndpointAndErrorReturn returnVals)
                        where T : GetCappResponseMessage, new()
                        where U : GetCappRequestMessage, new() {
            // A fresh object lets callees record results even when the caller passes null, though
            // the caller then cannot read them.
            if (returnVals == null)
                returnVals = new GoodEndpointAndErrorReturn();

            T ret = null;
            var endpoints = config?.endpoints ?? new CappCentralEndpoint[0];

            // Within 60 minutes of the last REST success, only the cached endpoint is tried. Its
            // result is returned even when null, skipping every fallback; after the window, the
            // full search runs.
            if (VerifiedGoodEndpoint != null) {
                var span = DateTime.UtcNow - VerifiedGoodEndpointSetDtUtc;
                if (span.TotalMinutes < 60) {
                    return TryGetFromCappCentral<T, U>(VerifiedGoodEndpoint, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
                }
            }

            // Entity endpoints with a blank host are skipped. With failFast, the first failure
            // returns null without trying config endpoints, discovery or the hard-coded lists.
            if (entityEndpoints != null) {
                foreach (var ep in entityEndpoints.Where(ee => string.IsNullOrWhiteSpace(ee?.host) == false)) {
                    ret = TryGetFromCappCentral<T, U>(ep, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
                    if (ret != null)
                        return ret;

                    if (failFast) {
                        toLog.Add("Did not find CappCentral on first attempt; failing fast...");
                        return null;
                    }
                }
            }

            // Config endpoints are tried in order; failFast does not cut this loop short.
            foreach (var ep in endpoints) {
                ret = TryGetFromCappCentral<T, U>(ep, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
                if (ret != null)
                    return ret;
            }

            // Skipping discovery also skips both hard-coded endpoint lists.
            if (skipDiscovery)
                return null;

            var epFromDiscovery = this.DiscoverEndpointOnNetwork(toLog);
            if (epFromDiscovery != null) {
                ret = TryGetFromCappCentral<T, U>(epFromDiscovery, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
                if (ret != null) {
                    // GoodEndpoint is set only on a REST success, so a socket-only success returns
                    // the result without recording the endpoint. The discovered endpoint is put
                    // first so it is tried before the existing ones; earlier errors are cleared
                    // because the call succeeded.
                    if (returnVals.GoodEndpoint != null) {
                        Config.SetCappCentralEndpoint(returnVals.GoodEndpoint);
                        config.endpoints = new CappCentralEndpoint[] { returnVals.GoodEndpoint }.Concat(endpoints).ToArray();
                        returnVals.RequestException = null;
                    }
                    return ret;
                }
            }

            toLog.Add("Trying to find CappCentral at hard-coded internal endpoints");
            foreach (var ep in this.KnownInternalEndpoints) {
                ret = TryGetFromCappCentral<T, U>(ep, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
                if (ret != null) {
                    if (returnVals.GoodEndpoint != null) {
                        Config.SetCappCentralEndpoint(returnVals.GoodEndpoint);
                        // Appended rather than prepended, so endpoints already in the config keep
                        // priority over the internal host.
                        config.endpoints = endpoints.Concat(new CappCentralEndpoint[] { returnVals.GoodEndpoint }).ToArray();
                        returnVals.RequestException = null;
                    }
                    return ret;
                }
            }

            toLog.Add("Trying to find CappCentral at hosted endpoints, but don't record as default");
            foreach (var ep in this.CommonHostedEndpoints) {
                ret = TryGetFromCappCentral<T, U>(ep, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
                if (ret != null) {
                    returnVals.RequestException = null;
                    return ret;
                }
            }

            // Logs the whole config and request body so a failed search can be diagnosed from the
            // log.
            toLog.Add("Unable to locate or get response from CappCentral; config:");
            toLog.Add(config?.ToPrettyJson());
            toLog.Add($"CappCentral request message body: {requestBody?.ToPrettyJson()}");
            return null;
        }

        private T TryGetFromCappCentral<T, U>(CappCentralEndpoint ep, U requestBody, ConfigMessageType messageType, List<string> toLog, 
                                              GoodEndpointAndErrorReturn returnVals, bool failFast = false, int timeoutMillis = 180000) 
                        where T : GetCappResponseMessage, new() 
                        where U : GetCappRequestMessage, new() {
            if (ep?.host.IsNullOrWhitespace() != false) {
                toLog?.Add("No cappcentral host info provided");
                return null;
            }

            var port = ep.port;
            // A valid port means secure unless it is 80. An out-of-range port leaves the choice
            // open until the host text is parsed.
            bool? secure = (port > 0 && port <= 65535) ? port != 80 : null;
            var segments = ep.host.Replace("\\", "/").Split('/').Where(p => p.IsNotWhite()).Select(p => p.Trim()).ToArray();
            string host = segments.FirstOrDefault();
            
            // A scheme prefix is recognized only when another segment follows it. An explicit http
            // or https overrides the port-based choice, while any other http-prefixed text keeps
            // that choice but still drops the first segment.
            if (segments?.Length > 1 && host?.StartsWith("http", StringComparison.OrdinalIgnoreCase) == true) {
                var protocol = host.Trim().TrimEnd(':').ToLower();
                if (protocol == "http") {
                    secure = false;
                }
                else if (protocol == "https") {
                    secure = true;
                }

                host = segments[1];
            }

            if (host?.Contains(":") == true) {
                segments = host.Split(':');
                host = segments[0].Trim();
                // The endpoint's port field wins. A port embedded in the host is used only when
                // the field is out of range.
                if (port <= 0 || port > 65535) {
                    if (int.TryParse(segments[1], out var parsedPort) && parsedPort > 0 && parsedPort <= 65535)
                        port = parsedPort;
                }
            }

            if (host.IsNullOrWhitespace()) {
                toLog?.Add($"Cannot get host from {ep?.host}");
                return null;
            }
            // With no usable port anywhere, 443 is used. An undecided scheme then becomes secure
            // unless the port is 80.
            if (port <= 0 || port > 65535)
                port = CappCentralPort;
            if (secure == null)
                secure = port != 80;

            var response = this.TryGetFromCappCentralRestApi<T, U>(host, port, secure.Value, requestBody, messageType, toLog, returnVals,
                                                                    failFast, timeoutMillis);
            // The original endpoint object, not the normalized host, is recorded as verified and
            // good.
            if (response != null) {
                Config.SetCappCentralEndpoint(ep);
                VerifiedGoodEndpoint = returnVals.GoodEndpoint = ep;
                VerifiedGoodEndpointSetDtUtc = DateTime.UtcNow;
            } else if (ep.discovered) {
                response = this.TryGetFromCappCentralSocket<T, U>(host, port, secure.Value, requestBody, messageType, toLog, returnVals, failFast, timeoutMillis);
            }

            return response;
        }

        /// <summary>
        /// Posts the request to api/v1/app, api/v1/configs or api/v1/resource depending on
        /// messageType. If the server splits the payload, chunks 1, 2, and so on are requested
        /// until the reported chunk number reaches the chunk count, and their base64 pieces are
        /// joined.
        /// </summary>
        private T TryGetFromCappCentralRestApi<T, U>(string host, int port, bool secure, U requestBody, ConfigMessageType messageType, List<string> toLog, 
                                                     GoodEndpointAndErrorReturn returnVals, bool failFast = false, int timeoutMillis = 180000) 
                where T : GetCappResponseMessage, new()
                where U : GetCappRequestMessage, new() {
            if (requestBody == null)
                return null;

            var client = this.GetHttpClient(host, port, secure, toLog);
            if (client == null)
                return null;

            try {
                var path = $"api/v1/{(messageType == ConfigMessageType.GetAppRequest ? "app" : (messageType == ConfigMessageType.GetConfigRequest ? "configs" : "resource"))}".Fmt();
                var index = 0;
                StringBuilder sb = null;
                var funcStart = HighResTimestamp.UtcNow();
                double elapsedSeconds = 0;
                T obj = null;
                // No progress is published for config requests or latest-id checks.
                var progressChannel = messageType == ConfigMessageType.GetConfigRequest || requestBody.ReturnLatestIdOnly ? null : _fileDownloadChannel;

                progressChannel?.Publish(new Tuple<string, double>(path, 0));
                while (true) {
                    var iterStart = HighResTimestamp.UtcNow();
                    index++;
                    requestBody.ChunkNumber = index;

                    HttpResponseMessage httpResponse;
                    try {
                        var content = new StringContent(requestBody.ToJson(), Encoding.UTF8, "application/json");
                        // Id-only checks are clamped to 1000..10000 ms. So the untimed branch
                        // below never runs for them.
                        if (requestBody.ReturnLatestIdOnly)
                            timeoutMillis = Math.Max(1000, Math.Min(timeoutMillis, 10000));
                        // With no fail-fast and a non-positive timeout, no cancellation token is
                        // used; the client's own 180-second timeout still applies.
                        if (!failFast && timeoutMillis <= 0) {
                            httpResponse = client?.PostAsync(path, content)?.Result;
                        } else {
                            // With failFast, a timeout over 10000 becomes 5000 and one under 1000
                            // becomes 2000; for example, 180000 becomes 5000 while 7000 stays.
                            // Without failFast, the timeout is clamped to 5000..300000.
                            if (failFast) {
                                if (timeoutMillis > 10000)
                                    timeoutMillis = 5000;
                                else if (timeoutMillis < 1000)
                                    timeoutMillis = DiscoverWaitInMillis;
                            } else {
                                timeoutMillis = Math.Max(5000, Math.Min(timeoutMillis, 300000));
                            }

                            // From the second chunk on, fail-fast compares total time since the
                            // first request against the timeout, so the budget covers all chunks
                            // together.
                            if (failFast && index > 1 && (iterStart - funcStart).TotalMilliseconds > timeoutMillis) {
                                toLog?.Add($"Timing out early due to fail fast for path {path} (chunk num = {(requestBody.ReturnLatestIdOnly ? "check" : index.ToString())})".Fmt());
                                progressChannel?.Publish(new Tuple<string, double>(path, -1));
                                return null;
                            }

                            var cancelTokenSrc = new CancellationTokenSource();
                            cancelTokenSrc.CancelAfter(TimeSpan.FromMilliseconds(timeoutMillis));
                            httpResponse = client?.PostAsync(path, content, cancelTokenSrc.Token)?.Result;
                        }
                    }
                    catch (Exception ex) {
                        bool success;
                        // The blocking .Result wraps failures, including cancellation, in
                        // AggregateException. That wrapper is unwrapped with GetInnermostException
                        // before being recorded.
                        if (ex is AggregateException)
                            ex = ex.GetInnermostException(out success);
                        // Only the first error is kept, across every endpoint tried with the same
                        // returnVals.
                        if (returnVals.RequestException == null)
                            returnVals.RequestException = ex;
                        toLog?.Add($"Problem posting cappcentral request to path {path}: {ex?.Message}".Fmt());
                        progressChannel?.Publish(new Tuple<string, double>(path, -1));
                        return null;
                    }


                    var elapsedSince = (HighResTimestamp.UtcNow() - iterStart).TotalSeconds;
                    elapsedSeconds += elapsedSince;
                    toLog?.Add($"Elapsed Web request seconds for {(requestBody.ReturnLatestIdOnly ? "check" : $"chunk {index}")}: {Math.Round(elapsedSince, 2)}".Fmt());

                    // A non-success status ends the attempt at this endpoint without a retry.
                    if (httpResponse?.IsSuccessStatusCode != true) {
                        toLog?.Add($"Result status code = {httpResponse?.StatusCode}");
                        progressChannel?.Publish(new Tuple<string, double>(path, -1));
                        return null;
                    }

                    var exThrown = false;
                    string responseJson = null;
                    try {
                        responseJson = httpResponse.Content.ReadAsStringAsync().Result;
                    }
                    catch (Exception ex) {
                        exThrown = true;
                        if (returnVals.RequestException == null)
                            returnVals.RequestException = ex;
                        toLog?.Add($"Problem getting content from cappcentral response sent to path {path}: {ex?.Message}".Fmt());
                    }

                    if (responseJson.IsNullOrWhitespace()) {
                        if (!exThrown)
                            toLog?.Add($"No content in response from cappcentral request to {path} (chunk number {(requestBody.ReturnLatestIdOnly ? "check" : index.ToString())})".Fmt());
                        progressChannel?.Publish(new Tuple<string, double>(path, -1));
                        return null;
                    }

                    try {
                        obj = responseJson.ToObjectFromJson<T>();
                        // Fewer than two chunks means the whole payload came in this one response,
                        // which is returned as is.
                        if (obj.NumberOfChunks < 2) {
                            break;
                        }
                        else {
                            if (sb == null)
                                sb = new StringBuilder(40000000);

                            sb.Append(obj.GZippedDirBase64);
                            if (obj.ChunkNumber >= obj.NumberOfChunks)
                                break;
                        }

                        // Example: chunk 3 of 4 publishes 0.75. Math.Max keeps a zero chunk count
                        // from dividing by zero.
                        progressChannel?.Publish(new Tuple<string, double>(path, (double)obj.ChunkNumber / Math.Max((double)1, obj.NumberOfChunks)));
                    }
                    catch (Exception ex) {
                        if (returnVals.RequestException == null)
                            returnVals.RequestException = ex;
                        // The logged response is cut to 1500 characters.
                        toLog?.Add($"Problem getting response object from cappCentral response to path {path}; err = {ex?.Message}; response = {(responseJson.Length > 1500 ? $"{responseJson.Substring(0, 1500)}..." : responseJson)}".Fmt());
                        progressChannel?.Publish(new Tuple<string, double>(path, -1));
                        return null;
                    }
                }

                toLog?.Add($"Elapsed Web request seconds: {Math.Round(elapsedSeconds, 2)}");
                // Only multi-chunk downloads replace the last chunk's base64 text with the joined
                // text of all chunks.
                if (obj != null && sb != null)
                    obj.GZippedDirBase64 = sb.ToString();

                progressChannel?.Publish(new Tuple<string, double>(path, 1));
                return obj;
            }
            catch {
                // Rethrows unchanged; the finally still disposes the HttpClient created for this
                // call.
                throw;
            }
            finally {
                try { client?.Dispose(); } catch { /* swallow */ }
            }
        }

        /// <summary>
        /// Returns null and logs instead of throwing if the client cannot be built.
        /// </summary>
        private HttpClient GetHttpClient(string authHost, int port, bool secure, List<string> toLog) {
            HttpClient client = null;
            try {
                Uri baseUri = new Uri($"http{(secure ? "s" : "")}://{authHost}{(port == CappCentralPort || port == 80 ? "" : $":{port}")}/");

                // No proxy and the process's default credentials. The 180-second client timeout
                // caps any longer per-request cancellation time set by the caller.
                client = new HttpClient(new HttpClientHandler() { UseProxy = false, Proxy = null, UseDefaultCredentials = true }) {
                    Timeout = TimeSpan.FromSeconds(180)
                };
                client.BaseAddress = baseUri;
                client.DefaultRequestHeaders.ConnectionClose = false;
                client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("text/plain"));
                // Pooled connections to this base URI are closed and reopened after 300000 ms
                // (five minutes).
                ServicePointManager.FindServicePoint(baseUri).ConnectionLeaseTimeout = 300000;
                return client;
            }
            catch (Exception ex) {
                try {
                    client?.Dispose();
                }
                catch { /* swallow */ }
                toLog?.Add($"Problem creating http client for auth host {authHost}: {ex?.Message}".Fmt());
            }
            return null;
        }

        /// <summary>
        /// Sends the same request body as a typed message over TCP, using TLS when secure. The
        /// numeric type is messageType cast to short.
        /// </summary>
        private T TryGetFromCappCentralSocket<T, U>(string host, int port, bool secure, U requestBody, ConfigMessageType messageType, List<string> toLog, GoodEndpointAndErrorReturn returnVals, 
                                                    bool failFast = false, int timeoutMillis = 180000) 
                                    where T : GetCappResponseMessage, new()
                                    where U : GetCappRequestMessage, new() {
            string reqMsgTypeName = "APP_REQUEST";
            if (messageType == ConfigMessageType.GetConfigRequest)
                reqMsgTypeName = "CONFIG_REQUEST";
            else if (messageType == ConfigMessageType.GetResourceRequest)
                reqMsgTypeName = "RESOURCE_REQUEST";

 
            try {
                using (var client = new TcpMessageClient(host, port, useTLS: secure)) {
                    // Fail-fast uses a flat 5000 ms; otherwise the caller's timeout is passed
                    // through unclamped.
                    var resp = client.GetResponseSync<U>(reqMsgTypeName, (short)messageType, requestBody, timeoutInMillis: failFast ? 5000 : timeoutMillis);
                    return resp.GetBody<T>(0, false);
                }
            }
            catch (Exception ex) {
                // Unlike the REST path, this overwrites any earlier recorded error.
                returnVals.RequestException = ex;
                toLog.Add($"Problem getting from CappCentral: {ex?.Message}");
            }
            return null;
        }

        /// <summary>
        /// Prefers the raw GZippedDir bytes and falls back to decoding GZippedDirBase64, which
        /// holds the joined chunks for multi-chunk downloads. The returned directory has any config
        /// wrapper folders flattened.
        /// </summary>
        protected string ExtractToTempDir(GetCappResponseMessage response) {
            var tempDir = DirectoryOperations.GetTempDir("FileUpdater");
            DirectoryOperations.DecompressToDirectory(response.GZippedDir?.Length > 0 ? response.GZippedDir : response.GZippedDirBase64?.FromBase64(), tempDir, null);
            PullConfigFilesUpToTempDir(tempDir);
            return tempDir;
        }

        /// <summary>
        /// Descends while the current folder has exactly one subfolder whose name ends in "config",
        /// case-insensitively. It then copies the deepest such folder's contents up into tempDir
        /// and recursively deletes the first wrapper. For example, tempDir/config/config/a.json
        /// becomes tempDir/a.json.
        /// </summary>
        private void PullConfigFilesUpToTempDir(string tempDir) {
            string[] retDirs = null;
            var currDir = tempDir;
            while (true) {
                var dirs = Directory.GetDirectories(currDir);
                // Zero or several subfolders stop the descent; loose files beside a single
                // subfolder do not.
                if ((dirs?.Length ?? 0) != 1) {
                    break;
                }
                var dir = DirectoryOperations.AddPathSeparatorIfMissing(dirs[0]);
                if (!dir.ToLower().EndsWith($"config{Path.DirectorySeparatorChar}")) {
                    break;
                }

                currDir = dir;
                if (retDirs == null)
                    retDirs = new string[] { currDir };
            }

            // No wrapper folder was found, so nothing is moved.
            if (currDir == tempDir)
                return;

            DirectoryOperations.CopyFiles(currDir, tempDir, true, false, 180);
            DirectoryOperations.Delete(retDirs[0], true);
        }

        /// <summary>
        /// Overwrites the file at path with the config as JSON. A write failure is logged, not
        /// thrown.
        /// </summary>
        protected void WriteUpdatedCappCentralConfig(CappCentralClientConfig config, string path, List<string> toLog) {
            try {
                FileOperations.MultiTryWriteJsonFile(config, path);
            }
            catch (Exception ex) {
                toLog.Add($"Problem writing CappCentral config file to {path}: {ex.Message}");
            }
        }
    }
}
