/*
 * Checks the JSON helpers from DraleLio.Utils.TypeExtensions: string round trips, a UTC DateTime
 * converter, lenient and repaired parsing, base64 gzip packing and pretty printing. Each test goes
 * through the extension methods and compares either fields of the parsed object or exact output
 * text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    public class JsonExtensionsTests
    {
        /// <summary>
        /// The tests expect these public fields to survive a round trip, so the helpers must
        /// serialize fields and not only properties.
        /// </summary>
        public class Rec
        {
            public string Name;
            public int Qty;
            public List<string> Tags;
        }

        [Fact]
        public void ToJson_ToObjectFromJson_RoundTrip()
        {
            // The quote inside Name checks that string escaping survives the round trip.
            var back = new Rec { Name = "a\"b", Qty = 3, Tags = new List<string> { "x" } }.ToJson().ToObjectFromJson<Rec>();
            Assert.Equal("a\"b", back.Name);
            Assert.Equal(3, back.Qty);
            Assert.Equal(new[] { "x" }, back.Tags);
        }

        [Fact]
        public void DateTimeJsonConverter_ReadsBackUtc()
        {
            var options = new JsonSerializerOptions();
            options.Converters.Add(new DateTimeJsonConverter());
            var dt = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            var back = JsonSerializer.Deserialize<DateTime>(JsonSerializer.Serialize(dt, options), options);
            // DateTime equality compares ticks only and ignores Kind, so Kind needs its own
            // assertion.
            Assert.Equal(DateTimeKind.Utc, back.Kind);
            Assert.Equal(dt, back);
        }

        // The lenient options, then the repairs tried after a failed parse
        [Theory]
        [InlineData("{\"NAME\":\"n\",\"qty\":\"4\",}", false, "n")]
        [InlineData("{name:\"n\",qty:4}", false, "n")]
        [InlineData("{\"name\":\"C:\\Users\\x\",\"qty\":4}", false, "C:\\Users\\x")]
        [InlineData("{\"name\":\"http://n\", // c\n /* d */ \"qty\":4}", true, "http://n")]
        public void ToObjectFromJson_LenientAndRepaired(string json, bool stripComments, string name)
        {
            var rec = json.ToObjectFromJson<Rec>(stripComments);
            Assert.Equal(name, rec.Name);
            Assert.Equal(4, rec.Qty);
        }

        // 300 records compress past 4096 bytes, where Gunzip hands back a pooled array
        [Theory]
        [InlineData(1)]
        [InlineData(300)]
        public void Base64GZippedJson_RoundTrip(int count)
        {
            // Random Guid names compress poorly, so the compressed size grows with the record
            // count.
            var recs = Enumerable.Range(0, count).Select(i => new Rec { Name = Guid.NewGuid().ToString(), Qty = i }).ToList();
            var back = recs.ToBase64GZippedJson().FromBase64GZippedJson<List<Rec>>();
            Assert.Equal(recs.Select(r => r.Name), back.Select(r => r.Name));
        }

        [Fact]
        public void ToPrettyJson_IndentsAndKeepsComments()
        {
            // Output uses tabs and the platform newline; the comment stays in front of "b", and
            // the comma inside it is not treated as a separator.
            var expected = "{\n\t\"a\": 1,\n\t/* c, d */\"b\": [\n\t\t2\n\t]\n}".Replace("\n", Environment.NewLine);
            Assert.Equal(expected, "{\"a\":1, /* c, d */\"b\":[2]}".ToPrettyJson());
        }

        [Fact]
        public void ToPrettyJson_StringEndingInBackslash()
        {
            // The C# literal holds the JSON {"a":"C:\\x\\","b":1}; its string ends in an escaped
            // backslash, so the next quote still closes the string and "b" goes on a new line.
            var expected = "{\n\t\"a\": \"C:\\\\x\\\\\",\n\t\"b\": 1\n}".Replace("\n", Environment.NewLine);
            Assert.Equal(expected, "{\"a\":\"C:\\\\x\\\\\",\"b\":1}".ToPrettyJson());
        }
    }
}
