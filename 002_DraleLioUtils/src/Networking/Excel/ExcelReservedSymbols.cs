/*
 * Shared string tokens let Excel-specific values travel as plain strings, and every token starts
 * with one common prefix. Date-time tokens end in a pipe and act as prefixes for a value written
 * after them, while error tokens are complete strings. Two tables translate between error tokens
 * and the text Excel shows for each error, in both directions.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Windows.Forms;
using DraleLio.Utils.Logging;

namespace DraleLio.Utils.Networking.Excel
{
    public static class ExcelReservedSymbols
    {
        public const string ExcelTypePrefix = "@XL!";

        public const string ExcelDateTimeFrom8601 = "@XL!DT_ISO|";
        public const string ExcelDateTimeFrom8601Utc = "@XL!DT_ISO_U|";
        public const string ExcelDateTimeFromUnixMillis = "@XL!DT_MIL|";
        public const string ExcelDateTimeFromUnixMillisUtc = "@XL!DT_MIL_U|";
        public const string ExcelDateTimeFromUnixSeconds = "@XL!DT_SEC|";
        public const string ExcelDateTimeFromUnixSecondsUtc = "@XL!DT_SEC_U|";
        public const string ExcelDateTimeFromDotNetTicks = "@XL!DT_TICK|";
        public const string ExcelDateTimeFromDotNetTicksUtc = "@XL!DT_TICK_U|";
        public const string ExcelDateTimeFromOleAutomation = "@XL!DT_OA|";
        public const string ExcelDateTimeFromOleAutomationUtc = "@XL!DT_OA_U|";

        /// <summary>
        /// Error tokens have no trailing pipe and carry no value; each one has a matching display
        /// string below and an entry in both dictionaries.
        /// </summary>
        public const string ExcelErrorNa = "@XL!ERR_NA";
        public const string ExcelErrorValue = "@XL!ERR_VAL";
        public const string ExcelErrorNumber = "@XL!ERR_NUM";
        public const string ExcelErrorReference = "@XL!ERR_REF";
        public const string ExcelErrorDiv0 = "@XL!ERR_DIV0";
        public const string ExcelErrorName = "@XL!ERR_NAME";
        public const string ExcelErrorNull = "@XL!ERR_NULL";
        public const string ExcelErrorGettingData = "@XL!ERR_GETDATA";

        public const string ExcelErrorNaDisplay = "#N/A";
        public const string ExcelErrorValueDisplay = "#VALUE!";
        public const string ExcelErrorNumberDisplay = "#NUM!";
        public const string ExcelErrorReferenceDisplay = "#REF!";
        public const string ExcelErrorDiv0Display = "#DIV/0!";
        public const string ExcelErrorNameDisplay = "#NAME?";
        public const string ExcelErrorNullDisplay = "#NULL!";
        public const string ExcelErrorGettingDataDisplay = "#GETTING_DATA";

        public static readonly Dictionary<string, string> ExcelNetworkKeysToErrorDisplaysDic = new Dictionary<string, string>
        {
            { ExcelErrorNa, ExcelErrorNaDisplay },
            { ExcelErrorValue, ExcelErrorValueDisplay },
            { ExcelErrorNumber, ExcelErrorNumberDisplay },
            { ExcelErrorReference, ExcelErrorReferenceDisplay },
            { ExcelErrorDiv0, ExcelErrorDiv0Display },
            { ExcelErrorName, ExcelErrorNameDisplay },
            { ExcelErrorNull, ExcelErrorNullDisplay },
            { ExcelErrorGettingData, ExcelErrorGettingDataDisplay }
        };

        public static readonly Dictionary<string, string> ExcelErrorDisplaysToNetworkKeys = new Dictionary<string, string>
        {
            { ExcelErrorNaDisplay, ExcelErrorNa },
            { ExcelErrorValueDisplay, ExcelErrorValue },
            { ExcelErrorNumberDisplay, ExcelErrorNumber },
            { ExcelErrorReferenceDisplay, ExcelErrorReference },
            { ExcelErrorDiv0Display, ExcelErrorDiv0 },
            { ExcelErrorNameDisplay, ExcelErrorName },
            { ExcelErrorNullDisplay, ExcelErrorNull },
            { ExcelErrorGettingDataDisplay, ExcelErrorGettingData }
        };

    }

}
