/*
 * Holds metadata as its array-of-arrays text and lazily produces the UTF-8 bytes sent on the wire,
 * gzipping them when that pays off. The Bytes, Size and CompressionType getters each trigger the
 * one-time encoding, which is guarded by a lock so concurrent readers compute it once. Clone
 * copies the encoded bytes so the copy shares no array with the original.
 */
using System.Collections.Concurrent;
using System.Linq;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking;

public class MetadataBytes
{
    private const short MinZipBytes = 500; // less than this and zip may make it bigger
    private const double MinCompressionRatio = .4;
    private byte[]? _bytes;

    private readonly object _setBytesLockObj = new object();
    private short _size;
    private CompressionType _compressionType;

    public MetadataBytes() {}

    public MetadataBytes( string asString )
    {
        SetValsFromString( asString );
    }

    /// <summary>
    /// Joins each entry's ArrayString into one outer array, so entries ["A","1"] and ["B",2] give
    /// [["A","1"],["B",2]]. A null or empty dictionary leaves AsString null, and the getters then
    /// return null or defaults.
    /// </summary>
    public MetadataBytes( ConcurrentDictionary<string, MetadataCollectionEntry> _metadataEntries )
    {
        _setBytesLockObj = new object();
        if ( _metadataEntries == null || _metadataEntries.Count == 0 )
            return;
        var arrayString = $"[{string.Join( ",", _metadataEntries.Values.Select( e => e?.ArrayString ) )}]";
        if ( arrayString != "[]" )
            SetValsFromString( arrayString );
    }

    /// <summary>
    ///     Expects array of arrays format. Like [["key1",'val1'],["key2",'val2']]
    /// </summary>
    /// <param name="asString"></param>
    private void SetValsFromString( string asString )
    {
        if ( !asString.IsNullOrWhitespace() )
            AsString = asString;
    }

    private void SetBytes()
    {
        if ( AsString == null )
            return;
        lock ( _setBytesLockObj )
        {
            // Double check: another thread may have finished encoding while this one waited for
            // the lock.
            if ( _bytes != null )
                return;

            var bytes = AsString?.GetUtf8Bytes();
            var rawSize = bytes.Length;
            // Below 500 bytes the text is kept uncompressed and the compression type stays at its
            // default.
            if ( rawSize < MinZipBytes )
            {
                _size = (short) rawSize;
                _bytes = bytes;
                return;
            }

            // must zip

            try
            {
                var zippedBytes = bytes.Gzip();
                // Gzip is kept only if it saves at least 60%, so a 1000-byte text must zip to 400
                // bytes or fewer. Otherwise, or if zipping throws, the raw bytes are used.
                if ( zippedBytes.Length <= bytes.Length * MinCompressionRatio )
                {
                    _compressionType = CompressionType.Gzip;
                    _size = (short) zippedBytes.Length;
                    _bytes = zippedBytes;
                }
            }
            catch
            {
                // don't care
            }

            // Metadata that gzip doesn't shrink enough goes out as it is.
            if ( _bytes == null )
            {
                _size = (short) rawSize;
                _bytes = bytes;
            }
        }
    }

    public string? AsString { get; private set; }

    public byte[]? Bytes
    {
        get
        {
            if ( _bytes == null && AsString != null )
                SetBytes();
            return _bytes;
        }
    }

    public short Size
    {
        get
        {
            if ( _bytes == null && AsString != null )
                SetBytes();
            return _size;
        }
    }

    public CompressionType CompressionType
    {
        get
        {
            if ( _bytes == null && AsString != null )
                SetBytes();
            return _compressionType;
        }
    }

    public MetadataBytes Clone()
    {
        var refBytes = _bytes;
        var refSize = _size;
        var refCompressionType = _compressionType;
        // The fields are first read without the lock; if any changed between the reads, they are
        // read again under the lock so the copy gets a consistent set.
        if ( _bytes != refBytes || refSize != _size || refCompressionType != _compressionType )
        {
            // something changed out from under us... invoke locking
            lock ( _setBytesLockObj )
            {
                refBytes = _bytes;
                refSize = _size;
                refCompressionType = _compressionType;
            }
        }

        // The array is copied so the clone's bytes cannot be changed through the original. If
        // nothing was encoded yet, the clone gets null and encodes from its own AsString when
        // first read.
        var rawBytesSize = refBytes?.Length ?? 0;

        byte[]? rawBytes = null;
        if ( rawBytesSize > 0 )
        {
            rawBytes = new byte[rawBytesSize];
            refBytes?.CopyTo( rawBytes, 0 );
        }

        return new MetadataBytes {
            AsString = this.AsString,
            _bytes = rawBytes,
            _size = refSize,
            _compressionType = refCompressionType
        };
    }
}
