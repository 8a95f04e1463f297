/*
 * Table-driven checks of VersionRange.IsInRange, which build a range from optional from and to
 * strings and test one version string against it.
 */
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    public class VersionRangeTests
    {
        // Bounds are inclusive; an invalid bound lets nothing in; with no bounds everything passes
        [Theory]
        [InlineData("1.2", "2.0.5", "1.2", true)]
        [InlineData("1.2", "2.0.5", "2.0.6", false)]
        [InlineData("1.2", "2.0.5", "1.1.9", false)]
        [InlineData("1.2", "2.0.5", "abc", false)]
        [InlineData(null, null, "abc", true)]
        [InlineData("x", null, "1.0", false)]
        [InlineData(null, "x", "1.0", false)]
        public void IsInRange(string from, string to, string version, bool expected)
        {
            // Each row builds a fresh range with an object initializer, so a null column leaves
            // that bound null and no state carries between rows.
            Assert.Equal(expected, new VersionRange { FromVersion = from, ToVersion = to }.IsInRange(version));
        }
    }
}
