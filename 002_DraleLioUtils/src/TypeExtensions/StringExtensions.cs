using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using DraleLio.Utils.Files;

namespace DraleLio.Utils.TypeExtensions
{
    public static class StringExtensions
    {
        private const char EscapeChar = '\\';

        /// <summary>
        /// A JSON string literal, a // line comment, or a /* */ block comment (unterminated runs to
        /// the end).
        /// </summary>
        private static readonly Regex _jsonStringOrComment =
            new Regex(@"""(?:[^""\\]|\\.)*""|//[^\r\n]*|/\*.*?(?:\*/|$)", RegexOptions.Singleline);

        /// <summary>
        /// A JSON string literal, or a ${placeholder} outside of one.
        /// </summary>
        private static readonly Regex _jsonStringOrPlaceholder =
            new Regex(@"""(?:[^""\\]|\\.)*""|\$\{[^{}""]*\}", RegexOptions.Singleline);

        private static readonly Regex _placeholder = new Regex(@"\$\{[^{}""]*\}");

        private static readonly char[] _wildcards = { '*', '?' };

        private static readonly char[] _invalidPathChars = { '<', '>', ':', '"', '/', '\\', '|', '?', '*' };

        #region Formatting, Tests and Case

        /// <summary>
        /// string.Format. With no args the text is returned unchanged, so it may hold braces. A bad
        /// format does not throw: the text is returned with the args appended.
        /// </summary>
        public static string Fmt(this string format, params object[] args)
        {
            if (format == null || args == null || args.Length == 0) { return format; }

            try
            {
                return string.Format(format, args);
            }
            catch (FormatException)
            {
                return format + " [" + string.Join(", ", args) + "]";
            }
        }

        public static bool IsNullOrWhitespace(this string s)
        {
            return string.IsNullOrWhiteSpace(s);
        }

        public static bool IsNotWhite(this string s)
        {
            return !string.IsNullOrWhiteSpace(s);
        }

        public static bool IsWhitespaceChar(this char c)
        {
            return char.IsWhiteSpace(c);
        }

        /// <summary>
        /// True when not empty and every char is an ASCII letter (as in Excel column names).
        /// </summary>
        public static bool IsAllLetters(this string s)
        {
            if (string.IsNullOrEmpty(s)) { return false; }

            foreach (var c in s)
            {
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z'))) { return false; }
            }
            return true;
        }

        /// <summary>
        /// True when the text holds a * or ? wildcard.
        /// </summary>
        public static bool HasWildcards(this string s)
        {
            return s != null && s.IndexOfAny(_wildcards) >= 0;
        }

        /// <summary>
        /// Substring test; ignoreCase compares with OrdinalIgnoreCase. Null text gives false.
        /// </summary>
        public static bool Contains(this string s, string value, bool ignoreCase)
        {
            if (s == null || value == null) { return false; }

            return s.IndexOf(value, ignoreCase ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Replaces every occurrence of oldValue; ignoreCase compares with OrdinalIgnoreCase. The
        /// new value is inserted literally ($ has no special meaning).
        /// </summary>
        public static string Replace(this string s, string oldValue, string newValue, bool ignoreCase)
        {
            if (s == null || string.IsNullOrEmpty(oldValue)) { return s; }
            if (!ignoreCase) { return s.Replace(oldValue, newValue); }

            var idx = s.IndexOf(oldValue, StringComparison.OrdinalIgnoreCase);
            if (idx < 0) { return s; }

            var sb = new StringBuilder(s.Length);
            var start = 0;
            while (idx >= 0)
            {
                sb.Append(s, start, idx - start).Append(newValue);
                start = idx + oldValue.Length;
                idx = s.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
            }
            return sb.Append(s, start, s.Length - start).ToString();
        }

        public static string TryTrim(this string s)
        {
            return s?.Trim();
        }

        public static string TryToLower(this string s)
        {
            return s?.ToLower();
        }

        public static string TryToUpper(this string s)
        {
            return s?.ToUpper();
        }

        /// <summary>
        /// Trimmed and lower-cased; null stays null. With cutAt, only the text before its first
        /// occurrence is kept: "DataProviderRepository:123" gives "dataproviderrepository".
        /// </summary>
        public static string ToCleanLower(this string s, char? cutAt = null)
        {
            if (s == null) { return null; }

            if (cutAt.HasValue)
            {
                var idx = s.IndexOf(cutAt.Value);
                if (idx >= 0) { s = s.Substring(0, idx); }
            }
            return s.Trim().ToLower();
        }

        #endregion

        #region Escaping

        /// <summary>
        /// True when the char at index is preceded by an odd number of backslashes.
        /// numEscapeChars is the length of that run.
        /// </summary>
        public static bool IsEscaped(this string s, int index, out int numEscapeChars)
        {
            numEscapeChars = 0;
            if (s == null) { return false; }

            for (var i = Math.Min(index, s.Length) - 1; i >= 0 && s[i] == EscapeChar; i--)
            {
                numEscapeChars++;
            }
            return numEscapeChars % 2 == 1;
        }

        /// <summary>
        /// Index of the first occurrence of value that is not escaped, or -1. escaper is the
        /// escape char when an escaped occurrence was skipped on the way, otherwise '\0'.
        /// </summary>
        public static int IndexOfUnescaped(this string s, string value, out char escaper)
        {
            escaper = '\0';
            if (s == null || string.IsNullOrEmpty(value)) { return -1; }

            for (var idx = s.IndexOf(value, StringComparison.Ordinal); idx >= 0; idx = s.IndexOf(value, idx + 1, StringComparison.Ordinal))
            {
                if (!s.IsEscaped(idx, out _)) { return idx; }
                escaper = EscapeChar;
            }
            return -1;
        }

        /// <summary>
        /// The string form of SpanExtensions.RemoveEscapeChars: a run of escape chars before
        /// escapedText is halved (an odd count rounds down, so a\=b gives a=b and a\\=b gives
        /// a\=b). Before any other text the run is kept whole.
        /// </summary>
        public static string RemoveEscapeChars(this string s, string escapedText, char escapeChar = EscapeChar)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(escapedText) || s.IndexOf(escapeChar) < 0) { return s; }

            var sb = new StringBuilder(s.Length);
            var numEscapeChars = 0;
            for (var i = 0; i < s.Length; i++)
            {
                if (s[i] == escapeChar)
                {
                    numEscapeChars++;
                    continue;
                }
                if (numEscapeChars > 0 && string.CompareOrdinal(s, i, escapedText, 0, escapedText.Length) == 0)
                {
                    numEscapeChars /= 2;
                }
                sb.Append(escapeChar, numEscapeChars).Append(s[i]);
                numEscapeChars = 0;
            }
            return sb.Append(escapeChar, numEscapeChars).ToString();
        }

        /// <summary>
        /// Splits on the separators that are not escaped, so "a\,b,c" gives "a\,b" and "c".
        /// removeEscapeChars then unescapes the separator in each part ("a,b").
        /// </summary>
        public static string[] SplitOnUnescaped(this string s, string separator, bool removeEscapeChars = true)
        {
            if (s == null) { return new string[0]; }
            if (string.IsNullOrEmpty(separator)) { return new[] { s }; }

            var parts = new List<string>();
            var start = 0;
            for (var idx = s.IndexOf(separator, StringComparison.Ordinal); idx >= 0; idx = s.IndexOf(separator, idx, StringComparison.Ordinal))
            {
                if (s.IsEscaped(idx, out _))
                {
                    idx++;
                    continue;
                }
                parts.Add(s.Substring(start, idx - start));
                idx += separator.Length;
                start = idx;
            }
            parts.Add(s.Substring(start));

            if (removeEscapeChars)
            {
                for (var i = 0; i < parts.Count; i++) { parts[i] = parts[i].RemoveEscapeChars(separator); }
            }
            return parts.ToArray();
        }

        /// <summary>
        /// Replaces only the occurrences of oldValue that are not escaped. When oldValue is the
        /// backslash itself, a pair \\ and an escaped quote \" are kept, so only lone backslashes
        /// (as in C:\Users) are replaced.
        /// </summary>
        public static string ReplaceUnescaped(this string s, string oldValue, string newValue)
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(oldValue)) { return s; }

            var oldIsEscape = oldValue[0] == EscapeChar;
            var sb = new StringBuilder(s.Length);
            var i = 0;
            while (i < s.Length)
            {
                if (s[i] == EscapeChar && i + 1 < s.Length
                    && (!oldIsEscape || s[i + 1] == EscapeChar || s[i + 1] == '"'))
                {
                    sb.Append(s, i, 2);
                    i += 2;
                }
                else if (string.CompareOrdinal(s, i, oldValue, 0, oldValue.Length) == 0)
                {
                    sb.Append(newValue);
                    i += oldValue.Length;
                }
                else
                {
                    sb.Append(s[i]);
                    i++;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces oldValue only between a pair of unescaped enclosers (inside JSON strings by
        /// default).
        /// </summary>
        public static string ReplaceIfEnclosed(this string s, string oldValue, string newValue, char encloser = '"')
        {
            if (string.IsNullOrEmpty(s) || string.IsNullOrEmpty(oldValue)) { return s; }

            var sb = new StringBuilder(s.Length);
            var inside = false;
            var i = 0;
            while (i < s.Length)
            {
                if (s[i] == encloser && !s.IsEscaped(i, out _))
                {
                    inside = !inside;
                }
                else if (inside && string.CompareOrdinal(s, i, oldValue, 0, oldValue.Length) == 0)
                {
                    sb.Append(newValue);
                    i += oldValue.Length;
                    continue;
                }
                sb.Append(s[i]);
                i++;
            }
            return sb.ToString();
        }

        /// <summary>
        /// Puts escapeChar in front of every occurrence of substring: ("\"", '"') doubles quotes
        /// for CSV, ("\"", '\\') gives \" for JSON.
        /// </summary>
        public static string EscapeSubstring(this string s, string substring, char escapeChar)
        {
            if (s == null || string.IsNullOrEmpty(substring)) { return s; }

            return s.Replace(substring, escapeChar + substring);
        }

        /// <summary>
        /// Escapes text for use inside JSON quotes; reversed by SpanExtensions.JsonDecode. Null
        /// stays null.
        /// </summary>
        public static string JsonEncode(this string s)
        {
            if (s == null) { return null; }

            StringBuilder sb = null;
            for (var i = 0; i < s.Length; i++)
            {
                var c = s[i];
                string esc;
                switch (c)
                {
                    case '"': esc = "\\\""; break;
                    case '\\': esc = "\\\\"; break;
                    case '\b': esc = "\\b"; break;
                    case '\f': esc = "\\f"; break;
                    case '\n': esc = "\\n"; break;
                    case '\r': esc = "\\r"; break;
                    case '\t': esc = "\\t"; break;
                    default: esc = c < ' ' ? "\\u" + ((int)c).ToString("x4") : null; break;
                }

                if (esc == null)
                {
                    sb?.Append(c);
                    continue;
                }
                (sb ??= new StringBuilder(s.Length + 16).Append(s, 0, i)).Append(esc);
            }
            return sb?.ToString() ?? s;
        }

        #endregion

        #region JSON Text

        /// <summary>
        /// Removes // line comments and /* */ block comments outside of double-quoted strings, so
        /// "http://..." survives. Line breaks are kept.
        /// </summary>
        public static string StripCStyleComments(this string s)
        {
            if (s == null || s.IndexOf('/') < 0) { return s; }

            return _jsonStringOrComment.Replace(s, m =>
            {
                var v = m.Value;
                if (v[0] == '"') { return v; }
                if (v[1] == '/') { return string.Empty; }

                var lineBreaks = new StringBuilder();
                foreach (var c in v)
                {
                    if (c == '\r' || c == '\n') { lineBreaks.Append(c); }
                }
                return lineBreaks.ToString();
            });
        }

        /// <summary>
        /// Removes the ${placeholder}s left after substitution: a whole string value "${x}" and a
        /// bare ${x} become null, one inside a longer string is removed.
        /// </summary>
        public static string StripInjectedVals(this string s)
        {
            if (s == null || s.IndexOf("${", StringComparison.Ordinal) < 0) { return s; }

            return _jsonStringOrPlaceholder.Replace(s, m =>
            {
                var v = m.Value;
                if (v[0] != '"') { return "null"; }
                if (_placeholder.Match(v, 1).Length == v.Length - 2) { return "null"; }
                return _placeholder.Replace(v, string.Empty);
            });
        }

        #endregion

        #region Paths, Topics and Patterns

        /// <summary>
        /// Replaces chars that Windows does not allow in a file or folder name (and control chars)
        /// with '_'.
        /// </summary>
        public static string ReplaceInvalidPathChars(this string s)
        {
            if (s == null) { return null; }

            var chars = s.ToCharArray();
            for (var i = 0; i < chars.Length; i++)
            {
                if (chars[i] < ' ' || Array.IndexOf(_invalidPathChars, chars[i]) >= 0) { chars[i] = '_'; }
            }
            return new string(chars);
        }

        /// <summary>
        /// Strips a trailing ".yyyyMMdd" stamp (as in "ENV:A/B/C.20240131") and returns the rest,
        /// with the date in datestamp. Without a stamp the text is returned unchanged and datestamp
        /// is DateTime.MinValue. requireValidDate leaves 8 digits that are not a real date in place;
        /// otherwise they are stripped and datestamp stays MinValue.
        /// </summary>
        public static string StripDatestamp(this string s, out DateTime datestamp, bool requireValidDate)
        {
            datestamp = DateTime.MinValue;
            if (s == null || s.Length < 10) { return s; }

            var dotIdx = s.Length - 9;
            if (s[dotIdx] != '.') { return s; }

            for (var i = dotIdx + 1; i < s.Length; i++)
            {
                if (s[i] < '0' || s[i] > '9') { return s; }
            }

            if (DateTime.TryParseExact(s.Substring(dotIdx + 1), "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var dt))
            {
                datestamp = dt;
            }
            else if (requireValidDate)
            {
                return s;
            }
            return s.Substring(0, dotIdx);
        }

        /// <summary>
        /// Turns a literal or file glob into a regex pattern: regex metachars are escaped, and with
        /// convertWildcards * becomes .* and ? becomes . (otherwise they stay literal).
        /// anchorAtEnd appends $, anchorAtStart prepends ^.
        /// </summary>
        public static string GetRegexLiteralString(this string s, bool convertWildcards, bool anchorAtEnd, bool anchorAtStart)
        {
            if (s == null) { return null; }

            var sb = new StringBuilder(s.Length + 8);
            if (anchorAtStart) { sb.Append('^'); }
            foreach (var c in s)
            {
                if (convertWildcards && c == '*') { sb.Append(".*"); }
                else if (convertWildcards && c == '?') { sb.Append('.'); }
                else { sb.Append(Regex.Escape(c.ToString())); }
            }
            if (anchorAtEnd) { sb.Append('$'); }
            return sb.ToString();
        }

        /// <summary>
        /// Creates the directory, or the file's parent directory when isFile
        /// (DirectoryOperations.Create).
        /// </summary>
        public static void Create(this string path, bool isFile)
        {
            DirectoryOperations.Create(path, isFile);
        }

        #endregion

        #region Bytes and Hashes

        /// <summary>
        /// UTF-8 bytes without a BOM; null stays null.
        /// </summary>
        public static byte[] GetUtf8Bytes(this string s)
        {
            return s == null ? null : Encoding.UTF8.GetBytes(s);
        }

        public static int GetUtf8ByteCount(this string s)
        {
            return s == null ? 0 : Encoding.UTF8.GetByteCount(s);
        }

        /// <summary>
        /// The UTF-8 bytes, gzipped (an exact-length array, not from the pool). Null stays null.
        /// </summary>
        public static byte[] Gzip(this string s)
        {
            return s == null ? null : ByteArrayExtensions.Gzip(Encoding.UTF8.GetBytes(s));
        }

        /// <summary>
        /// MD5 of the UTF-8 text, as Base64 or else as lower-case hex. Null stays null.
        /// </summary>
        public static string MD5Hash(this string s, bool asBase64)
        {
            if (s == null) { return null; }

            using (var md5 = MD5.Create())
            {
                var hash = md5.ComputeHash(Encoding.UTF8.GetBytes(s));
                return asBase64 ? Convert.ToBase64String(hash) : hash.ToHex();
            }
        }

        #endregion
    }
}
