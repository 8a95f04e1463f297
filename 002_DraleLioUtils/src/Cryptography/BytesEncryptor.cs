/*
 * Encrypts byte arrays with AES in CBC mode, under a key derived from a password with
 * Rfc2898DeriveBytes, and decrypts them again. Encrypt draws a fresh random 16-byte salt and a
 * 16-byte IV for each call. It emits the version prefix, then the salt, the IV and the ciphertext,
 * in that order. Decrypt parses the prefix with GetVersion, takes the salt and IV from the next 32
 * bytes and decrypts the rest. Both sides use the same iteration count and key length, so changing
 * those constants stops earlier output from decrypting. Decrypt can rent its output buffer from an
 * ArrayPool that the caller supplies.
 */
using System;
using System.Buffers;
using System.Text;
using System.Linq;
using System.Security.Cryptography;

namespace DraleLio.Utils.Cryptography
{
    public class BytesEncryptor : EncryptorDecryptor<byte[]>
    {
        /// <summary>
        /// Written into the prefix of every Encrypt output and reported by Version.
        /// </summary>
        private const int CurrVersion = 1;
        // Curr version settings
        private const int CurrVersionKeySizeBits = 128; // 16 bytes
        private const int CurrVersionDerivationIterations = 1000;

        // Version 1 settings
        private const int Version1KeySizeBits = 128; // 16 bytes
        private const int Version1DerivationIterations = 1000;

        /// <summary>
        /// With PrefixFmt this yields the bytes of "::enc!1|", 8 bytes that are put in front of
        /// every Encrypt output.
        /// </summary>
        private readonly byte[] CurrVersionPrefixBytes = Encoding.UTF8.GetBytes(string.Format(PrefixFmt, CurrVersion));
        private readonly byte[] Version1PrefixBytes = Encoding.UTF8.GetBytes(string.Format(PrefixFmt, 1));

        /// <summary>
        /// The character count of the base prefix, used as a byte count in GetVersion; this holds
        /// because the prefix is ASCII, one byte per character in UTF-8.
        /// </summary>
        private readonly int PrefixLen = Prefix.Length;

        /// <summary>
        /// The byte value of '|', which ends the version digits in the header.
        /// </summary>
        private readonly byte PipeByte = Encoding.UTF8.GetBytes("|")[0];

        public override int Version => CurrVersion;

        /// <summary>
        /// Encrypts the first numBytesToEncrypt bytes of contentBytes, or all of them when it is
        /// null; a null array gives null.
        /// </summary>
        public override byte[] Encrypt(byte[] contentBytes, string password, int? numBytesToEncrypt = null)
        {
            if (contentBytes == null) { return null; }

            var saltBytes = GenerateBitsOfRandomEntropy();
            var ivBytes = GenerateBitsOfRandomEntropy();
            var numContentBytes = (numBytesToEncrypt == null) ? contentBytes.Length : numBytesToEncrypt.Value;

            using (var password1Bytes =
                new Rfc2898DeriveBytes(password, saltBytes, Version1DerivationIterations))
            {
                // 16 bytes gives an AES-128 key; Decrypt derives its key length from
                // GetKeySizeBits, so the two must stay equal.
                var key16Bytes = password1Bytes.GetBytes(16);

                using (var symmetricKey = Aes.Create())
                {
                    // AES allows only a 128-bit block, which here is the same constant as the key
                    // size.
                    symmetricKey.BlockSize = Version1KeySizeBits;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (var encryptor = symmetricKey.CreateEncryptor(key16Bytes, ivBytes))
                    {
                        // The capacity is only a starting size; the stream grows as ciphertext is
                        // written.
                        using (var memoryStream = new System.IO.MemoryStream((int)(numContentBytes * 1.5)))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, encryptor, CryptoStreamMode.Write))
                            {
                                cryptoStream.Write(contentBytes, 0, numContentBytes);
                                // Writes the final PKCS7-padded block, without which memoryStream
                                // lacks the last block; the ciphertext is the content length
                                // rounded up to the next multiple of 16, so 20 bytes become 32 and
                                // 16 become 32.
                                cryptoStream.FlushFinalBlock();

                                // Layout is 8-byte prefix, 16-byte salt, 16-byte IV, then
                                // ciphertext; for example, 20 content bytes give 8+16+16+32 = 72
                                // bytes.
                                return
                                    CurrVersionPrefixBytes
                                        .Concat(saltBytes)
                                        .Concat(ivBytes)
                                        .Concat(memoryStream.ToArray())
                                        .ToArray();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Returns 16 new random bytes; the result serves as both salt and IV, so repeated
        /// encryptions of the same input differ.
        /// </summary>
        private byte[] GenerateBitsOfRandomEntropy()
        {
            var randomBytes = new byte[16]; // 16 Bytes will give us 128 bits.
            using (var rngCsp = RandomNumberGenerator.Create())
            {
                // Fill the array with cryptographically secure random bytes.
                rngCsp.GetBytes(randomBytes);
            }
            return randomBytes;
        }

        /// <summary>
        /// Decrypts the whole array without an array pool.
        /// </summary>
        public override byte[] Decrypt(byte[] encryptedBytes, string password)
        {
            if (encryptedBytes == null) { return null; }

            return Decrypt(encryptedBytes, password, null);
        }

        /// <summary>
        /// numBytesToDecrypt counts bytes from the start of the original array, prefix included.
        /// </summary>
        public override byte[] Decrypt(byte[] encryptedBytes, string password, int? numBytesToDecrypt, ArrayPool<byte> arrayPool = null)
        {
            if (encryptedBytes == null) { return null; }

            var numEncryptedBytes = encryptedBytes.Length;

            // When a valid prefix is found, encryptedBytesNoPrefix starts at the salt; otherwise
            // it is the input unchanged and version is 1.
            var version = GetVersion(encryptedBytes, out var encryptedBytesNoPrefix);
            encryptedBytes = encryptedBytesNoPrefix;

            var keySizeBits = GetKeySizeBits(version);
            // The salt is the first 16 bytes and the IV the next 16, given the 128-bit size from
            // GetKeySizeBits.
            var saltBytes = encryptedBytes.Take(keySizeBits / 8).ToArray();
            var ivBytes = encryptedBytes.Skip(keySizeBits / 8).Take(keySizeBits / 8).ToArray();

            var numParamsBytes = keySizeBits / 8 * 2;
            // The removed prefix length is subtracted from a caller's count; for example, 100
            // requested with an 8-byte prefix gives 92, of which 32 are salt and IV.
            var numContentBytes = (numBytesToDecrypt == null)
                ? encryptedBytes.Length
                : numBytesToDecrypt.Value - (numEncryptedBytes - encryptedBytes.Length);

            // Only use the array pool if the number of bytes we're decrypting is at least 512 bytes.
            var useArrayPool = arrayPool != null && numContentBytes >= 512;

            using (var password1Bytes =
                new Rfc2898DeriveBytes(password, saltBytes, Version1DerivationIterations))
            {
                var keyBytes = password1Bytes.GetBytes(keySizeBits / 8);

                using (var symmetricKey = Aes.Create())
                {
                    symmetricKey.BlockSize = keySizeBits;
                    symmetricKey.Mode = CipherMode.CBC;
                    symmetricKey.Padding = PaddingMode.PKCS7;

                    using (var decryptor = symmetricKey.CreateDecryptor(keyBytes, ivBytes))
                    {
                        // Reads only the ciphertext: it skips the 32 salt and IV bytes and spans
                        // numContentBytes minus 32, which is 60 bytes in the example above.
                        using (var memoryStream = new System.IO.MemoryStream(encryptedBytes, numParamsBytes, numContentBytes - numParamsBytes))
                        {
                            using (var cryptoStream = new CryptoStream(memoryStream, decryptor, CryptoStreamMode.Read))
                            {
                                byte[] decryptedBytes = null;

                                try
                                {
                                    // Use our array pool if we are using byte arrays >= 512 bytes in length.
                                    decryptedBytes = useArrayPool ? arrayPool.Rent(numContentBytes) : new byte[numContentBytes];

                                    var totalNumBytesRead = 0;
                                    // The buffer holds numContentBytes, which includes the 32 salt
                                    // and IV bytes and the padding, so it is larger than the
                                    // plaintext and the loop normally ends when Read returns 0.
                                    while (totalNumBytesRead < numContentBytes)
                                    {
                                        var numBytesRead = cryptoStream.Read(decryptedBytes, totalNumBytesRead, numContentBytes - totalNumBytesRead);
                                        if (numBytesRead == 0)
                                        {
                                            break;
                                        }
                                        totalNumBytesRead += numBytesRead;
                                    }

                                    // A read that exactly fills the buffer returns the buffer
                                    // itself; a short read returns a trimmed copy of the bytes
                                    // read.
                                    return (totalNumBytesRead == numContentBytes)
                                        ? decryptedBytes
                                        : decryptedBytes.Take(totalNumBytesRead).ToArray();
                                }
                                catch (OutOfMemoryException)
                                {
                                    // Attempt a second time without using array pool if we are in the unlikely scenario we receive an error.
                                    if (!useArrayPool)
                                    {
                                        // Without a pool there is no fallback, so the error is
                                        // rethrown.
                                        throw;
                                    }
                                    else if (decryptedBytes != null)
                                    {
                                        try
                                        {
                                            arrayPool.Return(decryptedBytes, false);
                                        }
                                        catch { }
                                    }

                                    // Cleared so that finally does not hand the new, unpooled
                                    // array to the pool.
                                    useArrayPool = false;

                                    // Duplicate code from function above since we can't use goto...
                                    decryptedBytes = new byte[numContentBytes];

                                    var totalNumBytesRead = 0;
                                    while (totalNumBytesRead < numContentBytes)
                                    {
                                        var numBytesRead = cryptoStream.Read(decryptedBytes, totalNumBytesRead, numContentBytes - totalNumBytesRead);
                                        if (numBytesRead == 0)
                                        {
                                            break;
                                        }
                                        totalNumBytesRead += numBytesRead;
                                    }

                                    return (totalNumBytesRead == numContentBytes)
                                        ? decryptedBytes
                                        : decryptedBytes.Take(totalNumBytesRead).ToArray();
                                }
                                finally
                                {
                                    // Runs on every exit while the pool is in use; errors from
                                    // Return are ignored.
                                    if (useArrayPool && decryptedBytes != null)
                                    {
                                        try
                                        {
                                            arrayPool.Return(decryptedBytes, false);
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reads the version from a "::enc!{n}|" header. For example, the bytes of "::enc!1|"
        /// followed by data give 1, with the pipe at index 7, and encryptedBytesNoPrefix set to the
        /// bytes from index 8. Any input without a complete, parseable header yields 1 and leaves
        /// the array untouched.
        /// </summary>
        private int GetVersion(byte[] encryptedBytes, out byte[] encryptedBytesNoPrefix)
        {
            encryptedBytesNoPrefix = encryptedBytes;

            // A null array, or one shorter than the 6 prefix bytes, cannot hold the prefix.
            if ((encryptedBytes?.Length ?? 0) < PrefixLen)
            {
                return 1;
            }

            var prefixBytes = encryptedBytes.Take(PrefixLen).ToArray();
            var prefixStr = Encoding.UTF8.GetString(prefixBytes);

            // Compared against the string closed type's Prefix, which has the same static value as
            // every other closed type.
            if (prefixStr != EncryptorDecryptor<string>.Prefix)
            {
                // Old prefix with no version number...
                return 1;
            }

            var pipeIndex = Array.IndexOf(encryptedBytes, PipeByte, PrefixLen);
            // -1 means there is no pipe after the prefix, and an index equal to PrefixLen means an
            // empty version; both fall back to 1.
            if (pipeIndex <= PrefixLen)
            {
                return 1;
            }

            var versionBytes = encryptedBytes.Skip(PrefixLen).Take((pipeIndex - PrefixLen)).ToArray();
            var versionStr = Encoding.UTF8.GetString(versionBytes);

            if (!int.TryParse(versionStr, out var version))
            {
                return 1;
            }

            encryptedBytesNoPrefix = encryptedBytes.Skip(pipeIndex + 1).ToArray();

            return version;
        }

        /// <summary>
        /// Returns the current 128-bit size for every version passed.
        /// </summary>
        private int GetKeySizeBits(int version)
        {
            return CurrVersionKeySizeBits;
        }
    }
}
