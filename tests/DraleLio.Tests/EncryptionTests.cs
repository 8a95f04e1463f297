/*
 * Checks that StringEncryptor and BytesEncryptor, used through EncryptorDecryptor, round-trip data
 * under a key, begin their output with a version prefix, and reject a wrong key. The fixed
 * Encrypted constant ties the test to the current stored format.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DraleLio.Utils.Cryptography;
using Xunit;

namespace DraleLio.Tests
{
    public class EncryptionTests
    {
        /// <summary>"secret text" encrypted with "right-key" by StringEncryptor.</summary>
        private const string Encrypted = "OjplbmMhMXwXdrJBfhVL1Iqpp4LEz1Btym3xX8YfMVWsBMbK3KiK5wc6Ojg4yAL/0Dk48YUrf3g=";

        [Fact]
        public void Encrypt_RoundTripsStringsAndBytes_BehindTheVersionPrefix()
        {
            EncryptorDecryptor<string> strings = new StringEncryptor();
            // The text mixes a non-ASCII character with 600 more characters, so it spans many
            // cipher blocks.
            var text = "héllo " + new string('x', 600);
            Assert.Equal(text, strings.Decrypt(strings.Encrypt(text, "k1"), "k1"));

            EncryptorDecryptor<byte[]> bytes = new BytesEncryptor();
            var content = Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray();
            var encrypted = bytes.Encrypt(content, "k1");
            // The first eight bytes of the output are the ASCII prefix "::enc!1|".
            Assert.Equal("::enc!1|", Encoding.UTF8.GetString(encrypted, 0, 8));
            Assert.Equal(content, bytes.Decrypt(encrypted, "k1"));
        }

        [Fact]
        public void Decrypt_WithAWrongKey_Throws_AndTryDecryptReturnsTheInput()
        {
            Assert.Equal("secret text", new StringEncryptor().Decrypt(Encrypted, "right-key"));
            Assert.Throws<CryptographicException>(() => new StringEncryptor().Decrypt(Encrypted, "wrong-key"));
            // TryDecrypt returns its input unchanged instead of throwing when the key is wrong.
            Assert.Equal(Encrypted, Encrypted.TryDecrypt("wrong-key"));
        }
    }
}
