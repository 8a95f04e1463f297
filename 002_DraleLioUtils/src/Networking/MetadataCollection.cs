/*
 * Keeps message metadata as a thread-safe dictionary of entries and enforces key rules: keys
 * containing the "DRALELIO::" admin prefix may only come in through admin paths, and new keys stop
 * at 1000. Every change drops the cached WireFormat, which is rebuilt from the current entries on
 * its next access. Entries can also be loaded by scanning a UTF-8 array-of-arrays byte span, where
 * each inner array becomes one entry. Clone copies the entries into a new dictionary and can add a
 * sync request id.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using DraleLio.Utils.TypeExtensions;

namespace DraleLio.Utils.Networking;

public class MetadataCollection
{
    private const string AdminKeyPrefix = "DRALELIO::";
    private const int MaxEntries = 1000;
    /// <summary>
    /// Length threshold for the parser; shorter input is treated as empty.
    /// </summary>
    internal const int MinArrayStringSize = 6; // [["k","v"]]
    /// <summary>
    /// Cache of the encoded form; every add, update, remove and reload sets it to null so that
    /// stale bytes are not returned.
    /// </summary>
    private MetadataBytes? _wireFormat;

    private ConcurrentDictionary<string, MetadataCollectionEntry> _metadataEntries =
        new();

    public MetadataCollection() {}

    internal MetadataCollection(ReadOnlySpan<byte> arrayString)
    {
        SetEntriesFromArraysString( arrayString );
    }

    /// <summary>
    ///     Return metadata as <see cref="MetadataCollectionEntry" />
    /// </summary>
    public IEnumerable<MetadataCollectionEntry> MetadataEntries
    {
        get
        {
            try
            {
                // Returns a snapshot array, so callers iterate a copy rather than the live
                // dictionary.
                return _metadataEntries.Values.ToArraySafe();
            }
            catch
            {
                return _metadataEntries.Values.ToListSafe().ToArray();
            }
        }
    }

    /// <summary>
    ///     Return the number of metadata entries present
    /// </summary>
    public int NumEntries => _metadataEntries?.Count ?? 0;

    /// <summary>
    ///     Indicates whether or not to copy the wire format data when Cloning the metadata 
    /// </summary>
    public bool CopyWireDataWhenCloning { get; set; } = false;

    public Dictionary<string, object?> GetEntriesAsDic()
    {
        return _metadataEntries.ToDictionary( kvp => kvp.Key, kvp => kvp.Value?.GetAsValueType() );
    }


    public void AddMetadataValue( string key, object value )
    {
        AddMetadata( new MetadataCollectionEntry( key, value ) );
    }

    public void RemoveMetadataValue( string key )
    {
        if ( key == null ) return;

        // Tries the key as given, then its trimmed upper-case form; the cache is dropped only when
        // something was actually removed.
        if ( !_metadataEntries.TryRemove( key, out var r ) )
        {
            var lookupKey = key.Trim().ToUpper();
            if ( !_metadataEntries.TryRemove( lookupKey, out r ) ) return;
        }

        _wireFormat = null;
    }

    /// <summary>
    ///     Add new key-value metadata
    /// </summary>
    /// <param name="entry">New entry to add, adhering to <see cref="MetadataCollectionEntry" /> requirements.</param>
    /// <param name="isAdminKey">Only use this  if you're Dralelio. Sets an admin property; These have special behavior.</param>
    /// <exception cref="ArgumentException">
    ///     The key already exists or you're using an Admin key without setting
    ///     <paramref name="isAdminKey" />
    /// </exception>
    private void AddMetadata( MetadataCollectionEntry entry, bool isAdminKey = false )
    {
        // The normalized key is used only for the admin check and the error message; the
        // dictionary itself is keyed by entry.Key.
        var cleanKey = ValidateKey( entry.Key, isAdminKey );

        AddToOrUpdateCollection(
            entry,
            ( k, v ) =>
            {
                // A duplicate replaces the existing entry only for admin keys; adding the same
                // non-admin key a second time throws.
                if ( isAdminKey ) return entry;
                throw new ArgumentException( $"Metadata key already exists; key = {cleanKey}" );
            } );
    }

    /// <summary>
    ///     Get metadata value for the key provided
    /// </summary>
    /// <param name="key">Metadata KV key</param>
    public MetadataCollectionEntry? GetMetadataEntry( string key )
    {
        if ( key == null )
            throw new
                ArgumentException( $"Invalid key provided; key = " );

        return _metadataEntries.TryGetValue( key, out var mce ) ? mce : null;
    }

    public MetadataCollectionEntry GetBestMetadataEntry( string keyClue )
    {
        if ( string.IsNullOrWhiteSpace( keyClue ) )
            throw new
                ArgumentException( $"Invalid key provided; key = " );

        // Lookup order is the exact key, then the trimmed upper-case key, then the alphabetically
        // first key starting with it, then the first key containing it. For the clue "send", with
        // no key starting with SEND, "DRALELIO::SEND_TIME_UTC" is found by the contains step.
        // Returns null when nothing matches.
        var mce = GetMetadataEntry( keyClue );
        if ( mce != null ) return mce;
        var cleanKeyClue = keyClue?.Trim()?.ToUpper();
        var mce2 = GetMetadataEntry( cleanKeyClue! ) ??
                   _metadataEntries.Values.Where( me => me.Key.StartsWith( cleanKeyClue! ) ).OrderBy( me => me.Key ).FirstOrDefault()
                   ?? _metadataEntries.Values.Where( me => me.Key.Contains( cleanKeyClue! ) ).OrderBy( me => me.Key ).FirstOrDefault();
        return mce2!;
    }

    /// <summary>
    ///     Add new key or update existing. This is generally you should not call this unless you know what you're doing.
    ///     <see cref="AddMetadata" />
    /// </summary>
    /// <param name="key">KV key</param>
    /// <param name="value">KV value</param>
    /// <exception cref="ArgumentException"></exception>
    public void AddOrUpdateMetadataEntry( string key, object value )
    {
        ValidateKey( key );
        var entry = new MetadataCollectionEntry( key, value );
        // Replaces any existing entry, while ValidateKey still rejects keys containing the admin
        // prefix.
        AddToOrUpdateCollection( entry, ( k, v ) => entry );
    }

    private void AddToOrUpdateCollection( MetadataCollectionEntry entry,
        Func<string, MetadataCollectionEntry, MetadataCollectionEntry> updateFunc )
    {
        _metadataEntries.AddOrUpdate( entry.Key,
            k =>
            {
                // Capacity is checked only when the key is new, so an existing key can still be
                // updated at 1000 entries.
                ValidateCapacity( k );
                return entry;
            },
            updateFunc );

        _wireFormat = null;
    }

    public void SetAdminMetadata( IEnumerable<MetadataCollectionEntry> adminEntries )
    {
        if ( adminEntries == null )
            return;
        foreach ( var entry in adminEntries.Where( me => me != null ) )
        {
            AddMetadata( entry, true );
        }
    }

    public void SetAdminMetadata( MetadataCollectionEntry adminEntry ) => SetAdminMetadata( new[] { adminEntry } );

    public void SetSendTimeUtcToNow()
    {
        // Added without ValidateKey, so the admin key is allowed here and any earlier send time is
        // overwritten.
        var entry = new MetadataCollectionEntry( "DRALELIO::SEND_TIME_UTC", HighResTimestamp.UtcNow() );
        AddToOrUpdateCollection( entry, ( s, e ) => entry );
    }

    /// <summary>
    /// Known types are checked first. Any other value counts as a number when its ToString text
    /// parses as a double, so a decimal 1.5 gives Number; otherwise the result is Unknown.
    /// </summary>
    private MetadataValueType GetValueType( object value )
    {
        if ( value == null )
            return MetadataValueType.Unknown;

        if ( value is string || value is char )
            return MetadataValueType.String;
        if ( value is double || value is int )
            return MetadataValueType.Number;
        if ( value is DateTime )
            return MetadataValueType.DateTime_Iso8601;
        if ( value is bool )
            return MetadataValueType.Boolean;
        if ( value is Guid )
            return MetadataValueType.UUID;
        if ( double.TryParse( value.ToString(), out _ ) )
            return MetadataValueType.Number;
        return MetadataValueType.Unknown;
    }

    /// <summary>
    ///     Trims and upper-cases a key and ensures the admin prefix is used only for admin keys
    /// </summary>
    /// <exception cref="ArgumentException"></exception>
    private string ValidateKey( string key, bool isAdminKey = false )
    {
        var cleanKey = key?.Trim()?.ToUpper();
        // The XOR requires the flag and the prefix to agree. "dralelio::x" normalizes to
        // "DRALELIO::X", which contains the prefix, so it throws unless isAdminKey is true; an
        // admin call with a plain key also throws. The prefix counts anywhere in the key, not only
        // at its start.
        if ( (cleanKey?.Contains( AdminKeyPrefix ) ?? false) ^ isAdminKey )
            throw new ArgumentException(
                $"Invalid use of admin metadata key; key = {cleanKey}" );

        return cleanKey;
    }

    private void ValidateCapacity( string cleanKey )
    {
        if ( _metadataEntries.Count >= MaxEntries )
            throw new ArgumentException(
                $"Adding key would cause metadata collection to exceed max allowed entries of {MaxEntries}; key = {cleanKey}" );
    }

    /// <summary>
    /// Built on first access from the current entries and reused until the next change clears it.
    /// </summary>
    public MetadataBytes WireFormat => _wireFormat ??= new MetadataBytes(  _metadataEntries );

    /// <summary>
    ///     Expects array of arrays format. Like [["key1",'val1'],["key2",'val2']]
    /// </summary>
    /// <param name="arrayOfArrays"></param>
    public void SetEntriesFromArraysString( ReadOnlySpan<byte> arrayOfArrays )
    {
        // Existing entries are cleared first, so input that is too short or holds no inner arrays
        // leaves the collection empty.
        _metadataEntries.Clear();
        _wireFormat = null;
        if ( arrayOfArrays == null )
            return;
        var arraySize = arrayOfArrays.Length;
        if ( arraySize < MinArrayStringSize )
            return;
        // trim off array chars
        var openBracketIdx = arrayOfArrays.IndexOf( _openBracketUtf8Byte ) + 1;
        var closeBracketIdx = openBracketIdx > 0 ? arrayOfArrays.LastIndexOf( _closeBracketUtf8Byte ) : 0;
        // Fewer than four bytes between the outer brackets cannot hold an entry, so nothing is
        // added.
        if ( closeBracketIdx - openBracketIdx < 4 )
            return;

        if ( openBracketIdx <= 0 || openBracketIdx == arraySize - 1 )
            throw new ArgumentException( "Invalid array string" );

        var isInObjArray = true;
        var inStringEncasedProperty = false;
        var inEscape = false;
        // A small state machine. Inside a quoted string every byte is skipped, and a backslash
        // escapes the next byte so that \" does not end the string. Outside a string, bytes
        // between inner arrays are skipped until the next '['. Each inner ']' turns the slice
        // starting at its '[' into one entry, so for [["A","1"],["B",2]] the slices are bytes 1–9
        // and 11–17. The final outer ']' is skipped because no inner array is open.
        for ( var i = openBracketIdx; i < arraySize; i++ )
        {
            var c = arrayOfArrays[i];

            if ( inStringEncasedProperty )
            {
                if ( c == _dblQuoteUtf8Byte )
                    if ( inEscape )
                        inEscape = false;
                    else
                        inStringEncasedProperty = false;
                else if ( inEscape )
                    inEscape = false;
                else if ( c == _backslashUtf8Byte )
                    inEscape = true;

                continue;
            }

            if ( !isInObjArray && c != _openBracketUtf8Byte )
            {
                continue;
            }

            if ( c == _dblQuoteUtf8Byte )
                inStringEncasedProperty = true;
            else if ( c == _openBracketUtf8Byte )
            {
                // The first inner '[' is reached while isInObjArray is still true, so it is
                // skipped and openBracketIdx already points at it.
                if ( isInObjArray )
                    continue;
                isInObjArray = true;
                openBracketIdx = i;
            }
            else if ( c == _closeBracketUtf8Byte )
            {
                isInObjArray = false;
                var entry = new MetadataCollectionEntry( arrayOfArrays.Slice( openBracketIdx, i - openBracketIdx + 1 ) );
                // Admin status comes from the parsed key, so admin entries load and may replace
                // each other. A repeated non-admin key throws ArgumentException, which ends the
                // parse with the entries added so far.
                AddMetadata( entry, entry.Key.StartsWith( AdminKeyPrefix ) );
            }
        }
    }

    public MetadataCollection Clone(string? syncId = null)
    {
        var hasSyncId = syncId.IsNotWhite();
        // The capacity leaves room for the sync id entry when one is given.
        var entriesDic = new ConcurrentDictionary<string, MetadataCollectionEntry>( Environment.ProcessorCount, _metadataEntries.Count + ( hasSyncId ? 1 : 0 ) );
        _metadataEntries.ForEach( kvp => entriesDic[kvp.Key] = kvp.Value );
        // The sync id is set through the indexer, so it overwrites any sync id already present.
        if ( hasSyncId )
            entriesDic["DRALELIO::SYNC_REQUEST_ID"] = new MetadataCollectionEntry( "DRALELIO::SYNC_REQUEST_ID", syncId );

        var mdCol = new MetadataCollection {
            _metadataEntries = entriesDic,
            CopyWireDataWhenCloning = CopyWireDataWhenCloning,
            // Cached wire bytes lack an added sync id, so they are only kept without one.
            _wireFormat = CopyWireDataWhenCloning && !hasSyncId ? _wireFormat : null
        };

        return mdCol;
    }

    /// <summary>
    /// Byte values of the parser's delimiter characters, each computed once from its UTF-8
    /// encoding.
    /// </summary>
    private static readonly byte _openBracketUtf8Byte = "[".GetUtf8Bytes()[0];
    private static readonly byte _closeBracketUtf8Byte = "]".GetUtf8Bytes()[0];
    private static readonly byte _dblQuoteUtf8Byte = "\"".GetUtf8Bytes()[0];
    private static readonly byte _backslashUtf8Byte = "\\".GetUtf8Bytes()[0];
}
