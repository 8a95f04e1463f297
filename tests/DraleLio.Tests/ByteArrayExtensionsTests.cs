/*
 * Round-trips bytes through hex, base64, gzip, UTF-8 text and JSON escaping, and parses JSON-style
 * numbers directly from UTF-8 bytes with IsDouble.
 */
using System;
using System.Text;
using DraleLio.Utils.TypeExtensions;
using Xunit;

namespace DraleLio.Tests
{
    /// <summary>Bytes and spans: hex, base64, gzip, UTF-8 text and numbers read from UTF-8.</summary>
    public class ByteArrayExtensionsTests
    {
        [Fact]
        public void Bytes_HexBase64GzipUtf8()
        {
            var bytes = Encoding.UTF8.GetBytes("héllo héllo héllo");
            Assert.Equal("000fff", new byte[] { 0, 15, 255 }.ToHex());
            Assert.Equal(bytes, bytes.ToBase64().FromBase64());
            Assert.Equal(bytes, bytes.ToBase64GZipped().FromBase64GZipped());
            // Offset 1 and length 5 are byte counts. The é takes two bytes in UTF-8, so bytes 1 to
            // 5 decode to "éllo".
            Assert.Equal("éllo", bytes.GetUtf8String(1, 5));
            var text = "x\"y\\z\n\té\u0001";
            // The text mixes a quote, a backslash, a newline, a tab, a non-ASCII letter and a
            // control character, and encoding then decoding must give each one back unchanged.
            Assert.Equal(text, ((ReadOnlySpan<byte>)Encoding.UTF8.GetBytes(text.JsonEncode())).JsonDecode());
        }

        [Fact]
        public void JsonDecode_SurrogatePairEscape()
        {
            Assert.Equal("a\U0001F600b", ((ReadOnlySpan<byte>)Encoding.UTF8.GetBytes("a\\uD83D\\uDE00b")).JsonDecode());
        }

        [Theory]
        [InlineData("-0.5", true, -0.5)]
        [InlineData("1.5e3", true, 1500)]
        [InlineData("2E-2", true, 0.02)]
        [InlineData("12345678901234567890123", true, 1.2345678901234568E+22)]
        [InlineData("1.", false, 0)]
        [InlineData("1e", false, 0)]
        [InlineData("1x", false, 0)]
        [InlineData("-", false, 0)]
        [InlineData("+", false, 0)]
        public void IsDouble_ReadsUtf8Numbers(string text, bool ok, double expected)
        {
            double val = 0;
            // A 23-digit integer still parses, rounded to the nearest double. A trailing dot, a
            // bare exponent, a stray letter or a lone sign fails, and val is 0 after a failure.
            Assert.Equal(ok, ((ReadOnlySpan<byte>)Encoding.UTF8.GetBytes(text)).IsDouble(ref val));
            Assert.Equal(expected, val);
        }
    }
}
