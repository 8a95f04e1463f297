/*
 * Decides whether a dotted version string lies within optional inclusive lower and upper bounds.
 * Each bound is set as a string. A blank string clears the bound and a valid one is parsed. An
 * invalid string sets a bound that blocks almost every version: the maximum version as the lower
 * bound, or zero as the upper bound.
 */
using System;
using System.Text.RegularExpressions;

namespace DraleLio.Utils.TypeExtensions
{
    public class VersionRange
    {
        private static readonly Regex VersionRgx = new Regex(@"\A\d+(?:\.{1}\d+){1,3}\Z");

        private static readonly Version MaxVersion = new Version("999999.999999.999999.999999");
        private static readonly Version MinVersion = new Version("0.0.0.0");

        private Version _fromVersion;
        private Version _toVersion;

        public string FromVersion
        {
            get => _fromVersion?.ToString();
            set
            {
                var trimmedValue = value.TryTrim();

                _fromVersion = 
                    string.IsNullOrEmpty(trimmedValue) ? null :
                    IsValidVersionString(trimmedValue) ? ExtractVersion(trimmedValue) :
                    MaxVersion; // By default, if invalid string is passed, restrict access to all.
            }
        }

        public string ToVersion
        {
            get => _toVersion?.ToString();
            set
            {
                var trimmedValue = value.TryTrim();

                _toVersion = 
                    string.IsNullOrEmpty(trimmedValue) ? null :
                    IsValidVersionString(trimmedValue) ? ExtractVersion(trimmedValue) :
                    MinVersion; // By default, if invalid string is passed, restrict access to all.
            }
        }

        private bool IsValidVersionString(string versionString) => 
            VersionRgx.IsMatch(versionString.TryTrim());

        private Version ExtractVersion(string versionString)
        {
            var trimmedVersionString = versionString.TryTrim();

            return string.IsNullOrEmpty(trimmedVersionString) ? null : new Version(trimmedVersionString);
        }

        private bool NoVersionRestrictions() => _fromVersion == null && _toVersion == null;

        /// <summary>
        /// With neither bound set every string passes, even a malformed one; otherwise malformed
        /// strings fail. Example: bounds 1.0 to 2.0 accept 1.5.3 and reject 2.1.
        /// </summary>
        public bool IsInRange(string version)
        {
            if (NoVersionRestrictions()) return true;

            if (!IsValidVersionString(version)) return false;

            var v = ExtractVersion(version);

            // Both ends are inclusive, and a missing bound leaves that side open.
            return (_fromVersion == null || v >= _fromVersion) && (_toVersion == null || v <= _toVersion);
        }
    }
}
