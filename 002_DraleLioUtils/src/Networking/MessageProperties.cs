/*
 * Turns a message header and its body instances into a JSON object string. ToJson formats the
 * scalar header fields through a fixed format string and hands the body to GetJsonArray, which
 * writes each instance as a Base64 string. When a size list is supplied, only the first size bytes
 * of each instance are encoded. That needs a scratch buffer taken from a byte pool and grown on
 * demand until the encoder stops reporting a too-small destination.
 */
using System;
using System.Buffers;
using System.Buffers.Text;
using System.Linq;
using System.Text;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking;

public class MessageProperties
{
    /// <summary>
    /// Holds the object body without its outer braces, because literal braces in a string.Format
    /// pattern would need escaping; ToJson adds them around the result. Placeholders {1}, {3} and
    /// {8} receive text that is already quoted, or the literal null.
    /// </summary>
    private const string JsonFmt =
        "\"HeaderVersion\":{0},\"Topic\":{1},\"MessageType\":{2},\"Metadata\":{3}," +
        "\"BodyType\":{4},\"BodySerializationType\":{5},\"BodyCompressionType\":{6},\"BodyEncryptionType\":{7},\"BodyInstancesBytes\":{8}";
    // ReSharper disable once NotAccessedPositionalProperty.Global
    public short HeaderVersion { get; set; }
    public string? Topic { get; set; }
    public short MessageType { get; set; }
    public string? Metadata { get; set; }
    public short BodyType { get; set; }
    public byte BodySerializationType { get; set; }
    public byte BodyCompressionType { get; set; }
    public byte BodyEncryptionType { get; set; }
    public int[]? BodyInstanceSizes { get; set; }
    public byte[][]? BodyInstancesBytes { get; set; }

    public string ToJson()
    {
        // Strings are escaped and wrapped in quotes here; a null topic or metadata becomes an
        // unquoted JSON null rather than an empty string.
        var topic = ( Topic == null ) ? "null" : $"\"{Topic.JsonEncode()}\"";
        var metadata = ( Metadata == null ) ? "null" : $"\"{Metadata.JsonEncode()}\"";
        var bodyInstsBytesaAsString = GetJsonArray( BodyInstancesBytes, BodyInstanceSizes );
        return "{" + string.Format( JsonFmt, 
            HeaderVersion, 
            topic, 
            MessageType, 
            metadata, 
            BodyType, 
            BodySerializationType,
            BodyCompressionType,
            BodyEncryptionType,
            bodyInstsBytesaAsString ) + "}";
    }

    /// <summary>
    /// Returns "null" for a null list and "[]" for an empty one. Otherwise it builds a JSON array
    /// with one element per instance: null for a null instance, "" for size 0, and otherwise the
    /// Base64 of the first size bytes. When bodyInstanceSizes is given, it needs an entry for each
    /// instance.
    /// </summary>
    public static string GetJsonArray( byte[][]? bodyInstanceBytes, int[]? bodyInstanceSizes )
    {
        if ( bodyInstanceBytes == null )
            return "null";
        var instanceCount = bodyInstanceBytes.Length;
        if ( instanceCount == 0 )
            return "[]";

        // Without sizes, each instance counts at its full length and null instances count as 0, so
        // every non-null instance is encoded whole.
        bodyInstanceSizes ??= bodyInstanceBytes.Select( bi => bi?.Length ?? 0 ).ToArray();
        // Capacity guess that allows about half again per byte for Base64 growth, plus room for
        // quotes and commas; two 30-byte instances reserve 60 * 1.5 + 2 * 5 = 100 chars.
        var sb = new StringBuilder((int) (bodyInstanceSizes.Sum() * 1.5) + ( instanceCount * 5 ));

        sb.Append( "[" );
        for ( var i = 0; i < instanceCount; i++ )
        {
            if ( i > 0 )
                sb.Append( "," );
            var bytes = bodyInstanceBytes[i];
            if ( bytes == null )
            {
                sb.Append( "null" );
                continue;
            }
            var size = bodyInstanceSizes[i];
            // Size 0 writes an empty string even when the array itself holds bytes.
            if ( size == 0 )
            {
                sb.Append( "\"\"" );
                continue;
            }
            // A size equal to the array length needs no slicing, so Convert.ToBase64String encodes
            // the whole array with no pooled buffer.
            if ( size == bytes.Length )
            {
                sb.Append( '"' );
                sb.Append( Convert.ToBase64String( bytes ) );
                sb.Append( '"' );
                continue;
            }
            var arrayPool = Message.ArrayPool ?? ArrayPool<byte>.Shared;
            byte[]? encodedBytes = null;
            var isFromPool = true;
            try
            {
                // The first request of 1.3 times size can be below the 4 output bytes per 3 input
                // bytes that Base64 writes. For size 10 it asks for 13 while 16 are needed, unless
                // the pool hands back a larger array; the encode loop below grows the buffer for
                // that case.
                encodedBytes = arrayPool.Rent( (int) ( size * 1.3 ) );
            }
            catch ( OutOfMemoryException )
            {
                if ( encodedBytes != null )
                    try
                    {
                        arrayPool.Return( encodedBytes );
                    }
                    catch
                    {
                        // don't care
                    }

                // A plain array is not handed back to the pool; isFromPool set to false keeps the
                // finally block from returning it.
                isFromPool = false;
                encodedBytes = new byte[(int) ( size * 1.1 )];
            }

            try
            {
                var encodedBytesSpan = new Span<byte>( encodedBytes );
                var encodedBytesSize = 0;

                while ( true )
                {
                    // If the encoder throws, the status stays NeedMoreData, which ends the loop
                    // just as success does; only DestinationTooSmall causes a retry.
                    var resultStatus = OperationStatus.NeedMoreData;
                    try
                    {
                        resultStatus = Base64.EncodeToUtf8(new ReadOnlySpan<byte>(bytes, 0, size), encodedBytesSpan, out int consumed, out encodedBytesSize, isFinalBlock: true);
                    }
                    catch
                    { 
                        // don't care; just rather call with more space
                    }

                    if ( resultStatus != OperationStatus.DestinationTooSmall )
                        break;

                    // Growth is based on the length actually received, so each retry asks for half
                    // again as much as the previous buffer.
                    var orgSize = encodedBytes.Length;

                    if ( isFromPool )
                    {
                        try
                        {
                            arrayPool.Return( encodedBytes );
                        }
                        catch
                        {
                            // don't care
                        }
                    }

                    // Cleared so the catch below cannot return, a second time, an array already
                    // handed back to the pool.
                    encodedBytes = null;

                    try
                    {
                        isFromPool = true;
                        encodedBytes = arrayPool.Rent( (int) ( orgSize * 1.5 ) ); // multiply by another 50%
                        encodedBytesSpan = new Span<byte>( encodedBytes );
                    }
                    catch
                    {
                        if ( encodedBytes != null )
                            try
                            {
                                arrayPool.Return( encodedBytes );
                            }
                            catch
                            {
                                // don't care
                            }

                        isFromPool = false;
                        encodedBytes = new byte[(int) ( orgSize * 1.3 )];
                        encodedBytesSpan = new Span<byte>( encodedBytes );
                    }
                }

                sb.Append( '"' );
                // Base64 output is ASCII, so reading the first encodedBytesSize bytes as UTF-8
                // gives the encoded text.
                sb.Append( encodedBytesSpan.GetUtf8String( 0, encodedBytesSize ) );
                sb.Append( '"' );
            }
            finally
            {
                // Runs after the text has been appended, so the pooled buffer is returned only
                // once its contents are no longer needed.
                if ( isFromPool )
                    try
                    {
                        arrayPool.Return( encodedBytes! );
                    }
                    catch
                    {
                        // don't care
                    }
            }
        }

        sb.Append( "]" );
        return sb.ToString();
    }
}
