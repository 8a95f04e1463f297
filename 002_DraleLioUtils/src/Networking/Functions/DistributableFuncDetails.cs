using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DraleLio.Utils.Files;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking.Functions
{

    /// <summary>
    /// Function used either for Compilation for Custom Report Functions (CComp) or Bulk Updates (Syncs)
    /// and is stored (pickled) in the Slugs Database.
    /// </summary>
    public class DistributableFuncDetails
    {
        /// <summary>
        /// Name of the class in the above UserData members included in ClassCode
        /// </summary>
        public string Name { get; set; }
        /// <summary>
        /// Crafted or PreBuilt Method C# code that's called by the LorletiaUser.RunSync method.
        /// This output is reflected over and executed to return how many rows have been
        /// affected (Added or Updated) in the UserData database.
        /// </summary>
        public string Code { get; set; }
        /// <summary>
        /// Code for the class that's
        /// created for the Ftcuser.RunSync crafted method call.<br />
        /// <example>
        /// For the function Sync_01_DeploymentsFromOps, The ClassCode and Code are:<br />
        /// 
        /// ClassCode:<br />
        ///     using System;<br />
        ///     using System.Collections.Concurrent;<br />
        ///     using System.Collections.Generic;<br />
        ///     using System.Data;<br />
        ///     using System.Data.SqlClient;<br />
        ///     using System.IO;<br />
        ///     using System.Linq;<br />
        ///     using System.Reflection;<br />
        ///     using System.Threading.Tasks;<br />
        ///     using Lorletia.ClassCustomization.Sprint0053;<br />
        ///     using DraleLio.Cache;<br />
        ///     using DraleLio.Utils;<br />
        ///     using DraleLio.Utils.ConversionExtensions;<br />
        ///     using DraleLio.Utils.DateTimeUtils;<br />
        ///     using DraleLio.Utils.Files;<br />
        ///     using DraleLio.Utils.Logging;<br />
        ///     using DraleLio.Utils.Networking;<br />
        ///     using DraleLio.Utils.Networking.Functions;<br />
        ///     using DraleLio.Utils.Networking.WorkbookRelated;<br />
        ///     using DraleLio.Utils.TypeExtensions;
        ///     <br />
        ///     public class SyncMethods_01_DeploymentsFromOps : ILorletiaUser<br />
        ///     {<br />
        ///         public async Task&lt;Exception&gt; RunSync(bool seedMissingSlugs, IUserClient lclClient, Action&lt;string&gt; displaySyncInfo)<br />
        ///         {<br />
        ///             lclClient.ExposedCache.SqlConnection.ChangeDatabase(dbName);<br />
        ///             int numRowsCret = await Sync_01_DeploymentsFromOps(seedMissingSlugs, lclClient, displaySyncInfo);<br />
        ///             displaySyncInfo($"Rows saved to {dbName}.Deployments from OPS: {numRowsCret}...");<br />
        ///             return null;<br />
        ///         }<br />
        ///         public async Task&lt;int&gt; Sync_01_DeploymentsFromOps(bool seedMissingSlugs, IUserClient lclClient, Action&lt;string&gt; displaySyncInfo) //ByLE_ID<br />
        ///         {<br />
        ///             SqlConnection conn = lclClient.ExposedCache.SqlConnection;<br />
        ///             Dictionary&lt;string, Users.InternalDataVnext&gt; getDeployments = await Users.GetSyncedDeployments("LE_ID");<br />
        ///             return getDeployments.Values.Sum(sc => sc.Count);
        ///         }<br />
        ///     }
        /// Code:    public async Task&lt;int&gt; Sync_01_DeploymentsFromOps(bool seedMissingSlugs, IUserClient lclClient, Action&lt;string&gt; displaySyncInfo) //ByLE_ID
        ///         {
        ///             SqlConnection conn = lclClient.ExposedCache.SqlConnection;
        ///             Dictionary&lt;string, Users.InternalDataVnext&gt; getDeployments = await Users.GetSyncedDeployments("LE_ID");
        ///             return getDeployments.Values.Sum(sc => sc.Count);
        ///         }
        /// </example>
        /// </summary>
        public string ClassCode { get; set; }
        /// <summary>
        /// Parameter text to capture from the ui for use with custom reports.
        /// </summary>
        public object[][] Parameters { get; set; }
        /// <summary>
        /// C# Usings
        /// </summary>
        public string[] Usings { get; set; }
        /// <summary>
        /// 3rd party dlls referenced to either reflect over for Custom Report Functions,
        /// or to compile against (and include in the bundle sent to the server) for Custom
        /// Report Functions. This entry contains up to 3 sub-arrays each delimited by parenthesis
        /// and commas: (Alias>)(Type)(Path)
        /// Alias: If aliasing is required, this is the alias name delimited by using: myAlias>lib\myAssembly.dll
        /// Path: Directory, file name, http(s), ftp(s) path to download the assembly from (ref or resource)
        /// Type: This is now always 0 (lib, from local machine). Leftover from pre-preBuilt functions.
        /// </summary>
        public string[] References { get; set; }
        /// <summary>
        /// Resources also 3rd party dlls to be deployed with the CReportCompiler - Custom Report Compiler Server
        /// The format is the same as for the above References.
        /// </summary>
        public string[] Resources { get; set; }
        /// <summary>
        /// Not used.
        /// </summary>
        public string[] Switches { get; set; }
        /// <summary>
        /// x86 or x64.
        /// This requires that the desktop/machine the CReportCompiler is running on can run the version
        /// deployed with the server.
        /// </summary>
        public string[] Settings { get; set; }
        /// <summary>
        /// Uncompressed Libs by original path, added now because of the localization change (onUpdate)
        /// Data is a base 64 byte array after gzipping the file.
        /// </summary>
        public Dictionary<string, string> LibsByRef { get; set; }

        #region Prebuilt and tied to product updates.
        /// <summary>
        /// Menu name for function - prebuilt stuff.
        /// </summary>
        public string Topic { get; set; }
        /// <summary>
        /// Developer for function - prebuilt stuff.
        /// </summary>
        public string Publisher { get; set; }
        /// <summary>
        /// Function version - prebuilt stuff.
        /// </summary>
        public string Version { get; set; }
        /// <summary>
        /// Used by the msi installer (CReportCompilerLcl.exe) NextGen12.9-3.0.0 onwards
        /// to populate the custom menu.
        /// </summary>
        public object[][] MenuEntries { get; set; }
        #endregion

        /// <summary>
        /// Fills LibsByRef with the gzipped, base64 bytes of every local reference and resource.
        /// Missing paths are first looked up by file name in the prms arrays. The call throws when
        /// a local entry still cannot be found.
        /// </summary>
        public void SetLibs(Dictionary<string, bool> alreadyProcessed, string[] prmsReferences, string[] prmsResources, Func<string, string>  pathModifier = null)
        {
            // The default modifier only turns backslashes into forward slashes, so all paths are
            // compared and opened in that form.
            Func<string, string> pm = s => s?.Replace(@"\", "/");
            if (pathModifier != null)
            {
                // A null result from pathModifier falls back to the original string, which is then
                // not slash-converted.
                pm = s => pathModifier(s)?.Replace(@"\", "/") ?? s;
            }

            // Only entries with a directory part count as local files. A bare "x.dll", or anything
            // starting with http, ftp or sftp (trimmed, any case), is skipped and gets no
            // LibsByRef entry.
            string[] GetRefs(string[] s)
            {
                return s?.Where(r => r.Replace(@"\", "/").Contains("/") && !((r?.Trim().ToLower() ?? "").StartsWith("http") ||
                                                                              (r?.Trim().ToLower() ?? "").StartsWith("ftp") ||
                                                                              (r?.Trim().ToLower() ?? "").StartsWith("sftp"))).ToArray();
            }

            var libRefsFull = GetRefs(References);
            var libResourcesFull = GetRefs(Resources);

            var totalSize = (libRefsFull?.Length ?? 0) + (libResourcesFull?.Length ?? 0);

            // With nothing local to pack, LibsByRef keeps whatever value it already had.
            if (totalSize == 0)
                return;

            for(int i = 0; i < libRefsFull?.Length; i++)
            {
                string r = libRefsFull[i]?.Replace(@"\", "/");
                var filePath = pm != null ? pm(r) : r;
                if (!File.Exists(filePath))
                {
                    if ((prmsReferences?.Length ?? 0) > 0)
                    {
                        // Any failure while looking for a replacement is swallowed, and the
                        // existence check below decides.
                        try
                        {
                            // The search key is the path after an alias arrow ("myAlias>lib/x.dll"
                            // gives "lib/x.dll"), otherwise just the file name ("c:/test/x.dll"
                            // gives "x.dll"). The first prmsReferences entry ending with it,
                            // ignoring case, wins.
                            int arrowPos = r.IndexOf(">");
                            //r might be c:/test/x.dll so make sure to ignore the colon (1 letter alias'ing is a no-go but avoiding confusion will work)
                            var toFind = (arrowPos >= 0 ? r.Substring(arrowPos + 1) : r.Replace(@"\", "/").Split('/').Last()).Trim().ToLower();
                            var origPath = prmsReferences
                                .FirstOrDefault(or => pm(or).Trim().ToLower().EndsWith(toFind));
                            if (origPath.IsNotWhite() && File.Exists(pm(origPath)))
                            {
                                // The stored References entry is swapped too, so the serialized
                                // function and the LibsByRef key both carry the path that was
                                // found.
                                References = References.Select(rr => rr == r ? origPath : rr).ToArray();
                                r = libRefsFull[i] = origPath;
                            }
                        }
                        catch
                        {
                        }
                    }

                    // If the file is still missing after the search, the whole call fails and
                    // LibsByRef is not rebuilt.
                    if (!File.Exists(pm(r)))
                        throw new Exception("Cannot locate reference " + r);
                }
            }

            // Resources follow the same repair rules, matched only against prmsResources.
            for (int i = 0; i < libResourcesFull?.Length; i++)
            {
                string r = libResourcesFull[i]?.Replace(@"\", "/");
                if (!File.Exists(pm(r)))
                {
                    if ((prmsResources?.Length ?? 0) > 0)
                    {
                        try
                        {
                            int arrowPos = r.IndexOf(">");
                            //r might be c:/test/x.dll so make sure to ignore the colon (1 letter alias'ing is a no-go but avoiding confusion will work)
                            var toFind = (arrowPos >= 0 ? r.Substring(arrowPos + 1) : r.Replace(@"\", "/").Split('/').Last()).Trim().ToLower();
                            var origPath = prmsResources
                                .FirstOrDefault(or => pm(or).Trim().ToLower().EndsWith(toFind));
                            if (origPath.IsNotWhite() && File.Exists(pm(origPath)))
                            {
                                Resources = Resources.Select(rr => rr == r ? origPath : rr).ToArray();
                                r = libResourcesFull[i] = origPath;
                            }
                        }
                        catch
                        {
                        }
                    }

                    if (!File.Exists(pm(r)))
                        throw new Exception("Cannot locate resource " + r);
                }
            }


            // Rebuilt from scratch on each call, sized for all local references and resources
            // together.
            LibsByRef = new Dictionary<string, string>(totalSize);

            // ?? binds tighter than ?:, so a key already in alreadyProcessed stores null and the
            // file is not read. The read path turns an alias arrow into a folder separator
            // ("a>lib/x.dll" is read from "a/lib/x.dll"). Keys are the trimmed entries, and a
            // resource with the same key as a reference overwrites it.
            libRefsFull?.ForEach(r => LibsByRef[r.Trim()] = alreadyProcessed?.ContainsKey(r.Trim()) ?? false ? null : FileOperations.MultiTryGetFileBytes(pm(r.Replace(@"\", "/")).Replace(">","/"),10,100).ToBase64GZipped());
            libResourcesFull?.ForEach(r => LibsByRef[r.Trim()] = alreadyProcessed?.ContainsKey(r.Trim()) ?? false ? null : FileOperations.MultiTryGetFileBytes(pm(r.Replace(@"\", "/")).Replace(">", "/"), 10, 100).ToBase64GZipped());
        }

        /// <summary>
        /// Empty Settings, or both or neither of x64 and x86 (trimmed, any case), means the
        /// function runs anywhere. A single architecture must match the bitness of the current
        /// process.
        /// </summary>
        public bool SupportedByCurrentArchitecture()
        {

            if ((Settings?.Length ?? 0) == 0) return true;

            var is64BitAbleAssembly = Settings?.Any(s => s?.Trim().ToLower() == "x64") ?? false;
            var is32BitAbleAssembly = Settings?.Any(s => s?.Trim().ToLower() == "x86") ?? false;

            if (is32BitAbleAssembly && is64BitAbleAssembly 
                || !is32BitAbleAssembly && !is64BitAbleAssembly)
                return true;

            //64-bit only assembly needs a 64-bit process
            if (is64BitAbleAssembly)
                return Environment.Is64BitProcess;
            
            //32-bit only assembly needs a 32-bit process
            return !Environment.Is64BitProcess;
        }

        /// <summary>
        /// Clone a copy of the object sans library bytes (References and Resources).
        /// </summary>
        /// <returns></returns>
        public DistributableFuncDetails Clone()
        {
            // LibsByRef is left out. All array members are shared with the source, not copied.
            // SetLibs assigns new References and Resources arrays rather than editing them in
            // place, so it does not change a clone's arrays.
            return new DistributableFuncDetails
            {
                Name = Name,
                Code = Code,
                ClassCode = ClassCode,
                Parameters = Parameters,
                Usings = Usings,
                References = References,
                Resources = Resources,
                Switches = Switches,
                Settings = Settings,
                Topic = Topic,
                Publisher = Publisher,
                Version = Version,
                MenuEntries = MenuEntries
            };
        }
    }
}
