/*
 * Adds extension methods on string for password encryption and decryption through one shared
 * StringEncryptor, plus an MD5 file checksum. Encrypt, Decrypt and TryDecrypt pass null input back
 * as null and replace a null password with an empty string before delegating. GetChecksum caches a
 * platform check in static fields, so the operating system is queried at most once after a check
 * succeeds.
 */
using System;
using System.Buffers;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace DraleLio.Utils.Cryptography
{
    public static class CrpytographyExtensions
    {
        /// <summary>
        /// One instance serves every call of these extensions.
        /// </summary>
        private static readonly StringEncryptor _stringEncryptor = new StringEncryptor();

        public static string Encrypt(this string s, string password)
        {
            if (s == null)
            {
                return null;
            }
            password = password ?? string.Empty;

            return _stringEncryptor.Encrypt(s, password);
        }

        public static string Decrypt(this string s, string password)
        {
            if (s == null)
            {
                return null;
            }

            password = password ?? string.Empty;

            return _stringEncryptor.Decrypt(s, password);
        }

        /// <summary>
        /// Any exception, such as from text that is not Base64, returns the input unchanged, so
        /// text that was never encrypted passes through.
        /// </summary>
        public static string TryDecrypt(this string s, string password)
        {
            if (s == null)
            {
                return null;
            }

            password = password ?? string.Empty;

            try
            {
                return _stringEncryptor.Decrypt(s, password);
            }
            catch
            {
                return s;
            }
        }

        private static bool _platformChecked = false;
        private static bool _isLinux = false;

        /// <summary>
        /// Returns the lowercase hex MD5 of the file's contents, 32 characters, or null for a null,
        /// blank or missing path.
        /// </summary>
        public static string GetChecksum(this string path, bool prependFilename = false)
        {
            if (path == null || path.Trim() == "" || !File.Exists(path))
            {
                return null;
            }

            using (var md5 = MD5.Create())
            {
                using (var stream = File.OpenRead(path))
                {
                    var hash = md5.ComputeHash(stream);
                    // BitConverter gives text like "A1-0F-..."; removing the dashes and lowering
                    // the case yields "a10f...".
                    var checksum = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();

                    if (prependFilename)
                    {
                        var filename = Path.GetFileName(path);

                        // Only do platform check if necessary
                        if (!_platformChecked)
                        {
                            // If the check throws, both flags stay false, so the filename is
                            // lowered and the check is retried on the next call.
                            try
                            {
                                _isLinux = RuntimeInformation.IsOSPlatform(OSPlatform.Linux);
                                _platformChecked = true;
                            }
                            catch { }
                        }

                        // Windows isn't case sensitive; thus lower filename for comparison checks.
                        if (!_isLinux)
                        {
                            filename = filename.ToLower();
                        }

                        // There is no separator: off Linux, "Report.TXT" gives "report.txt"
                        // followed by the 32 hex digits.
                        return (filename + checksum);
                    }

                    return checksum;
                }
            }
        }
    }
}
