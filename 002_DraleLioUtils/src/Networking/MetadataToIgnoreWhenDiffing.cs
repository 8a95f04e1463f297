/*
 * Provides three fixed lookup tables of metadata key names: keys to skip when diffing, keys whose
 * values are ignored when diffing, and security-related keys. Each table is a dictionary used as a
 * set, and every value in the tables shown is false.
 */
using System.Collections.Generic;

namespace DraleLio.Utils.Networking;

public static class MetadataToIgnoreWhenDiffing
{
    /// <summary>
    /// Lookups use the default case-sensitive comparer, so a key matches only with exactly the
    /// spelling and case listed here.
    /// </summary>
    public static readonly Dictionary<string, bool> MetadataKeysToIgnoreWhenDiffing =
        new()
        {
            { "DRALELIO.CAPTURE_SNAPSHOT", false },
            { "DRALELIO.PUB_AND_PASTE", false },
            { "DRALELIO.OFFLINE_OK", false },
            { "DRALELIO.MAX_PRECISION", false },
            { "DRALELIO.DEBOUNCE_SECONDS", false },
            { "DRALELIO.ENCRYPT_REPORT", false },
            { "DRALELIO.NOTIFY_THROTTLE_OFF", false },
            { "DRALELIO.BODY_INSTANCE_FILTER", false },
            { "DRALELIO.LAST_UPDATE", false },
            { "DRALELIO.FORM_PUB_TIME_UTC", false },
            { "DRALELIO.ALLOW_FAST_RESPONSE", false },
            { "DRALELIO.BASE_REPORT_ID", false },
            { "DRALELIO.DIFF_CONFIRMED", false },
            { "DRALELIO.NEW_SESSION", false },
            { "DRALELIO.ALLOW_VOLATILE_TOPIC", false },
            { "DRALELIO.BLOCK_PUBLISH", false },
            { "DRALELIO.BLOCK_PASTE", false },
            { "DRALELIO.DIFF_CHECK_HTML", false },
            { "DRALELIO.DO_NOT_TRIM", false }
        };

    public static readonly Dictionary<string, bool> MetadataKeysWithValuesToIgnoreWhenDiffing =
        new()
        {
            { "DRALELIO.HTML_INCLUDED", false },
        };

    /// <summary>
    /// Lists the report secret keys and the keys recording their sources and prior values.
    /// </summary>
    public static readonly Dictionary<string, bool> AllSecurityMetadataKeys =
        new()
        {
            { "DRALELIO.REPORT_SECRET", false },
            { "DRALELIO.REPORT_SECRET_SOURCE", false },
            { "DRALELIO.REPORT_PUB_SECRET", false },
            { "DRALELIO.REPORT_PUB_SECRET_PRIOR", false },
            { "DRALELIO.REPORT_PUB_SECRET_SOURCE", false }
        };
}
