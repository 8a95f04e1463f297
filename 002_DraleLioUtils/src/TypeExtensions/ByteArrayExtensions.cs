/*
 * Provides gzip compression and decompression, hex and Base64 conversion for byte arrays, backed
 * by one lazily created shared byte pool. Gunzip rents its output buffer from that pool for large
 * inputs and falls back through smaller, larger and finally unpooled buffers when an attempt
 * fails. Callers who receive a pooled array hand it back through ReturnToPool, which does nothing
 * until Gunzip has first created the pool.
 */
using System;
using System.Buffers;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace DraleLio.Utils.TypeExtensions
{
    public static class ByteArrayExtensions
    {
        /// <summary>
        /// Read only when SetArrayPool builds the pool, so changing it after the first pooled
        /// Gunzip has no effect; 268,435,456 bytes.
        /// </summary>
        public static int MaxPoolArraySize = 1024 * 1024 * 256; // max individual array size in byte array pool; 256mb; 0x10000000
        private static readonly object _poolLockObj = new object();
        /// <summary>
        /// Stays null until a pooled Gunzip call runs SetArrayPool.
        /// </summary>
        public static ArrayPool<byte> Pool { get; private set; }
        /// <summary>
        /// Gunzip rents only for inputs of at least this size, and ReturnToPool ignores shorter
        /// arrays, so the two rules match.
        /// </summary>
        private const int poolThresh = 0x1000; // 4096; // if byte array is below this number of bytes, don't bother using an Array Pool.

        public static void ReturnToPool(this byte[] bytes)
        {
            if (Pool == null) { return; }

            // A null array yields a null length, which compares false and is ignored.
            if (bytes?.Length >= poolThresh)
            {
                try
                {
                    // The array is cleared on return, and any exception from Return is discarded.
                    Pool.Return(bytes, true);
                }
                catch
                { }
            }
        }

        public static byte[] Gzip(this byte[] bytes)
        {
            if (bytes == null) { return null; }

            try
            {
                // The capacity is only an estimate; the stream still grows if the output is
                // larger.
                using var compressedStream = new MemoryStream(GetZipAllocationSize(bytes.Length));
                // leaveOpen keeps the MemoryStream usable after the GZipStream is disposed, and
                // that disposal writes the final gzip block, so it must finish before ToArray.
                using (var gs = new GZipStream(compressedStream, CompressionLevel.Fastest, true))
                    gs.Write(bytes, 0, bytes.Length);

                return compressedStream.ToArray();
            }
            catch(OutOfMemoryException)
            {
                // no size specification
                using var compressedStream = new MemoryStream();
                using (var gs = new GZipStream(compressedStream, CompressionLevel.Fastest, true))
                    gs.Write(bytes, 0, bytes.Length);

                return compressedStream.ToArray();

            }
        }

        /// <summary>
        /// Keeps the compressed form only when it saves at least the given fraction: with 1,000
        /// bytes and a ratio of 0.2, the output must be under 800 bytes, otherwise the same input
        /// array is returned with wasZipped false.
        /// </summary>
        public static byte[] GzipConditional(this byte[] bytes, double minCompressionRatio, out bool wasZipped)
        {
            wasZipped = false;
            if (bytes == null) { return null; }

            using (var compressedStream = new MemoryStream(GetZipAllocationSize(bytes.Length)))
            {
                byte[] compressedBytes; 
                using (var gs = new GZipStream(compressedStream, CompressionLevel.Fastest, true))
                {
                    gs.Write(bytes, 0, bytes.Length);
                }

                compressedBytes = compressedStream.ToArray();
                if (compressedBytes.Length < bytes.Length * (1.0 - minCompressionRatio))
                {
                    wasZipped = true;
                    return compressedBytes;
                }

                return bytes;
            }
        }



        public static string ToHex(this byte[] bytes)
        {
            if (bytes == null) { return null; }

            // Math.Max keeps the capacity positive for an empty array, which yields an empty
            // string.
            var sb = new StringBuilder(Math.Max(1, bytes.Length * 2));
            foreach (byte b in bytes)
            { sb.AppendFormat("{0:x2}", b); }
            return sb.ToString();
        }

        public static string ToBase64(this byte[] bytes)
        {
            if (bytes == null) { return null; }

            return Convert.ToBase64String(bytes);
        }

        public static string ToBase64GZipped(this byte[] bytes)
        {
            if (bytes == null) { return null; }

            return Convert.ToBase64String(bytes.Gzip());
        }

        public static byte[] FromBase64(this string base64GBytes)
        {
            if (base64GBytes == null) { return null; }

            return Convert.FromBase64String(base64GBytes);
        }

        public static byte[] FromBase64GZipped(this string base64GZippedBytes, bool isBinaryData = false)
        {
            if (base64GZippedBytes == null) return null;

            // Passes usePoolArray false, so the result is an exact-length copy and never a pooled
            // array.
            return Convert.FromBase64String(base64GZippedBytes).Gunzip(false, null, 0, isBinaryData);
        }


        public static T GunzipFromJsonBytes<T>(this byte[] bytes, int? numBytesToUnzip = null, int startIndex = 0)
        {
            if (bytes == null || bytes.Length == 0) { return default; }


            // The count is taken from startIndex onward.
            var numBytes = !numBytesToUnzip.HasValue ? bytes.Length : numBytesToUnzip.Value;

            try
            {
                using var zipStream = new MemoryStream(bytes, startIndex, numBytes);
                // The capacity uses the whole array length and the text multipliers, whatever the
                // slice size.
                using var unzipStream = new MemoryStream(GetUnzipAllocationSize(bytes.Length));
                using (var gz = new GZipStream(zipStream, CompressionMode.Decompress, true))
                    gz.CopyTo(unzipStream);

                // Rewinds so deserialization reads from the first decompressed byte.
                unzipStream.Position = 0;
                return unzipStream.ToObjectFromJsonByteStream<T>();
            }
            catch (OutOfMemoryException)
            {
                // try version without size specification
                using var zipStream = new MemoryStream(bytes, startIndex, numBytes);
                using var unzipStream = new MemoryStream(bytes.Length * 4);
                using (var gz = new GZipStream(zipStream, CompressionMode.Decompress, true))
                    gz.CopyTo(unzipStream);

                unzipStream.Position = 0;
                return unzipStream.ToObjectFromJsonByteStream<T>();
            }
        }

        /// <summary>
        /// In practice compression ratios tend to be proportional with larger arrays to help leave enough buffer
        /// for larger arrays.
        /// </summary>
        private static int GetZipAllocationSize(int numBytes)
        {
            // For example 5,000 bytes gives 4,000 and 200,000 gives 50,000.
            if(numBytes < 1000) { return numBytes; }
            if(numBytes < 10000) { return (int)(numBytes * 0.8); }
            if (numBytes < 100000) { return (int)(numBytes * 0.50); }
            return (int)(numBytes * 0.25);
        }




        /// <summary>
        /// Multipliers assume text expands more than binary: 2,000 bytes of text gives 40,000. For
        /// very large inputs the product is capped at int.MaxValue rather than overflowing.
        /// </summary>
        private static int GetUnzipAllocationSize(int numBytes, bool isBinaryData = false)
        {
            if (numBytes < 1000) { return (numBytes * (isBinaryData ? 4 : 10)); }
            if (numBytes < 10000) { return (numBytes * (isBinaryData ? 8 : 20)); }
            // Multiplies in long before capping; 50,000 bytes of binary data gives 500,000.
            return (int)Math.Min(int.MaxValue, (long)numBytes * (isBinaryData ? 10 : 25));
        }


        /// <summary>
        /// Inputs under the threshold, or calls with usePoolArray false, get an exact-length copy;
        /// the pooled path instead returns the whole rented array, whose length is the pool's
        /// bucket size and not the decompressed length.
        /// </summary>
        public static byte[] Gunzip(this byte[] bytes, bool usePoolArray = true, int? numBytesToUnzip = null, int startIndex = 0, bool isBinaryData = false)
        {
            // A null array with no count gives zero, which returns null.
            var numBytes = !numBytesToUnzip.HasValue ? (bytes?.Length ?? 0) : numBytesToUnzip.Value;

            if (numBytes <= 0) { return null; }
            
            if (numBytes < poolThresh || !usePoolArray)
            {
                try
                {
                    using (var msComp = new MemoryStream(bytes, startIndex, numBytes))
                    {
                        using (var msDecomp = new MemoryStream(GetUnzipAllocationSize(numBytes, isBinaryData)))
                        {
                            using var gz = new GZipStream(msComp, CompressionMode.Decompress, true);
                            gz.CopyTo(msDecomp);
                            return msDecomp.ToArray();
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Any other exception propagates; only out-of-memory and not-supported
                    // failures get a retry.
                    if (!(ex is OutOfMemoryException) && !(ex is System.NotSupportedException)) { throw; }

                    // try without array pool
                    try
                    {
                        using (var msComp = new MemoryStream(bytes, startIndex, numBytes))
                        {
                            // Second try with four times the input as capacity.
                            using (var msDecomp = new MemoryStream(numBytes * 4))
                            {
                                using var gz = new GZipStream(msComp, CompressionMode.Decompress, true);
                                gz.CopyTo(msDecomp);
                                return msDecomp.ToArray();
                            }
                        }
                    }
                    catch (Exception ex2)
                    {
                        // When usePoolArray is true this path was entered only because the input
                        // was small, so a second failure here drops through to the pooled path
                        // instead of throwing.
                        if (!((ex2 is OutOfMemoryException || ex2 is NotSupportedException) & usePoolArray)) { throw; }
                    }
                }

            }

            if (Pool == null) { SetArrayPool(); }

            // The pool may hand back an array larger than this request.
            var arraySize = GetUnzipAllocationSize(numBytes, isBinaryData);

            // Becomes false once a smaller-than-estimated buffer had to be rented, which changes
            // which retry follows.
            bool arraySizeOk = true;
            byte[] msDecompArr = null;
            try
            {
                try
                {
                    msDecompArr = Pool.Rent(arraySize);
                }
                catch (OutOfMemoryException)
                {
                    if (msDecompArr != null)
                    {
                        try { Pool.Return(msDecompArr, true); } catch { }
                    }
                    arraySizeOk = false;

                    Debug.WriteLine($"[WARN] 1st unzip attempt failed for {numBytes:n0}. Will retry with smaller array.");
                    try 
                    {
                        // Halves the request, then quarters it if that also fails.
                        msDecompArr = Pool.Rent(arraySize / 2); 
                    } 
                    catch (OutOfMemoryException) 
                    {
                        if (msDecompArr != null)
                        {
                            try { Pool.Return(msDecompArr, true); } catch { }
                        }
                        msDecompArr = Pool.Rent(arraySize / 4); 
                    }
                }

                using var msComp = new MemoryStream(bytes, startIndex, numBytes);
                // A MemoryStream over an existing array cannot grow, so output beyond its length
                // throws NotSupportedException, which the catch below detects by the word
                // "expandable".
                using var msDecomp = new MemoryStream(msDecompArr);
                using (var gz = new GZipStream(msComp, CompressionMode.Decompress, true))
                {
                    gz.CopyTo(msDecomp);
                    return msDecompArr;
                }
            }
            catch (Exception ex)
            {
                // observed for json: "Range is not expandable", and "MemoryStream's capacity cannot be modified"
                // observed for ???: "This buffer is not sufficient to write the resulting data to."
                if (msDecompArr != null)
                {
                    // The failed buffer goes back to the pool before any retry so it is not lost
                    // from it.
                    try { Pool.Return(msDecompArr, true); } catch { }
                    msDecompArr = null;
                }

                // A large input that had already been shrunk and still ran out of memory skips
                // straight to the unpooled call below; everything else is logged first.
                if (!(!arraySizeOk && (ex is OutOfMemoryException && numBytes >= poolThresh) & usePoolArray))
                {
                    Debug.WriteLine($"General Unzip exception: {ex.Message}");

                    // Only an "expandable" overflow on a full-size buffer gets the doubled retry;
                    // other failures propagate.
                    if (!((ex?.Message?.ToLower().Contains("expandable") ?? false) & arraySizeOk)) { throw; }

                    // try one more time, next-level array size
                    try
                    {
                        // Doubles the estimate: 5,000 bytes of text estimates 100,000, so 200,000
                        // is rented.
                        msDecompArr = Pool.Rent(arraySize * 2);
                        using var msComp = new MemoryStream(bytes, startIndex, numBytes);
                        using var msDecomp = new MemoryStream(msDecompArr);
                        using var gz = new GZipStream(msComp, CompressionMode.Decompress, true);
                        {
                            gz.CopyTo(msDecomp);
                            return msDecompArr;
                        }
                    }
                    catch
                    {
                        if (msDecompArr != null)
                        {
                            try { Pool.Return(msDecompArr, true); } catch { }
                            msDecompArr = null;
                        }

                        // If the doubled buffer also fails, the unpooled fallback runs only for
                        // large inputs with pooling requested.
                        if(!(numBytes >= poolThresh & usePoolArray)) { throw; }
                    }
                }

                // try without pool array altogether
                return Gunzip(bytes, false, numBytesToUnzip, startIndex, isBinaryData);
            }
        }

        /// <summary>
        /// Arrays created in byte[] pool must be limited in size.
        /// </summary>
        private static void SetArrayPool()
        {
            // Double-checked locking: the unlocked test avoids the lock once the pool exists, and
            // the second test stops two threads from each creating one.
            if (Pool != null) { return; }

            lock (_poolLockObj)
            {
                if (Pool != null) { return; }

                // Keeps 50 arrays per bucket on 64-bit processes or when the maximum is under 8
                // MiB, otherwise 20.
                Pool = ArrayPool<byte>.Create(MaxPoolArraySize, ((MaxPoolArraySize < 1024 * 1024 * 8) || (IntPtr.Size == 8)) ? 50 : 20); // max arrays per bucket
            }
        }
    }
}
