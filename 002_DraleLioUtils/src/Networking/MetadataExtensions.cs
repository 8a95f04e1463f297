/*
 * Extension methods that read well-known entries from a MetadataCollection by fixed key and turn
 * them into timestamps, sender descriptions, an encryption flag and page numbers. Every method
 * accepts a null collection and returns a default for it: a UTC-marked DateTime.MinValue, null,
 * -1, false or a placeholder string. Lookups go through GetMetadataEntry and ValueAsString, so an
 * absent entry and an entry with a null value are treated alike, except in
 * EncryptBodyInTransmission, which only checks that the entry exists.
 */
using DraleLio.Utils.TypeExtensions;
using System;
using System.Linq;

namespace DraleLio.Utils.Networking
{
    public static class MetadataExtensions
    {
        /// <summary>
        /// This is the "no time" result; it is marked Utc, so callers get a UTC-kind value even
        /// when no time is stored.
        /// </summary>
        private static readonly DateTime _minDtUtc = DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc);

        public static DateTime GetSendTimeUtc(this MetadataCollection metadata)
        {
            if (metadata != null)
            {
                var mdeSendTime = metadata.GetMetadataEntry("DRALELIO::SEND_TIME_UTC")?.ValueAsString;
                // A missing entry or a string that converts to null falls back to the sentinel.
                var dt = mdeSendTime?.ToDateTimeFromIso8601String();
                if (dt != null)
                    return dt.Value;
            }

            return _minDtUtc;
        }

        public static DateTime GetReceiveTimeUtc(this MetadataCollection metadata)
        {
            if (metadata != null)
            {
                var mdeReceiveTime = metadata.GetMetadataEntry("DRALELIO::RECEIVE_TIME_UTC")?.ValueAsString;
                var dt = mdeReceiveTime?.ToDateTimeFromIso8601String();
                if (dt != null)
                    return dt.Value;
            }

            return _minDtUtc;
        }

        public static DateTime GetTimestampUtc(this MetadataCollection metadata)
        {
            // A receive time still equal to the sentinel counts as missing.
            var receiveTm = metadata.GetReceiveTimeUtc();
            //Fallback 1 - check send time; else, set to min value:
            return receiveTm > _minDtUtc ? receiveTm : metadata.GetSendTimeUtc();
        }

        public static string GetReportId(this MetadataCollection metadata) => metadata?.GetMetadataEntry("DRALELIO::REPORT_ID")?.ValueAsString;
        public static string GetSenderUsername(this MetadataCollection metadata) => metadata?.GetMetadataEntry("DRALELIO::SENDER_USERNAME")?.ValueAsString;
        public static string GetSenderEntity(this MetadataCollection metadata) => metadata?.GetMetadataEntry("DRALELIO::SENDER_ENTITY")?.ValueAsString;
        public static string GetSenderMachinename(this MetadataCollection metadata) => metadata?.GetMetadataEntry("DRALELIO::SENDER_MACHINE")?.ValueAsString;

        /// <summary>
        /// Joins app name, version and client API info, e.g. name "Tool" and version "1.2" give
        /// "Tool v1.2". A version that already starts with v or V gets only a space, so "v1.2" also
        /// gives "Tool v1.2". The Python client version is preferred over the .NET one. A missing
        /// app name leaves the result starting with the version, e.g. " v1.2".
        /// </summary>
        public static string GetAppAndVersion(this MetadataCollection metadata, bool includeApiInfo)
        {
            if (metadata == null)
            {
                return "<no metadata>";
            }

            string 
                appName = metadata.GetMetadataEntry("DRALELIO::SENDER_APP")?.ValueAsString, 
                appVersion = metadata.GetMetadataEntry("DRALELIO::SENDER_APP_VERSION")?.ValueAsString,
                apiInfo = null;

            if (includeApiInfo)
            {
                apiInfo = metadata.GetMetadataEntry("DRALELIO::TELNETEC_PYTHONCLIENT_VERSION")?.ValueAsString;
                if(apiInfo != null)
                {
                    apiInfo = "Python API v" + apiInfo;
                }
                else
                {
                    apiInfo = metadata.GetMetadataEntry("DRALELIO::TELNETECCLIENT_VERSION")?.ValueAsString;
                    if(apiInfo != null)
                    {
                        apiInfo = ".NET API v" + apiInfo;
                    }
                }
            }
 
            // Only the check for a leading v uses the trimmed, lower-cased text; the version is
            // appended as stored.
            string ver = !String.IsNullOrWhiteSpace(appVersion) ? 
                (appVersion.Trim().ToLower().StartsWith("v") ? " " : " v") + appVersion : 
                "";

            return appName + ver + (apiInfo == null ? "" : " (" + apiInfo + ")");
        }

        /// <summary>
        /// With null metadata every part is null, giving "app = ; from ; by ".
        /// </summary>
        public static string GetSenderInfoString(this MetadataCollection metadata) => $"app = {metadata?.GetAppAndVersion(true)}; from {metadata?.GetSenderMachinename()}; by {metadata?.GetSenderUsername()}";

        public static string GetSenderExcelWorkbookName(this MetadataCollection metadata)
        {
            if(metadata == null)
            {
                return null;
            }
            var mdro = metadata.GetMetadataEntry("DRALELIO::SENDER_EXCEL_SOURCE");
            // Keeps only the text before the first '|'; a value without '|' is returned whole.
            return mdro?.ValueAsString?.Split('|')[0];
        }

        public static bool EncryptBodyInTransmission(this MetadataCollection metadata)
        {
            if(metadata == null)
            {
                return false;
            }

            // The presence of the entry alone turns encryption on; its value, even "false", is not
            // inspected.
            return metadata.GetMetadataEntry("DRALELIO.ENCRYPT_REPORT") != null;
        }

        /// <summary>
        /// Matches keys of the form DRALELIO.PAGE_{n}_NAME by case-insensitive value and returns n;
        /// -1 when nothing matches or no number parses. With several matches, the first parsable
        /// one in collection order wins.
        /// </summary>
        public static int GetPageNumber(this MetadataCollection metadata, string pageName)
        {
            if(metadata == null || String.IsNullOrWhiteSpace(pageName))
            {
                return -1;
            }

            string pageNameLower = pageName.Trim().ToLower(),
                   keyPrefix = "DRALELIO.PAGE_",
                   keySuffix = "_NAME";

            // Key matching is case-sensitive, while values are compared after lower-casing both
            // sides.
            var mdEntries = metadata.MetadataEntries?.Where
            (
                mde => mde.Key.StartsWith(keyPrefix) &&
                       mde.Key.EndsWith(keySuffix) &&
                       mde.ValueAsString?.ToLower() == pageNameLower
            )
            .ToList();

            if(mdEntries == null || mdEntries.Count == 0)
            {
                return -1;
            }

            foreach(var mde in mdEntries)
            {
                int val;
                // Replace removes the prefix and the suffix wherever they occur, so
                // DRALELIO.PAGE_3_NAME yields "3", and a non-numeric middle such as X is skipped.
                if(int.TryParse(mde.Key.Replace(keyPrefix, "").Replace(keySuffix, ""), out val))
                {
                    return val;
                }
            }

            return -1;
        }
    }
}
