/*
 * Checks IsDiff on scalars, nested arrays and collections, whose default comparison ignores tiny
 * floating-point noise. It also checks the AlmostEquals tolerance rules for double and decimal,
 * and RoundPrecision.
 */
using System.Collections.Generic;
using System.Linq;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>IsDiff on values and collections, tolerant equality and rounding.</summary>
    public class ChangeDetectionTests
    {
        /// <summary>
        /// Each row gives a, b and whether they should differ. 1 and 1+1e-16 count as equal, int 1
        /// and double 1.0 compare by value, and null against a value is a change. 2-D and jagged
        /// arrays are compared cell by cell at any depth.
        /// </summary>
        public static IEnumerable<object[]> Pairs => new[]
        {
            new object[] { 1.0, 1.0 + 1e-16, false },
            new object[] { 1m, 1.1m, true },
            new object[] { 1, 1.0, false },
            new object[] { null, 1, true },
            new object[] { new object[,] { { 1.0, "a" } }, new object[,] { { 1.0, "b" } }, true },
            new object[] { new[] { new object[] { 1.0 } }, new[] { new object[] { 1.0 } }, false },
            new object[] { new[] { new[] { new object[] { 1.0 } } }, new[] { new[] { new object[] { 2.0 } } }, true },
        };

        [Theory]
        [MemberData(nameof(Pairs))]
        public void IsDiff_Values(object a, object b, bool diff)
        {
            Assert.Equal(diff, a.IsDiff(b));
        }

        [Fact]
        public void IsDiff_Collections()
        {
            // Dictionaries differ on a changed key even when the value is the same. Lists and
            // lists of int arrays compare element by element, and a range of 3 against a range of
            // 4 differs by length.
            Assert.False(new Dictionary<string, double> { { "a", 1 } }.IsDiff(new Dictionary<string, double> { { "a", 1 + 1e-16 } }));
            Assert.True(new Dictionary<string, double> { { "a", 1 } }.IsDiff(new Dictionary<string, double> { { "b", 1 } }));
            Assert.True(new List<double> { 1, 2 }.IsDiff(new List<double> { 1, 3 }));
            Assert.False(new List<int[]> { new[] { 1 } }.IsDiff(new List<int[]> { new[] { 1 } }));
            Assert.True(Enumerable.Range(0, 3).IsDiff(Enumerable.Range(0, 4)));
            // With tolerance 1e-3, 2 and 2.0001 count as equal. A 1x2 array and a 2x1 array differ
            // by shape even though their cells hold the same numbers.
            Assert.False(new double[,] { { 1, 2 } }.IsDiff(new double[,] { { 1, 2.0001 } }, 1e-3));
            Assert.True(new double[,] { { 1, 2 } }.IsDiff(new double[,] { { 1 }, { 2 } }));
        }

        // A tolerance below double.Epsilon becomes 1e-15; double.MaxValue asks for exact equality
        [Theory]
        [InlineData(1.0, 1.0 + 1e-16, 0, true)]
        [InlineData(1.0, 1.0 + 1e-14, 1e-15, false)]
        [InlineData(1.0, 2.0, double.MaxValue, false)]
        public void AlmostEquals_DoubleAndDecimal(double a, double b, double tolerance, bool equal)
        {
            Assert.Equal(equal, a.AlmostEquals(b, tolerance));
            // The same cases run through the decimal overload, so both overloads must treat the
            // tolerance the same way.
            Assert.Equal(equal, ((decimal)a).AlmostEquals((decimal)b, tolerance));
        }

        [Theory]
        [InlineData(0.1 + 0.2, 0.3)]
        [InlineData(1234.5000000000002, 1234.5)]
        [InlineData(1e13 + 0.3, 1e13 + 0.3)]
        public void RoundPrecision_DropsFloatingNoise(double value, double expected)
        {
            // As a double, 0.1 + 0.2 is 0.30000000000000004 and must round to 0.3. 1e13 + 0.3 must
            // stay as it is, so the rounding never drops digits that a large number really holds.
            Assert.Equal(expected, value.RoundPrecision());
        }
    }
}
