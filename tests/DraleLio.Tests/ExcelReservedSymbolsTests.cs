/*
 * Checks that the two Excel error dictionaries are inverses. Eight network keys, each starting
 * with ExcelTypePrefix, map to display texts such as "#DIV/0!" and back again.
 */
using System.Linq;
using DraleLio.Utils.Networking.Excel;
using Xunit;

namespace DraleLio.Tests
{
    public class ExcelReservedSymbolsTests
    {
        [Fact]
        public void ErrorMarkersAndDisplayTexts_MapBothWays()
        {
            var toDisplay = ExcelReservedSymbols.ExcelNetworkKeysToErrorDisplaysDic;
            var toMarker = ExcelReservedSymbols.ExcelErrorDisplaysToNetworkKeys;

            Assert.Equal(8, toDisplay.Count);
            // Every reverse lookup must return the original key, and equal counts mean the reverse
            // map holds no extra entries.
            Assert.All(toDisplay, kv => Assert.Equal(kv.Key, toMarker[kv.Value]));
            Assert.Equal(toDisplay.Count, toMarker.Count);
            Assert.All(toDisplay.Keys, k => Assert.StartsWith(ExcelReservedSymbols.ExcelTypePrefix, k));
            Assert.Equal(ExcelReservedSymbols.ExcelErrorDiv0, toMarker["#DIV/0!"]);
        }
    }
}
