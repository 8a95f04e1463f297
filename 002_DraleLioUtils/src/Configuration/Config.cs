namespace DraleLio.Utils.Configuration
{
    using Cryptography;
    using Files;
    using InProcPubSub;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Security.Claims;
    using System.Security.Principal;
    using System.Text;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Threading;
    using TypeExtensions;

    /// <summary>
    /// 
    /// To Use:
    /// 
    /// (1) On main thraed startup, call InitConfig to initalize the system.
    /// 
    /// (2) Each place in code to use it, call Config.GetStringVal("key").
    /// 
    ///     Available retrieval methods are GetStringVal, GetIntVal, and GetBoolVal. There are also
    ///     TryGetStringVal and IsDefined methods to find out if a config item exists.
    /// 
    /// Configuration Files:
    /// 
    /// Config .cfg files are read from the following locations below the config root directory:
    /// 
    /// [root]/config/default/default.cfg
    /// [root]/config/default/entity.cfg
    /// [root]/config/host/[hostname]/localhost.cfg
    /// [root]/config/host/localhost.cfg
    /// [root]/config/user/[username]/[username].cfg
    /// [root]/config/user/[username].cfg
    /// [root]/config/env/[env]/[env].cfg
    /// [root]/config/env/[env].cfg
    /// 
    /// All of the above files are not required, and user, host, and env take precedence in decreasing order.
    /// Command line switches override all config file values.
    /// 
    /// </summary>
    public static class Config
    {
        public static void InitConfig(string appName, string appVersion, string username, string configRootDirectory, string[] commandLineArgs, Action killCallback, bool safeCallbacks = false)
        {
            InstanceUuid = Guid.NewGuid().ToString().ToUpper();
            AppName = appName;
            AppVersion = appVersion;
            Username = username ?? ClaimsPrincipal.Current?.Identity?.Name;

            // Switches must be parsed before GetAssemblyDir and GetConfigRootDir, which read the
            // codebase and configdir switches.
            SetCommandLineFlagsAndSwitches(commandLineArgs);

            var isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            IsLinux = isLinux; // cache this value so that other classes can access this w/o re-evaluating it

            // because some linux applications have an embedded .exe suffix, only the contextual default file extension for linux configs will be supported
            if (isLinux)
            {
                DefaultCfgFilename = "default_linux.cfg";
            }

            // The assembly directory must be set before GetConfigRootDir, which falls back to it.
            _assemblyDirectory = GetAssemblyDir();
            ConfigDirectory = GetConfigRootDir(appName, configRootDirectory?.Trim(), isLinux);
            // Settings can only be loaded after ConfigDirectory is set, because file paths are
            // built from it.
            _allKvps = GetAllConfigKvps();
            ConfigFileWatcher.StartWatch(killCallback, safeCallbacks);
        }

        public static void InitConfig(string appName, string appVersion, string[] args, Action killCallback)
        {
            string username = (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? ClaimsPrincipal.Current?.Identity?.Name : WindowsIdentity.GetCurrent()?.Name) ?? "unknown";
            username = username.Replace("\\", "/").Split('/').Last();

            InitConfig(appName, appVersion, username, GetFirstParamIfConfigDir(args), args, killCallback);
        }

        private static string GetFirstParamIfConfigDir(string[] args)
        {
            if (args == null || args.Length == 0)
                return null;

            // If -configdir found anywhere in the args, then ignore the first argument
            var lowerCaseArgs = args.Select(a => a?.Trim()?.ToLower());
            if (lowerCaseArgs.Any(a => a != null && (a.StartsWith("-configdir") || a.StartsWith("/configdir"))))
                return null;

            var firstArg = args[0];
            var isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
            // A first argument is treated as the config root only if it looks like a path: it
            // contains '/', or on Windows also '\'.
            if (firstArg.Contains("/") || (!isLinux && firstArg.Contains("\\"))) // first arg is a directory path
                return firstArg;

            return null;
        }

        public static string InstanceUuid { get; private set; } // UUID unique to this running instance (set in-memory)

        public static string AppName { get; private set; }

        public static string AppVersion { get; private set; }

        public static string Entity
        {
            get
            {
                return _entity;
            }
        }

        public static string Username { get; private set; } // default to windows user name (cross platform, unlike environment user name)
        public static bool IsLinux { get; private set; } // cache the result of this expensive call

        public static bool FlagIsSet(string flag) => flag != null && CommandLineFlags.Contains(flag.Trim().ToLower());

        public static bool IsDefined(string key) => key != null && _allKvps.ContainsKey(key.Trim().ToLower());

        /// <summary>
        /// Throws if the key is null or not defined. Use TryGetStringVal when the key may be
        /// absent.
        /// </summary>
        public static string GetStringVal(string key) => _allKvps[key.Trim().ToLower()];

        public static string TryGetStringVal(string key) => key != null && _allKvps != null && _allKvps.TryGetValue(key.Trim().ToLower(), out var result) ? result : null;

        public static int GetIntVal(string key) => int.Parse(_allKvps[key.Trim().ToLower()]);

        public static double GetDoublVal(string key) => double.Parse(_allKvps[key.Trim().ToLower()]);

        public static bool GetBoolVal(string key) => bool.Parse(_allKvps[key.Trim().ToLower()]);

        public static T GetConfigObjFromJsonFile<T>(string filename)
        {
            filename = CleanupFilename(filename);

            // GetOrAdd evaluates GetProcessedJsonText before the cache lookup, so the file is read
            // and processed on every call even when a cached entry exists. The cached text is what
            // gets returned.
            return JsonConfigs.GetOrAdd(filename, GetProcessedJsonText(filename, _allKvps)).ToObjectFromJson<T>();
        }

        public static T[] GetConfigArrayFromJsonFile<T>(string filename)
        {
            filename = CleanupFilename(filename);

            // A null result (no file found) is cached too, so later calls keep returning null
            // until HandleConfigFileChange stores new text for this name.
            var text = JsonConfigs.GetOrAdd(filename, GetProcessedJsonText(filename, _allKvps));
            if (text == null)
            {
                return null;
            }

            // When the file holds a single object rather than an array, the array parse yields
            // null. The object is then wrapped in a one-element array, or an empty array if it
            // parses to null as well.
            var result = text.ToObjectFromJson<T[]>();
            if (result == null)
            {
                var obj = text.ToObjectFromJson<T>();
                result = (obj == null) ? new T[0] : new[] { obj };
            }

            return result;
        }

        public static void SetEntity(string entity)
        {
            if (!string.IsNullOrWhiteSpace(entity))
            {
                _entity = entity;
            }
        }

        public static bool IsDevelopment() => IsDefined("is-dev") && GetBoolVal("is-dev");

        private static string DefaultCfgFilename = "default.cfg";

        private static readonly string ConfigArchiveFolder = "config-archive";
        private static Dictionary<string, string> _allKvps = new Dictionary<string, string>();
        private static readonly HashSet<string> CommandLineFlags = new HashSet<string>();
        private static Dictionary<string, string> CommandLineSwitches = new Dictionary<string, string>();

        private static readonly ConcurrentDictionary<string, string> JsonConfigs = new ConcurrentDictionary<string, string>();

        private static string _entity;
        private const string MultilineStart = "<multiline>";
        private const string MultilineEnd = "</multiline>";

        private static string CleanupFilename(string filename)
        {
            // Linux file names are case-sensitive, so there the name keeps its case.
            filename = RuntimeInformation.IsOSPlatform(OSPlatform.Linux) ? filename.TryTrim() : filename.TryTrim().TryToLower();

            if (filename.Contains("\\") || filename.Contains("/"))
            {
                if (File.Exists(filename))
                {
                    return filename.Replace("\\", "/");
                }

                filename = Path.GetFileName(filename);
            }

            return filename;
        }

        private static string GetProcessedJsonText(string filename, IDictionary<string, string> kvps)
        {
            kvps.TryGetValue("env", out var env);
            var text = GetRawJsonFileContents(filename, env);

            if (text == null)
            {
                return null;
            }

            if (IsEncryptedJson(text))
            {
                text = RemoveEncryptionPrefix(text);
                var encryptor = new StringEncryptor();
                // The decryption key is the lower-cased bare file name, so the same file decrypts
                // the same way wherever it sits in the lookup order.
                var key = Path.GetFileName(filename)?.Trim()?.ToLower();

                try
                {
                    text = encryptor.Decrypt(text, key);
                }
                catch
                {
                    // leave the text as-is if it cannot be decrypted
                }
            }

            text = text.StripCStyleComments();
            // Each setting is substituted twice: first a quoted "${key}" becomes a JSON string, or
            // the bare literal null when the value is null; then any unquoted ${key} left inside a
            // longer string gets the value escaped as string content. Quoted forms must go first,
            // or the second pass would leave them wrapped in an extra pair of quotes.
            text = kvps.Aggregate(text, (modText, kvp) =>
            {
                var val = (kvp.Value == null) ? null : JsonEncodedText.Encode(kvp.Value, JavaScriptEncoder.UnsafeRelaxedJsonEscaping).Value;
                return modText.Replace("\"${" + kvp.Key + "}\"", (val == null) ? "null" : "\"{0}\"".Fmt(val), true).Replace("${" + kvp.Key + "}", val ?? "null", true);
            });

            // strip out unused injection placeholder (formatted '${placeholder}')
            text = text.StripCStyleComments();
            text = text.StripInjectedVals();

            return text;
        }

        private static bool IsEncryptedJson(string text) => text?.Trim().StartsWith(EncryptorDecryptor<string>.Prefix) ?? false;

        /// <summary>
        /// Everything up to and including the first '|' is dropped. If there is no '|', IndexOf
        /// returns -1 and the whole text is kept.
        /// </summary>
        private static string RemoveEncryptionPrefix(string text) => text.Substring(text.IndexOf('|') + 1);

        private static string GetRawJsonFileContents(string filename, string env)
        {
            if (File.Exists(filename))
            {
                return filename.MultiTrySlurpFile(); // return the file passed in
            }

            env = env.TryTrim();

            var list = new List<string>();

            // Candidates are checked in this order and the first one that exists wins: user, host,
            // env, the config root, then default. This order is not the same as the .cfg
            // precedence.
            list.Add("{0}/user/{1}".Fmt(ConfigDirectory, filename));
            list.Add("{0}/user/{1}/{2}".Fmt(ConfigDirectory, Username, filename));
            list.Add("{0}/host/{1}".Fmt(ConfigDirectory, filename));
            list.Add("{0}/host/{1}/{2}".Fmt(ConfigDirectory, Dns.GetHostName(), filename));
            list.Add("{0}/env/{1}".Fmt(ConfigDirectory, filename));
            // When env is empty, this path collapses to "{dir}/env/{file}", the same as the
            // previous entry.
            list.Add("{0}/env/{1}{2}".Fmt(ConfigDirectory, string.IsNullOrEmpty(env) ? string.Empty : "{0}/".Fmt(env), filename));
            list.Add("{0}/{1}".Fmt(ConfigDirectory, filename));
            list.Add("{0}/default/{1}".Fmt(ConfigDirectory, filename));

            var result = list.FirstOrDefault(File.Exists);
            if (result == null)
            {
                // as an alternative, find the first file that matches the static filename (if unique) - skip this option when file is in an archive directory (other tools use this directory convention)
                result = filename.FindFiles(ConfigDirectory).FirstOrDefault(x => !x.ToLower().Contains($"{Path.DirectorySeparatorChar.ToString()}{ConfigArchiveFolder}{Path.DirectorySeparatorChar.ToString()}"));
            }

            return result?.MultiTrySlurpFile();
        }

        public static bool CappCentralUpdatesOn
        {
            get
            {
                var key = "disable-cappcentral-updates";
                return !IsDefined(key) || !GetBoolVal(key);
            }
        }

        public static bool CappCentralDiscoveryOn
        {
            get
            {
                var key = "disable-cappcentral-discovery";
                return !IsDefined(key) || !GetBoolVal(key);
            }
        }

        private static List<CappCentralEndpoint> _cappCentralEndpoints = new List<CappCentralEndpoint>();
        public static IEnumerable<CappCentralEndpoint> CappCentralEndpoints => _cappCentralEndpoints;

        // this method is only to be used by CappFabric as some of these endpoints can be discovered dynamically
        public static void SetCappCentralEndpoint(CappCentralEndpoint endpoint)
        {
            // Copy, modify, then swap the reference, so that readers enumerating
            // CappCentralEndpoints never see a list that is being changed.
            var endpoints = _cappCentralEndpoints.CopyThreadSafe();
            endpoints.Insert(0, endpoint); // Always set most recent endpoint at top of list
            // Duplicates are keyed on lower-cased host plus port, for example "Srv:443" and
            // "srv:443". The first occurrence is kept, which is the newly inserted endpoint.
            _cappCentralEndpoints = endpoints.DistinctByRL(e => "{0}:{1}".Fmt(e.host?.Trim().ToLower(), e.port)).ToList();
        }
        public static string ConfigDirectory // top level directory for all config directories
        {
            get => _configDirectory;

            private set
            {
                _configDirectory = CreateConfigTopLevelDir(value);
                ConfigFileWatcher.SetWatchedDir(_configDirectory); // point the watcher at the config root directory (may include subdirectories)
            }
        }

        public static string ConfigArchiveDirectory // top level directory for old config file backups
        {
            get
            {
                return Path.Combine(Directory.GetParent(_configDirectory).FullName, ConfigArchiveFolder);
            }
        }

        public static string AssemblyDirectory => _assemblyDirectory;

        private static string _configDirectory;
        private static string _assemblyDirectory;

        internal static string CreateConfigTopLevelDir(string path)
        {
            // Backslashes are normalised to '/', and a trailing slash is removed before the
            // "/config" check.
            path = path.Trim().Replace("\\", "/");

            if (path.EndsWith("/"))
            {
                path = path.Substring(0, path.Length - 1);
            }

            // If the path ends in "/config", a nested "config" folder is used only when one
            // exists. Otherwise the path is taken as-is.
            if (path.ToLower().EndsWith("/config")) // is already pointing to the config folder, use it as-is
            {
                var configPath = Path.Combine(path, "config");
                if (Directory.Exists(configPath))
                    path = configPath;
            }
            else // assume that the provided path is the one above the /config folder...
            {
                var configPath = Path.Combine(path, "config").Replace("\\", "/");
                if (Directory.Exists(configPath))
                    path = configPath;

            }

            return path;
        }

        private static InProcClient<string> _fileChangePubClient;
        private const string ConfigChangePrivateChannelName = "configChanges";

        public static InProcClient<string> GetChangeNotificationClient(Action<string> callback)
        {
            // Make sure there is a pub client publishing to the config changes channel
            if (_fileChangePubClient == null)
            {
                lock (PubClientLockObj)
                {
                    if (_fileChangePubClient == null)
                    {
                        _fileChangePubClient = InProcClient<string>.CreatePubOnlyClient(ConfigChangePrivateChannelName);
                    }
                }
            }

            return InProcClient<string>.CreateClient(callback, ConfigChangePrivateChannelName);
        }

        private static readonly object PubClientLockObj = new object();
        internal static void HandleConfigFileChange(string filename)
        {
            filename = CleanupFilename(filename);

            if (filename.EndsWith(".json"))
            {
                var procText = GetProcessedJsonText(filename, _allKvps);
                var changed = !JsonConfigs.TryGetValue(filename, out var curText) || procText != curText;
                if (!changed)
                    return;

                JsonConfigs[filename] = procText;
                // _fileChangePubClient is created only by GetChangeNotificationClient; until a
                // caller asks for one there is no subscriber to tell.
                _fileChangePubClient?.Publish(filename.ToLower(), filename.ToLower());
            }
            else // not a JSON file, refresh all config and check all json for possible change
            {
                // A .cfg change can alter any ${key} substitution, so every cached JSON text is
                // reprocessed against the new settings and republished only if its text differs.
                _allKvps = GetAllConfigKvps(); // refresh key/val lookup (notifications will be handled by the json file watchers in the config directory subtree)

                // Writing to a ConcurrentDictionary while enumerating it is allowed and does not
                // throw.
                foreach (var kvp in JsonConfigs)
                {
                    var curText = kvp.Value;
                    var procText = GetProcessedJsonText(kvp.Key, _allKvps);
                    if (procText != curText)
                    {
                        JsonConfigs[kvp.Key] = procText;
                        _fileChangePubClient?.Publish(kvp.Key.ToLower(), kvp.Key.ToLower());
                    }
                }
            }
        }

        private static Dictionary<string, string> GetAllConfigKvps()
        {
            var results = new Dictionary<string, string>();

            try
            {
                var configDir = _configDirectory;
                // Layer order sets precedence, because later writes overwrite earlier ones:
                // default, then entity, then host, user and command line.
                var kvps = GetConfigFileKvps(Path.Combine(configDir, "default", DefaultCfgFilename));

                foreach (var kvp in kvps)
                {
                    results[kvp.Key] = kvp.Value;
                }

                var entityKvps = GetConfigFileKvps(Path.Combine(configDir, "default", "entity.cfg"));

                foreach (var kvp in entityKvps)
                {
                    results[kvp.Key] = kvp.Value;
                }

                UpdateHostUserCommandCfgs(configDir, results);

                // Once env is known, the env files are applied and then host, user and command
                // line are applied again. This keeps env values below them in precedence.
                if (results.TryGetValue("env", out var env) && !string.IsNullOrEmpty(env.TryTrim()))
                {
                    env = env.Trim().ToLower();
                    var envfn = "{0}.cfg".Fmt(env);

                    new[]
                    {
                        Path.Combine(configDir, "env", env, envfn),
                        Path.Combine(configDir, "env", envfn)
                    }
                    .ForEach(path =>
                    {
                        var list = GetConfigFileKvps(path);

                        // An env file cannot redefine env itself, so the env already chosen stays
                        // fixed.
                        foreach (var kvp in list.Where(kvp => kvp.Key != "env"))
                        {
                            results[kvp.Key] = kvp.Value;
                        }
                    });

                    UpdateHostUserCommandCfgs(configDir, results);
                }

                // side effect here: entity name may come from env (env json config file path includes entity name)
                if (results.TryGetValue("entity", out var entity) && !string.IsNullOrWhiteSpace(entity))
                {
                    _entity = entity;
                }
            }
            catch
            {
                // a settings file that can't be read leaves the caller's settings as they were
                throw;
            }

            try
            {
                SetCappServerEndpoints(results);
            }
            catch
            {
                // continue loading the configuration
            }

            return results;
        }

        private static void SetCappServerEndpoints(Dictionary<string, string> dic)
        {
            dic.TryGetValue("cappcentral-primary", out var primaryHost);

            dic.TryGetValue("cappcentral-backup", out var backHost);

            dic.TryGetValue("cappcentral-primary-port", out var primaryPortString);

            dic.TryGetValue("cappcentral-backup-port", out var backPortString);

            // The default port is 41101, or 443 when use-standard-ports parses as true. It applies
            // when a port is missing, non-numeric, or outside 1–65535.
            var useStandardPortsDefaultVal = 41101;
            if (dic.TryGetValue("use-standard-ports", out var useStandardPortsStr) && bool.TryParse(useStandardPortsStr, out var useStandardPorts) && useStandardPorts)
            {
                useStandardPortsDefaultVal = 443;
            }

            var primary = new CappCentralEndpoint { host = primaryHost, port = int.TryParse(primaryPortString, out var primaryPort) && primaryPort > 0 && primaryPort <= 65535 ? primaryPort : useStandardPortsDefaultVal };
            var back = new CappCentralEndpoint { host = backHost, port = int.TryParse(backPortString, out var backPort) && backPort > 0 && backPort <= 65535 ? backPort : useStandardPortsDefaultVal };

            if (string.IsNullOrWhiteSpace(primaryHost) && string.IsNullOrWhiteSpace(backHost))
            {
                // If neither host is set, the list is left untouched, which keeps any endpoints
                // already set through SetCappCentralEndpoint.
                return; // if neither were set, do not overwrite CappCentral endpoints list,
            }
            else if (!string.IsNullOrWhiteSpace(primaryHost) && !string.IsNullOrWhiteSpace(backHost))
            {
                _cappCentralEndpoints = new List<CappCentralEndpoint> { primary, back };
            }
            else if (string.IsNullOrWhiteSpace(backHost))
            {
                _cappCentralEndpoints = new List<CappCentralEndpoint> { primary };
            }
            else
            {
                _cappCentralEndpoints = new List<CappCentralEndpoint> { back };
            }

            _cappCentralEndpoints = _cappCentralEndpoints.DistinctByRL(e => "{0}:{1}".Fmt(e.host?.Trim().ToLower(), e.port)).ToList();
        }

        private static void UpdateHostUserCommandCfgs(string configDir, IDictionary<string, string> cfgDic)
        {
            var hostName = Dns.GetHostName();
            var hostPaths = string.IsNullOrWhiteSpace(hostName) ? new string[0] : new[]
            {
                Path.Combine(configDir, "host", hostName, "localhost.cfg"),
                Path.Combine(configDir, "host", "localhost.cfg"),
            };

            var userPaths = string.IsNullOrWhiteSpace(Username) ? new string[0] : new[]
            {
                Path.Combine(configDir, "user", Username, "{0}.cfg".Fmt(Username)),
                Path.Combine(configDir, "user", "{0}.cfg".Fmt(Username)),
            };

            hostPaths
            .Concat(userPaths)
            .ForEach(path =>
            {
                var list = GetConfigFileKvps(path);

                foreach (var kvp in list)
                {
                    cfgDic[kvp.Key] = kvp.Value;
                }
            });

            foreach (var kvp in CommandLineSwitches)
            {
                cfgDic[kvp.Key] = kvp.Value;
            }
        }

        private static Dictionary<string, string> GetConfigFileKvps(string filepath)
        {
            // look for vars of the form: var=val next line..., returning dictionary (or empty dictionary if file not found)
            var dic = new Dictionary<string, string>();

            if (!File.Exists(filepath))
            {
                return dic;
            }

            Random random = null;

            // The file is tried up to five times with a random 100–999 ms pause between tries. The
            // fifth failure is rethrown.
            for (var i = 0; i < 5; i++)
            {
                try
                {
                    // FileShare.ReadWrite lets the file be read while another process has it open
                    // for writing.
                    using (var sr = new StreamReader(new FileStream(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                    {
                        var multilineSb = new StringBuilder(1000);
                        string currKey = null;
                        bool doingMultiline = false;
                        string line;

                        while ((line = sr.ReadLine()) != null) // supporting daisy chain of injecting config vals, i.e. cappserver.cfg contains ${recorderservice-url} where recorderservice-url is in a separate config file
                        {
                            if (doingMultiline)
                            {
                                var trimmedLine = line.TrimEnd();
                                var endOfMlOnSameLine = trimmedLine.ToLower().EndsWith(MultilineEnd);
                                // A closing tag is recognised only at the end of a line, compared
                                // case-insensitively. Lines are appended without line breaks.
                                var ls = endOfMlOnSameLine ? trimmedLine.Substring(0, trimmedLine.Length - MultilineEnd.Length) : line;

                                multilineSb.Append(ls);

                                if (endOfMlOnSameLine)
                                {
                                    doingMultiline = false;
                                    dic[currKey] = multilineSb.ToString();
                                    multilineSb.Clear();
                                }
                            }
                            else if (!line.StartsWith("#") && line.Contains("=")) // support comments in config file
                            {
                                // Only an unescaped '=' splits key from value. A key that starts
                                // with '=' (eqIdx 0) makes the line get ignored.
                                var eqIdx = line.IndexOfUnescaped("=", out var escaper);

                                if (eqIdx > 0)
                                {
                                    var parts = new[] { line.Substring(0, eqIdx).RemoveEscapeChars("=").Trim(), (eqIdx >= line.Length - 1) ? string.Empty : line.Substring(eqIdx + 1).Trim() };

                                    currKey = parts[0].Trim().ToLower();
                                    var val = parts.Length > 1 ? parts[1].Trim() : null;

                                    // "key=" maps to null, while key="" maps to an empty string.
                                    if (val == string.Empty)
                                    {
                                        val = null;
                                    }
                                    else if (val == "\"\"")
                                    {
                                        val = string.Empty;
                                    }

                                    //// track Multiline tag per key

                                    if (val != null && val.ToLower().StartsWith(MultilineStart))
                                    {
                                        if (val.ToLower().EndsWith(MultilineEnd))
                                        {
                                            // "<multiline>abc</multiline>" on one line yields
                                            // "abc".
                                            val = val.Substring(MultilineStart.Length, val.Length - MultilineStart.Length - MultilineEnd.Length);
                                            dic[currKey] = val;
                                        }
                                        else
                                        {
                                            doingMultiline = true;
                                            // The untrimmed-start text is used again, so trailing
                                            // spaces after the opening tag's content are kept.
                                            val = parts[1].TrimStart();
                                            multilineSb.Append(val.Substring(MultilineStart.Length, val.Length - MultilineStart.Length));
                                        }
                                    }
                                    else
                                    {
                                        dic[currKey] = val;
                                    }
                                }
                            }
                        }
                    }
                }
                catch
                {
                    if (i == 4)
                    {
                        throw;
                    }

                    // wait a random interval before retrying (the file may be locked by a writer)
                    if (random == null)
                    {
                        random = new Random();
                    }

                    Thread.Sleep(random.Next(100, 1000));
                    continue;
                }

                break;
            }

            return dic;
        }

        public static string GetConfigRootDir(string appName, string configRootDir, bool isLinux)
        {
            // A -configdir switch overrides every other source. It throws if the switch has no
            // value or the directory does not exist.
            if (CommandLineSwitches.TryGetValue("configdir", out var configFolder))
            {
                if (string.IsNullOrWhiteSpace(configFolder))
                    throw new ArgumentException("Missing value for -configdir command line parameter");

                configFolder = configFolder.GetUNCPath();
                if (!Directory.Exists(configFolder))
                    throw new ArgumentException($"Config directory provided in command line does not exist: {configFolder}");

                return configFolder;
            }

            if (!string.IsNullOrWhiteSpace(configRootDir))
            {
                configRootDir = configRootDir.GetUNCPath();

                if (!Directory.Exists(configRootDir))
                    throw new ArgumentException($"Provided config directory does not exist: {configRootDir}");

                return configRootDir;
            }

            string tryLinux = Path.Combine("/etc/opt/dralelio", appName.ToLower(), "config");

            // Prefer Linux config root dir, but make sure it exists
            if (isLinux && Directory.Exists(tryLinux))
            {
                return tryLinux;
            }

            // parent folder by default
            return _assemblyDirectory;
        }

        private static void SetCommandLineFlagsAndSwitches(string[] commandLineArgs)
        {
            if (commandLineArgs != null && commandLineArgs.Length > 0)
            {
                CommandLineSwitches = GetCommandLineSwitches(commandLineArgs);

                foreach (var flag in GetCommandLineFlags(commandLineArgs).Distinct())
                {
                    CommandLineFlags.Add(flag.Trim().ToLower());
                }
            }
        }

        private static Dictionary<string, string> GetCommandLineSwitches(string[] commandLineArgs)
        {
            // look for /name=value or -name=value next line..., returning dictionary (or empty dictionary if none match)
            var dic = new Dictionary<string, string>();

            for (var i = 0; i < commandLineArgs.Length; i++)
            {
                var arg = commandLineArgs[i];

                if (IsSwitch(arg))
                {
                    var eqIdx = arg.IndexOfUnescaped("=", out _);

                    // For "-name=value", the text is split at the first unescaped '='. With no
                    // '=', the key stands alone and may take its value from the next argument.
                    var parts = (eqIdx < 0) ? new[] { arg.RemoveEscapeChars("=").Trim() } : new[] { arg.Substring(0, eqIdx).RemoveEscapeChars("=").Trim(), (eqIdx >= arg.Length - 1) ? string.Empty : arg.Substring(eqIdx + 1).Trim() };

                    // Substring(1) drops the leading '-' or '/' from the key.
                    var key = parts[0].ToLower().Substring(1);
                    var nextArg = (i < commandLineArgs.Length - 1) ? commandLineArgs[i + 1]?.Trim() : null;
                    var nextArgIsSwitch = IsSwitch(nextArg);
                    // A switch without '=' takes the next argument as its value unless that
                    // argument is itself a switch, in which case the value is null.
                    var val = parts.Length > 1 ? parts[1] : nextArgIsSwitch ? null : nextArg;

                    // For configdir, a next argument starting with '/' (such as a path) is taken
                    // as the value and skipped. Only a next argument starting with '-' counts as
                    // another switch.
                    if (key == "configdir" && nextArgIsSwitch && !(nextArg.StartsWith("-")))
                    {
                        // Special case for config dir (UNC paths - use of forward slash is incompatible with cappfabric switch syntax
                        val = nextArg;
                        i++;
                    }

                    dic[key] = val;
                }
            }

            return dic;
        }

        private static bool IsSwitch(string arg) => ((arg = arg?.Trim()) != null && arg.Length > 1) && (arg.StartsWith("/") || arg.StartsWith("-"));

        private static IEnumerable<string> GetCommandLineFlags(string[] commandLineArgs)
        {
            var resultList = new List<string>();

            for (var i = 0; i < commandLineArgs.Length; i++)
            {
                var arg = commandLineArgs[i];

                if (!IsSwitch(arg))
                {
                    // An argument right after a switch is treated as that switch's value, not a
                    // flag, unless the switch already carries its value after '='.
                    if (!IsSwitch(i > 0 ? commandLineArgs[i - 1] : null) || commandLineArgs[i - 1].IndexOfUnescaped("=", out _) >= 0)
                    {
                        resultList.Add(arg);
                    }
                }
            }

            return resultList;
        }

        private static string RemoveQuotes(string val)
        {
            if (val == null)
            {
                return null;
            }

            var sb = new StringBuilder();

            for (var i = 0; i < val.Length; i++)
            {
                if (val[i] != '"' || ((i > 0) && (val[i - 1] == '\\')))
                {
                    sb.Append(val[i]);
                }
            }

            return sb.ToString();
        }

        private static string GetAssemblyDir()
        {
            if (!CommandLineSwitches.TryGetValue("codebase", out var assemblyDirectory) || string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                try
                {
                    assemblyDirectory = DirectoryOperations.GetCodeDirectory();
                }
                catch
                {
                    // fall back to the current directory below
                }
            }

            if (string.IsNullOrWhiteSpace(assemblyDirectory))
            {
                assemblyDirectory = Directory.GetCurrentDirectory();
            }

            return assemblyDirectory;
        }
    }
}
