/*
 * Encrypts strings by converting them to UTF-8, encrypting the bytes with a BytesEncryptor and
 * returning Base64 text; decryption reverses these steps in the opposite order. Version reports
 * the inner encryptor's version.
 */
using System;
using System.Buffers;
using System.Text;

namespace DraleLio.Utils.Cryptography
{
    public class StringEncryptor : EncryptorDecryptor<string>
    {
        private readonly EncryptorDecryptor<byte[]> _bytesEncryptor = new BytesEncryptor();

        public override int Version => _bytesEncryptor.Version;

        /// <summary>
        /// numCharsToEncrypt truncates the string before encoding; Substring throws if it exceeds
        /// the string's length.
        /// </summary>
        public override string Encrypt(string content, string password, int? numCharsToEncrypt = null)
        {
            if (content == null) { return null; }

            if (numCharsToEncrypt != null)
            {
                content = content.Substring(0, numCharsToEncrypt.Value);
            }

            var contentBytes = Encoding.UTF8.GetBytes(content);
            return Convert.ToBase64String(_bytesEncryptor.Encrypt(contentBytes, password));
        }

        public override string Decrypt(string encryptedContent, string password)
        {
            if (encryptedContent == null) { return null; }

            return Decrypt(encryptedContent, password, null);
        }

        /// <summary>
        /// numCharsToDecrypt cuts the Base64 text, which must still be valid Base64; the byte count
        /// passed on is null, so all decoded bytes are decrypted.
        /// </summary>
        public override string Decrypt(string encryptedContent, string password, int? numCharsToDecrypt, ArrayPool<byte> arrayPool = null)
        {
            if (encryptedContent == null) { return null; }

            if (numCharsToDecrypt != null)
            {
                encryptedContent = encryptedContent.Substring(0, numCharsToDecrypt.Value);
            }

            var encryptedBytes = Convert.FromBase64String(encryptedContent);
            var contentBytes = _bytesEncryptor.Decrypt(encryptedBytes, password, null, arrayPool);
            // Undoes Encrypt's UTF-8 encoding; for example, "hé" round-trips through 3 bytes.
            return Encoding.UTF8.GetString(contentBytes);
        }
    }
}
