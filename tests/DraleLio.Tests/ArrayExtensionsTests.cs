/*
 * Checks the table helpers that turn rows of objects into Excel values, CSV, tab-delimited text
 * and JSON, and back into typed objects, along with the padding and trimming of ragged pages. Each
 * test builds a small page inline and compares the output with an exact literal, so the expected
 * strings pin the format down to the character. One test switches the thread culture to German and
 * restores it in a finally block, so the tests after it run under the original culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    public class ArrayExtensionsTests
    {
        /// <summary>
        /// Target type for ToObjectsFromTable; the header "Unit Price" is expected to land on
        /// Unit_Price, so a space in a header maps to an underscore in the property name.
        /// </summary>
        public class Row
        {
            public string Name { get; set; }
            public double Unit_Price { get; set; }
            public bool Ok { get; set; }
            public DateTime When { get; set; }
        }

        [Fact]
        public void ToExcelVals_GivesDoublesOADatesAndBlanks()
        {
            var dt = new DateTime(2024, 1, 2, 12, 0, 0);
            // The cast to object[][] is needed because ToExcelVals returns a plain object. Int,
            // long and decimal all come back as double, a DateTime as its OA date, null as an
            // empty string and a char as a one-letter string.
            var page = (object[][])new[] { new object[] { 1, 2L, 1.5m }, new object[] { dt, null, 'c' } }.ToExcelVals();
            Assert.Equal(new object[] { 1.0, 2.0, 1.5 }, page[0]);
            Assert.Equal(new object[] { dt.ToOADate(), "", "c" }, page[1]);
            // The hash treats 5 and 5.0 alike. The next line shows it also keeps element
            // boundaries, so "1","23" and "12","3" hash differently though their joined text is
            // the same.
            Assert.Equal(5.ToExcelParamsHash(), 5.0.ToExcelParamsHash());
            Assert.NotEqual(new object[] { "1", "23" }.ToExcelParamsHash(), new object[] { "12", "3" }.ToExcelParamsHash());
        }

        [Fact]
        public void ToExcelVals_DictionaryRowsKeepScalarBesideArray()
        {
            // A dictionary row whose value is an array is flattened: the key stays in the first
            // column and each array item follows in its own column, so "b" with {2,3} becomes
            // "b",2.0,3.0.
            var rows = (object[][])new Dictionary<string, object> { { "a", 1 }, { "b", new object[] { 2, 3 } } }.ToExcelVals();
            Assert.Equal(new object[] { "a", 1.0 }, rows[0]);
            Assert.Equal(new object[] { "b", 2.0, 3.0 }, rows[1]);
        }

        [Theory]
        [InlineData(CsvQuotes.asneeded, "a,\"b,c\",\"say \"\"hi\"\"\",1,")]
        [InlineData(CsvQuotes.allstrings, "\"a\",\"b,c\",\"say \"\"hi\"\"\",1,")]
        [InlineData(CsvQuotes.allfields, "\"a\",\"b,c\",\"say \"\"hi\"\"\",\"1\",")]
        [InlineData(CsvQuotes.none, "a,b,c,say \"hi\",1,")]
        public void ToCsv_QuotesByMode(CsvQuotes quotes, string expected)
        {
            // The null last field gives a trailing comma with nothing after it in every mode. With
            // none, "b,c" is left unquoted and reads back as two fields.
            Assert.Equal(expected, new object[] { "a", "b,c", "say \"hi\"", 1, null }.ToCsv(quotes));
        }

        [Fact]
        public void ToTabDelimited_JoinsRowsAndSpacesOutTabs()
        {
            var nl = Environment.NewLine;
            // A tab inside a cell becomes four spaces so it cannot be read as a column break. A
            // null row gives an empty line, and a null cell gives an empty field before the tab.
            Assert.Equal("a    b\t1" + nl + nl + "\t2", new[] { new object[] { "a\tb", 1 }, null, new object[] { null, 2 } }.ToTabDelimited());
        }

        [Fact]
        public void ToObjectsFromTable_HeaderRowAndTypedColumns()
        {
            var when = new DateTime(2024, 1, 2, 3, 4, 5);
            var rows = new[] { new object[] { "Name", "Unit Price", "Ok", "When" }, new object[] { "a", 1.5, true, when } }
                .ToObjectsFromTable<Row>().ToList();
            Assert.Equal("a", rows.Single().Name);
            Assert.Equal(1.5, rows[0].Unit_Price);
            Assert.True(rows[0].Ok);
            Assert.Equal(when, rows[0].When);
        }

        // ISO text in a column parseDateTimes typed as a date, and a null in a nullable date column
        [Fact]
        public void ToJsonObjArrayFromTable_ParsedAndNullableDates()
        {
            // Row 0 is the header. In the last row "w" is null, and the expected object for that
            // row leaves the key out entirely.
            var table = new[] { new object[] { "a", "w" }, new object[] { 1, "2024-01-02T03:04:05" }, new object[] { 2, null } };
            Assert.Equal("[{\"a\":1,\"w\":\"2024-01-02T03:04:05.000\"},{\"a\":2}]",
                table.ToJsonObjArrayFromTable(parseDateTimes: true, nullableDateTimesOk: true));
        }

        [Fact]
        public void JsonTables_NumbersInvariantUnderCommaCulture()
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                // Under de-DE the decimal separator is a comma, yet these literals expect a dot.
                // The decimal 2.5m and the long 4 come out as plain numbers, and a null row comes
                // out as null.
                Assert.Equal("[[1.5,\"q\\\"\",true,2.5,4,null],null]",
                    new[] { new object[] { 1.5, "q\"", true, 2.5m, 4L, null }, null }.ToJsonArray());
                Assert.Equal("[{\"a\":1.5}]", new[] { new object[] { "a" }, new object[] { 1.5 } }.ToJsonObjArrayFromTable());
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FillGaps_PadsRowsAndKeepsEmptyPage()
        {
            // A null row is padded with nulls to the width of the other rows, and an empty page
            // stays empty instead of failing.
            Assert.Equal(new[] { new object[] { 1, 2 }, new object[] { null, null } }, new[] { new object[] { 1, 2 }, null }.FillGaps());
            Assert.Empty(new object[0][].FillGaps());
        }

        [Fact]
        public void ShrinkIfPadded_CutsRowsAndColumnsTogether()
        {
            // Only column 0 of row 0 holds data, and "" counts as blank just like null. The call
            // returns true and cuts the empty rows and columns in one step, leaving the single
            // cell [1].
            var page = new[] { new object[] { 1, null, "" }, new object[] { null, null, null }, new object[] { "", null, null } };
            Assert.True(page.ShrinkIfPadded(1, 1, out var result));
            Assert.Equal(new[] { new object[] { 1 } }, result);
        }
    }
}
