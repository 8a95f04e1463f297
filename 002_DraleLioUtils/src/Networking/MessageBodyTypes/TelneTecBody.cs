using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using DraleLio.Utils.TypeExtensions;


namespace DraleLio.Utils.Networking.MessageBodyTypes
{

    /// <summary>
    /// Message body suitable for sending Excel tabular data in a json format. Has performance optimizations for serialization/deserialization.<br /><br />
    /// Also included is Clone(bool shallow), which returns a copy of the original object with the option of returning an actual copy or
    /// a shallow copy (new wrapper around existing internal objects/memory).
    /// </summary>
    public class TelneTecBody : MessageBody
    {
        /// <summary>
        /// Message body type (static reference)
        /// </summary>
        public static BodyType BodyType = BodyType.TelneTec;

        /// <summary>
        /// override for base class to return the body type
        /// </summary>
        /// <returns></returns>
        public override short GetBodyType() => (short)BodyType;

        private const int unicode2Mult = 16;
        private const int unicode3Mult = 16 * 16;
        private const int unicode4Mult = 16 * 16 * 16;

        /// <summary>
        /// Every token here is ASCII, so it is one UTF-8 byte. All bytes of multi-byte UTF-8
        /// characters are 0x80 or above, so byte-wise scans never match inside a non-ASCII
        /// character.
        /// </summary>
        private static readonly byte _openBracketUtf8Byte = "[".GetUtf8Bytes()[0];
        private static readonly byte _closeBracketUtf8Byte = "]".GetUtf8Bytes()[0];
        private static readonly byte _openCurlyBracketUtf8Byte = "{".GetUtf8Bytes()[0];
        private static readonly byte _closeCurlyBracketUtf8Byte = "}".GetUtf8Bytes()[0];
        private static readonly byte _commaUtf8Byte = ",".GetUtf8Bytes()[0];
        private static readonly byte _colonUtf8Byte = ":".GetUtf8Bytes()[0];
        private static readonly byte _dblQuoteUtf8Byte = "\"".GetUtf8Bytes()[0];
        private static readonly byte _backslashUtf8Byte = @"\".GetUtf8Bytes()[0];
        private static readonly byte _spaceUtf8Byte = " ".GetUtf8Bytes()[0];
        private static readonly byte _tabUtf8Byte = "\t".GetUtf8Bytes()[0];
        private static readonly byte _returnUtf8Byte = "\r".GetUtf8Bytes()[0];
        private static readonly byte _newlineUtf8Byte = "\n".GetUtf8Bytes()[0];
        private static readonly byte _nUtf8Byte = "n".GetUtf8Bytes()[0];


        /// <summary>
        /// "Data" is the common prefix of all three member names. ExtractMembers finds it, then
        /// looks at the bytes that follow to tell the members apart.
        /// </summary>
        private static readonly byte[] _dataUtf8Bytes = "Data".GetUtf8Bytes();
        private static readonly byte[] _asHtmlUtf8Bytes = "AsHtml".GetUtf8Bytes();
        private static readonly byte[] _asCustomUtf8Bytes = "AsCustom".GetUtf8Bytes();

        /// <summary>
        /// The first "]," marks the end of the first row and is used only to estimate list
        /// capacities.
        /// </summary>
        private static readonly byte[] _rowDelimiter = "],".GetUtf8Bytes();

        private static readonly byte[] _nullUtf8Bytes = "null".GetUtf8Bytes();
        private static readonly byte[] _trueUtf8Bytes = "true".GetUtf8Bytes();
        private static readonly byte[] _falseUtf8Bytes = "false".GetUtf8Bytes();
        
        private static readonly Dictionary<byte, byte> JsonReverseSpecialChars = SpanExtensions.JsonReverseSpecialChars;
#pragma warning disable CA1861
        public static readonly Dictionary<byte, int> UnicodeCharValues = SpanExtensions.UnicodeCharValues;
#pragma warning restore CA1861
        private static readonly byte unicodePrefixByte = "u".GetUtf8Bytes()[0];
        private static readonly byte[] zeroCharArray = Encoding.UTF8.GetBytes(new char[] { (char)0 });
        
        /// <summary>
        /// Excel table tab data. This is a 3rd dimensional collection of items
        /// </summary>
        public object[][][] Data { get; set; }
        /// <summary>
        /// This is a single dim collection of strings (html reports)
        /// </summary>
        public string[] DataAsHtml { get; set; }
        /// <summary>
        /// This is a single dim collection of strings i.e. custom sheets filled with text
        /// </summary>
        public string[] DataAsCustom { get; set; }

        /// <summary>
        /// Serializes the tabulated json Strings, StringArrays and/or Data to a utf8 byte array to be sent over the connection.
        /// </summary>
        /// <returns></returns>
        internal override byte[] Serialize()
        {
            // All members null yields null rather than "{}". Commas go only between members that
            // are present, e.g. Data and DataAsCustom alone give
            // {"Data":[...],"DataAsCustom":[...]}.
            if (Data == null && DataAsHtml == null && DataAsCustom == null) return null;
            string dataJson =  Data == null ? null : $"\"Data\":{Data.ToJsonArray()}" + (DataAsHtml == null && DataAsCustom == null ? "" : ",");
            string dataAsHtmlJson = DataAsHtml == null ? null : $"\"DataAsHtml\":{DataAsHtml.ToJsonArray()}" + (DataAsCustom == null ? "" : ",");
            string dataAsCustomJson = DataAsCustom == null ? null : $"\"DataAsCustom\":{DataAsCustom.ToJsonArray()}";

            return $"{{{dataJson}{dataAsHtmlJson}{dataAsCustomJson}}}".GetUtf8Bytes();
        }


        /// <summary>
        /// Attempt to estimate the size of the object when deserialized to warn/prevent out-of-memory issues when the base64 string is deserialized.
        /// </summary>
        /// <returns></returns>
        internal override int GetDeserSize()
        {
            // Counts cells at 8 bytes each, the size of one reference in a 64-bit process, plus
            // one per html or custom string whatever its length. Example: 2 pages of 3 rows of 4
            // cells plus 5 html strings give 24*8+5 = 197.
            return 
                //Note object[] (each element is an IntPtr and *8).
                (Data?.Select(p => p?.Select(r => r?.Length ?? 0).Sum()).Sum() ?? 0) * 8
                + (DataAsHtml?.Length ?? 0) + (DataAsCustom?.Length ?? 0);
        }

        /// <summary>
        /// Extract members from bytes
        /// </summary>
        /// <param name="serializedBody"></param>
        /// <param name="serializationType"></param>
        internal override void ExtractMembers(byte[] serializedBody, SerializationType serializationType)
        {
            var serLength = serializedBody?.Length ?? 0;

            // A UTF-8 byte order mark is stripped only for JsonUtf8 bodies. A body shorter than 4
            // bytes after that leaves all members unchanged.
            if (serializationType == SerializationType.JsonUtf8 && serLength > 3 
                && serializedBody[0] == 0xEF && serializedBody[1] == 0xBB && serializedBody[2] == 0xBF )
            {
                serializedBody = serializedBody.Skip(3).ToArray();
                serLength -= 3;
            }

            if (serLength < 4) return;
            var bodySpan = new ReadOnlySpan<byte>(serializedBody);

            // Parsing starts after the first '{'; without one nothing is read.
            int pos = bodySpan.IndexOf(_openCurlyBracketUtf8Byte);
            if (pos < 0) return;
            var buff = bodySpan.Slice(pos + 1);

            while (true)
            {
                serLength = buff.Length;
                pos = buff.IndexOf(_dataUtf8Bytes);

                // Fewer than 6 bytes from the match cannot hold a key and a value.
                if (pos < 0 || serLength - pos < 6) return;

                // pos now sits on the byte after "Data". A quote there means the key is exactly
                // "Data", and +2 skips the quote and colon, so no whitespace is allowed before
                // ':'. For AsHtml and AsCustom the offsets are the suffix length plus those same 2
                // bytes (8 and 10).
                pos += 4;
                if (buff[pos] == _dblQuoteUtf8Byte)
                {
                    // The extractors return where they stopped within their slice, so the skipped
                    // prefix is added back.
                    pos += ExtractData(buff.Slice(pos + 2)) + 2;
                }
                else if (serLength - pos > 7 && buff.Slice(pos, 6).SequenceEqual(_asHtmlUtf8Bytes))
                {
                    pos += ExtractStringArrays(buff.Slice(pos + 8), true) + 8;
                } 
                else if (serLength - pos > 9 && buff.Slice(pos, 8).SequenceEqual(_asCustomUtf8Bytes))
                {
                    pos += ExtractStringArrays(buff.Slice(pos + 10), false) + 10;
                }
                else
                {
                    // Any other name starting with "Data" is parsed as the three-dimensional Data
                    // member.
                    pos += ExtractData(buff.Slice(pos + 2)) + 2;
                }

                // Fewer than 8 bytes left cannot hold another member.
                if (pos >= serLength-7) return;
                buff = buff.Slice(pos); 
            }
        }

        /// <summary>
        /// 3 dimensional object array to store Excel tabular data and/or ref array data
        /// </summary>
        /// <param name="bodySpan"></param>
        /// <returns></returns>
        /// <exception cref="Exception"></exception>
        private int ExtractData(ReadOnlySpan<byte> bodySpan)
        {
            // Parses pages of rows of cells with a state machine: outside, inPage, inRow, then
            // inPrim or inStr for one cell. The value must start within 8 bytes. A literal null
            // returns just past it; anything else returns 0. In both cases Data keeps its previous
            // value. Input that ends before the outer ']' makes the span indexing throw.
            int serLength = bodySpan.Length;
            var testSpan = bodySpan.Slice(0, Math.Min(serLength,8));
            int pos = testSpan.IndexOf(_openBracketUtf8Byte);
            if (pos < 0)
            {
                //Null object test
                pos = testSpan.IndexOf(_nullUtf8Bytes);
                if (pos < 0)
                    return 0;
                return pos + 4;
            }

            List<object[][]> pgs = null;
            List<object> rwObjs = null;
            List<object[]> rows = null;

            // isValue is true while a value is still expected, right after '[' or ','. A ',' seen
            // while it is set records a null, so [1,,2] gives 1, null, 2, but a trailing "[1,]"
            // gives just [1].
            bool inPage = false;
            bool inRow = false;
            bool inPrim = false;
            bool inStr = false;
            int orgPos = -1;
            bool escaped = false;
            bool hasEscapes = false;
            bool isValue = true;

            var nullTerms = 0;
            var lastNullPos = -1;
            double dblValue = 0;

            bool stop = false;
            while (!stop)
            {
                // pos starts on the opening '[' and is advanced before each read.
                pos++;
                var chr = bodySpan[pos];

                // Zero bytes outside a cell are skipped. Ten or more in a row throw once at least
                // 100 bytes remain or the run reaches the last byte.
                if (chr == 0)
                {
                    if (lastNullPos == pos - 1)
                    {
                        nullTerms++;
                        if (nullTerms >= 10 && (serLength - pos >= 100 || pos == serLength - 1))
                            throw new Exception($"Invalid json: too many null bytes in a row at pos {pos} of {serLength}");
                    }
                    else nullTerms = 1;
                    lastNullPos = pos;
                    if (!inStr && !inPrim) continue;
                }

                // A primitive ends only at ',' or ']', so trailing whitespace stays in its slice.
                // null, true and false are matched by prefix, numbers are stored as double, and
                // anything unparseable becomes null.
                if (inPrim)
                {
                    var primEnded = chr == _commaUtf8Byte;
                    if (primEnded || chr == _closeBracketUtf8Byte)
                    {
                        //{__n-ull__}, element: void object found. Cannot be treated the same as an empty string. Note case __[__,__]__.
                        inPrim = false;
                        var valLen = pos - orgPos;
                        var subSpan = bodySpan.Slice(orgPos, valLen);
                        
                        if (subSpan.IndexOf(_nullUtf8Bytes) == 0)
                        {
                            rwObjs.Add(null);
                        }
                        else if (subSpan.IndexOf(_trueUtf8Bytes) == 0)
                        {
                            rwObjs.Add(true);
                        }
                        else if (subSpan.IndexOf(_falseUtf8Bytes) == 0)
                        {
                            rwObjs.Add(false);
                        }
                        else if (subSpan.IsDouble(ref dblValue))
                        {
                            rwObjs.Add(dblValue);
                        }
                        else
                        {
                            rwObjs.Add(null);
                        }
                        isValue = primEnded;

                        // object array terminated with comma, new parsing will start.
                        //Excel however does not allow the pure null as an Array item, only for an element (empty cell) so render any null at the end of the array as a value
                        if (!primEnded)
                        {
                            inRow = false;
                            rows.Add(rwObjs.ToArray());
                            rwObjs.Clear();
                        }
                    }
                }
                else if (inStr)
                {
                    // A backslash escapes exactly the next byte, so an escaped quote stays inside
                    // the string while a quote after an escaped backslash ends it.
                    if (chr != _dblQuoteUtf8Byte)
                    {
                        if (escaped)
                        {
                            escaped = false;
                        }
                        else if (chr == _backslashUtf8Byte)
                        {
                            escaped = true;
                            hasEscapes = true;
                        }
                    }
                    //Prev char is a backslash, this means double quotes are inline. Process as string.
                    else if (escaped)
                    {
                        escaped = false;
                    }
                    else
                    {
                        inStr = false;
                        // orgPos was on the opening quote; the content starts one byte later. An
                        // empty string is stored as "", which stays distinct from null.
                        orgPos++;
                        int len = pos - orgPos;
                        if (len == 0)
                            rwObjs.Add(string.Empty);
                        else
                        {
                            //Extract a string slice and check for a valid datetime. Allow to double-check if it's a double-escaped date (see else if clause).
                            var subSpan = bodySpan.Slice(orgPos, len);
                            // Only unescaped strings of at least 16 bytes are tried as ISO 8601
                            // dates; shorter ones are always kept as text.
                            var dt = len >= unicode2Mult && !hasEscapes ? subSpan.FromIso8601Utf8Bytes() : null;

                            if (hasEscapes && len > 17 && subSpan[0] == _backslashUtf8Byte && subSpan[1] == _backslashUtf8Byte)
                            {
                                var subSpan2 = subSpan.Slice(2);
                                var dt2 = subSpan2.FromIso8601Utf8Bytes();
                                if (dt2 != null)
                                {
                                    subSpan = subSpan2;
                                    len -= 2;
                                    hasEscapes = false;
                                }
                            }
                            // A parsed date wins, then JSON-unescaped text, then the raw UTF-8
                            // text.
                            if (dt != null)
                                rwObjs.Add(dt);
                            else if (hasEscapes)
                                rwObjs.Add(subSpan.JsonDecode());
                            else rwObjs.Add(subSpan.GetUtf8String(len));
                        }

                        // A finished string is a complete value, so a following ',' does not add a
                        // null.
                        isValue = false;
                        hasEscapes = false;
                    }
                }
                else if (inRow) // Inside one row object array
                {
                    if (chr == _closeBracketUtf8Byte)
                    {
                        inRow = false;
                        // rwObjs is reused for every row; ToArray takes a copy before it is
                        // cleared.
                        rows.Add(rwObjs.ToArray());
                        rwObjs.Clear();

                        // Number was left un-added.
                        if (isValue && rwObjs.Count > 0)
                        {
                            rwObjs.Add(null);
                            // There was a comma, but not an complete object to follow (e.g. "},]" instead of "},null]")
                        }
                        isValue = false;
                    }
                    else if (chr == _commaUtf8Byte)
                    {
                        // Number was left un-added.
                        if (isValue)
                        {
                            rwObjs.Add(null);
                        }
                        // Still expecting a new object
                        isValue = true;
                    }
                    //Props above (inner headers) cannot be null, but if they are, json.net will return a valid Data row for null props.
                    else if (chr == _nUtf8Byte)
                    {
                        if (bodySpan.Slice(0, 4).IndexOf(_nullUtf8Bytes) == 0)
                        {
                            rows.Add(null);
                            pos += 3;
                            isValue = false;
                        }
                    }
                    else
                    {
                        // Whitespace between cells is skipped. The first other byte starts a
                        // string if it is a quote, otherwise a primitive.
                        bool dblQuote = chr == _dblQuoteUtf8Byte;
                        if (!dblQuote && (chr == _commaUtf8Byte || chr == _spaceUtf8Byte || chr == _newlineUtf8Byte || chr == _returnUtf8Byte || chr == _tabUtf8Byte)) continue;
                        orgPos = pos;// Everything else is a part of primitive value until we see either space (32), comma (44), carriage return (13), newline (10), or tab (9)
                        if (dblQuote)
                            inStr = true;// indicate we are inside string now
                        else
                            inPrim = true;
                        isValue = false;
                    }
                }
                else if (inPage)
                {
                    if (chr == _closeBracketUtf8Byte) // Last array close symbol.
                    {
                        inPage = false;
                        // rows is reused for every page, so it is copied before clearing.
                        pgs.Add(rows.ToArray());
                        rows.Clear();
                        if (isValue && rows.Count > 0)
                            rows.Add(null);
                        isValue = false;
                    }
                    else if (chr == _commaUtf8Byte) // A new value is on its way.
                    {
                        // A doubled comma between rows, or one right after the page's '[', adds a
                        // null row.
                        if (isValue)
                            rows.Add(null);
                        isValue = true;
                    }
                    else if (chr == _nUtf8Byte)
                    {
                        // A literal null row is stored as null, and pos skips its remaining three
                        // letters.
                        if (bodySpan.Slice(pos).IndexOf(_nullUtf8Bytes) == 0)
                        {
                            rows.Add(null);
                            pos += 3;
                            isValue = false;
                        }
                    }
                    else if (chr == _openBracketUtf8Byte)
                    {
                        inRow = true;
                        isValue = true;
                    }
                }
                else // Else outside of everything, inPage is not true yet.
                {
                    if (chr == _commaUtf8Byte)
                    {
                        // The same rule applies one level up: a leading or doubled comma between
                        // pages adds a null page.
                        if (isValue)
                        {
                            pgs ??= new List<object[][]>(4);
                            pgs.Add(null);
                        }
                        isValue = true;


                    }
                    else if (chr == _nUtf8Byte)
                    {
                        if (bodySpan.Slice(pos).IndexOf(_nullUtf8Bytes) == 0)
                        {
                            pgs ??= new List<object[][]>(4);
                            pgs.Add(null);
                            pos += 3;
                            isValue = false;
                        }
                    }
                    else if (chr == _closeBracketUtf8Byte)
                    {
                        // An outer "[]" leaves pgs null, so Data becomes null rather than an empty
                        // array. A trailing comma after at least one page adds a final null page.
                        if (!isValue)
                        {
                            stop = true;
                        }
                        else
                        {
                            //Found magical empty array list at end of object os just read as a null, a natural representation (html eg. ReportTable = null)
                            // but not as loosey goosey json.
                            if ((pgs?.Count ?? 0) > 0)
                            {
                                pgs.Add(null);
                            }
                            stop = true;
                        }
                    }
                    else if (chr == _openBracketUtf8Byte)
                    {
                        inPage = true;
                        isValue = true;
                        // The lists are allocated once, at the first page, and reused for all
                        // later pages.
                        if (rows == null)
                        {
                            // Null pages read before the first page are kept.
                            pgs ??= new List<object[][]>(4);

                            // Columns are estimated as the commas before the first "]," plus one,
                            // clamped to 3..100. Bytes per cell are that span over the column
                            // count, clamped to 5..25, or 8 without a delimiter. Row capacity is
                            // span length over their product, clamped to 3..1,000,000. Example: 5
                            // commas before a delimiter at 59 in a 60,000-byte span give 6 columns
                            // of 10 bytes and room for 1,000 rows. These are capacity hints only.
                            var pgObjsLen = 10;
                            var rowDelSpan = new ReadOnlySpan<byte>(_rowDelimiter);

                            var firstRowDelimiterPos = bodySpan.IndexOf(rowDelSpan);
                            if (firstRowDelimiterPos > 0)
                            {
                                pgObjsLen = 1;
                                for (int n = 0; n < firstRowDelimiterPos; n++)
                                {
                                    if (bodySpan[n] == _commaUtf8Byte)
                                        pgObjsLen++;
                                }
                            }
                            pgObjsLen = Math.Min(100, Math.Max(3, pgObjsLen));

                            rwObjs = new List<object>(pgObjsLen);

                            var avgColSize = firstRowDelimiterPos > 0
                                ? Math.Min(25, Math.Max(5, (firstRowDelimiterPos + 1) / pgObjsLen))
                                : 8;

                            rows = new List<object[]>(Math.Min(1000000, Math.Max(3, serLength / (pgObjsLen * avgColSize))));
                        }
                    }
                }
            }

            // Data is replaced only when the outer array closes. The return value is the index of
            // that closing ']' within the slice.
            Data = pgs?.ToArray();
            return pos;
        }

        /// <summary>
        /// String array arrays (Html and Custom Reports)
        /// </summary>
        /// <param name="bodySpan"></param>
        /// <param name="isHtml"></param>
        /// <returns></returns>
        private int ExtractStringArrays(ReadOnlySpan<byte> bodySpan, bool isHtml)
        {
            // Needs a '[' within the first 8 bytes and some ']' after it. Otherwise a literal null
            // is skipped, or 0 is returned, and the member is left unchanged. endPos only sizes
            // the list, at about one string per 12 bytes.
            var testSpan = bodySpan.Slice(0, Math.Min(bodySpan.Length, 8));
            int pos = testSpan.IndexOf(_openBracketUtf8Byte);
            int endPos = pos < 0 ? -1 : bodySpan.Slice(pos).IndexOf(_closeBracketUtf8Byte);
            if (pos < 0 || endPos < 0)
            {
                //Null object test
                pos = testSpan.IndexOf(_nullUtf8Bytes);
                if (pos < 0)
                    return 0;
                return pos + 4;
            }

            int serLength = bodySpan.Length;
            var rows = new List<string>(Math.Max(1, (endPos - pos) / 12));
            bool inStr = false;
            int orgPos = -1;
            bool escaped = false;
            bool hasEscapes = false;
            bool isValue = true;
            List<byte> bytes = null;
            while (true)
            {
                pos++;
                var chr = bodySpan[pos];

                if (inStr)
                {
                    if (escaped)
                    {
                        escaped = false;
                        // On the first escape in a string, the bytes already read up to the
                        // backslash are copied into the shared buffer. Every later byte of that
                        // string then goes through the buffer, which is cleared when another
                        // string needs it.
                        if (!hasEscapes)
                        {
                            hasEscapes = true;
                            if(bytes == null)
                            {
                                bytes = new List<byte>(bodySpan.Length-1);
                            }
                            else
                            {
                                bytes.Clear();
                            }
                            for (var bp = orgPos; bp < pos-1; bp++)
                            {
                                bytes.Add(bodySpan[bp]);
                            }
                        }

                        if (JsonReverseSpecialChars.TryGetValue(chr, out var cb))
                        {
                            bytes.Add(cb);
                        }
                        else if(chr == unicodePrefixByte)
                        {
                            pos++;
                            bytes.AddRange(bodySpan.GetUnicodeCharBytes(pos, out var bytesLen));
                            pos += bytesLen-1;
                        }
                        else
                        {
                            bytes.Add(chr);
                        } 
                    }
                    else 
                    {
                        if (chr == _backslashUtf8Byte)
                        {
                            escaped = true;
                        }
                        else if(chr == _dblQuoteUtf8Byte)
                        {
                            inStr = false;
                            // orgPos is the first content byte, so len is the content length; an
                            // empty string stays "" and not null.
                            var len = pos - orgPos;
                            if (len == 0)
                                rows.Add(string.Empty);
                            else if (hasEscapes)
                            {
                                rows.Add(Encoding.UTF8.GetString(bytes.ToArray()));
                            }
                            else
                            {
                                rows.Add(bodySpan.GetUtf8String(orgPos,len));
                            }
                            hasEscapes = false;
                        }
                        else if (hasEscapes)
                        {
                            bytes.Add(chr);
                        }
                    }
                }
                else if (chr == _dblQuoteUtf8Byte)
                {
                    orgPos = pos + 1;
                    inStr = true;
                    isValue = false;
                }
                else if (chr == _commaUtf8Byte)
                {
                    // A comma while a value is still expected, leading or doubled, adds a null
                    // string.
                    if (isValue)
                    {
                        rows.Add(null);
                    }
                    else
                    {
                        isValue = true;
                    }
                }
                else if (chr == _closeBracketUtf8Byte)
                {
                    // An empty "[]" gives an empty array here, unlike Data. A trailing comma after
                    // at least one string adds a final null.
                    if (!isValue)
                    {
                        break;
                    }
                    else
                    {
                        //Found magical empty array list at end of object os just read as a null, a natural representation (html eg. ReportTable = null)
                        // but not as loosey goosey json.
                        if ((rows?.Count ?? 0) > 0)
                        {
                            rows.Add(null);
                        }
                        break;
                    }
                }
                else if (chr == _nUtf8Byte)
                {
                    if (bodySpan.Slice(pos).IndexOf(_nullUtf8Bytes) == 0)
                    {
                        rows.Add(null);
                        pos += 3;
                        isValue = false;
                    }
                }
            }
            if(isHtml)
            {
                DataAsHtml = rows?.ToArray();
            }
            else
            {
                DataAsCustom = rows?.ToArray();
            }
            return pos;
        }

        /// <summary>
        /// Clones the object onto a new instance. Useful for cleaning up report data before transmission.<br />
        /// By default performs a deep clone. Set shallow to save memory and time
        /// if the content of Data will not be modified, just
        /// the containing arrays.
        /// The below activity will therefore not be impacted by the clone even
        /// with shallow=true:
        ///     var xlb1 = new TelneTecBody();
        ///     var xlb2 = xlb1.Clone(true);
        ///     xlb1.Data = newVal;
        ///     xlb2.Data == xlb1.Data; //false
        /// 
        /// But the below will.
        ///     xlb1.Data[0][0][0] = newVal;
        ///     xlb1.Data[0][0][0] == xlb2.Data[0][0][0]; //true
        /// </summary>
        /// <param name="shallow"></param>
        /// <returns></returns>
        public TelneTecBody Clone(bool shallow)
        {
            // shallow copies only the outer array, so pages are shared. A deep copy copies pages
            // and rows but still shares the cell objects themselves. The string arrays are always
            // copied, and their strings are immutable.
            return new TelneTecBody
            {
                Data = shallow ? Data?.Select(page => page).ToArray()
                    : Data?.Select(page => page == null ? null
                        : page.Select(row => row == null ? null
                            : row.Select(cell => cell)
                            .ToArray()).ToArray())
                        .ToArray(),
                DataAsHtml = DataAsHtml?.Select(report => report ).ToArray(),
                DataAsCustom = DataAsCustom?.Select(report => report).ToArray()
            };
        }
        
    }


}
