/*
 * Defines the contract shared by the string and byte-array encryptors, and the "::enc!" header
 * text that BytesEncryptor writes and parses.
 */
using System.Buffers;

namespace DraleLio.Utils.Cryptography
{
    public abstract class EncryptorDecryptor<T>
    {
        public abstract int Version { get; }

        public abstract T Encrypt(T content, string password, int? numToEncrypt = null);

        public abstract T Decrypt(T encryptedContent, string password);
        public abstract T Decrypt(T encryptedContent, string password, int? numToDecrypt, ArrayPool<byte> arrayPool = null);

        public static readonly string Prefix = "::enc!";
        /// <summary>
        /// Formatting with version 1 yields "::enc!1|".
        /// </summary>
        public static readonly string PrefixFmt = Prefix + "{0}|"; // {Prefix}{Version:int}|  
    }
}
