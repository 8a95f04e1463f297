/*
 * Holds one metadata key/value pair with a type tag, and converts it to and from a three-element
 * JSON-style array of key, value and type name. The public constructor trims and upper-cases the
 * key, classifies the value by its runtime type and stores the value's string form. The internal
 * span constructor instead parses UTF-8 bytes through SetValsFromArrayString. Both paths call
 * ValidateParams, which enforces the key and value length limits. ArrayString builds the
 * serialized form from the stored fields on first read and caches it, and GetAsValueType turns the
 * stored string back into a typed object according to the tag.
 */
using DraleLio.Utils.Cryptography;
using DraleLio.Utils.TypeExtensions;
using System;

namespace DraleLio.Utils.Networking
{
    public class MetadataCollectionEntry
    {
        /// <summary>
        /// Limits are compared with string Length, so they count UTF-16 chars, not bytes; the key
        /// limit is checked after trimming.
        /// </summary>
        public static readonly int MaxKeyLength = 140;
        public static readonly int MaxValueLength = 140;
        /// <summary>
        /// Replaces MaxValueLength when the value starts with EncryptionPrefix.
        /// </summary>
        public static readonly int MaxEncryptedValueLength = 1000;
        /// <summary>
        /// Applies only to the two DISTRIBUTE keys named in ValidateParams and takes precedence
        /// over the encrypted limit.
        /// </summary>
        public static readonly int MaxDistributionValueLength = 1000000;

        private static readonly string EncryptionPrefix = EncryptorDecryptor<byte[]>.Prefix;
        /// <summary>
        /// Each delimiter is a single ASCII character, so its UTF-8 form is one byte and [0] is the
        /// whole encoding; the parser compares raw bytes against these.
        /// </summary>
        private static readonly byte _openBracketUtf8Byte = StringExtensions.GetUtf8Bytes("[")[0];
        private static readonly byte _closeBracketUtf8Byte = StringExtensions.GetUtf8Bytes("]")[0];
        private static readonly byte _commaUtf8Byte = StringExtensions.GetUtf8Bytes(",")[0];
        private static readonly byte _dblQuoteUtf8Byte = StringExtensions.GetUtf8Bytes("\"")[0];
        private static readonly byte _backslashUtf8Byte = StringExtensions.GetUtf8Bytes(@"\")[0];
        private static readonly byte _spaceUtf8Byte = StringExtensions.GetUtf8Bytes(@" ")[0];
        private static readonly byte _tabUtf8Byte = StringExtensions.GetUtf8Bytes("\t")[0];
        private static readonly byte _returnUtf8Byte = StringExtensions.GetUtf8Bytes("\r")[0];
        private static readonly byte _newlineUtf8Byte = StringExtensions.GetUtf8Bytes("\n")[0];
        private static readonly byte _nUtf8Byte = StringExtensions.GetUtf8Bytes("n")[0];
        private static readonly byte _nUpperUtf8Byte = StringExtensions.GetUtf8Bytes("N")[0];
        /// <summary>
        /// Compared with the four bytes that follow a value comma, to recognize an unquoted null
        /// value.
        /// </summary>
        private static readonly byte[] _nullUtf8Bytes = StringExtensions.GetUtf8Bytes("null");

        private string _key;
        private string _valueAsString;
        private MetadataValueType _valueType;
        /// <summary>
        /// Cache for ArrayString; it stays null until the first read.
        /// </summary>
        private string _arrayString;

        /// <summary>
        /// Produces ["key","value","Type"]; the null variant writes the value slot as a bare null
        /// without quotes, which the parser reads back as a null value.
        /// </summary>
        private const string ArrayFormat = "[\"{0}\",\"{1}\",\"{2}\"]";
        private const string ArrayFormatNullValue = "[\"{0}\",{1},\"{2}\"]";


        /// <summary>
        /// Used by Clone to copy fields without running validation again.
        /// </summary>
        private MetadataCollectionEntry() { }

        internal MetadataCollectionEntry(ReadOnlySpan<byte> arrayString)
        {
            SetValsFromArrayString(arrayString);
        }

        public MetadataCollectionEntry(string key, object value)
        {
            // Trimming and upper-casing happen before validation, so " abc " is stored and
            // length-checked as "ABC".
            string cleanKey = key.TryTrim().TryToUpper(),
                   valueAsString;

            // The value's string form has to exist before ValidateParams can check its length.
            MetadataValueType valType = GetValueType(value, out valueAsString);
            ValidateParams(cleanKey, valueAsString);

            _key = cleanKey;
            _valueAsString = valueAsString;
            _valueType = valType;
        }

        public string Key
        {
            get { return _key; }
        }

        public string ValueAsString
        {
            get { return _valueAsString; }
        }

        public MetadataValueType ValueType
        {
            get { return _valueType; }
        }

        internal string ArrayString
        {
            get
            {
                // Built on the first read from the current fields; Clone carries the cached string
                // over.
                if (_arrayString == null)
                {
                    _arrayString = ToArrayString();
                }

                return _arrayString;
            }
        }

        /// <summary>
        /// A failed parse gives the type's default, not null: an unparsable Number gives 0, UUID
        /// gives Guid.Empty and Boolean gives false. Numbers always come back as decimal, even if
        /// they were created from an int or a double. Any exception thrown during conversion is
        /// swallowed and null is returned; String, Unknown and other tags return the raw string.
        /// </summary>
        public object GetAsValueType()
        {
            try
            {
                switch (ValueType)
                {
                    case MetadataValueType.String:
                        return ValueAsString;

                    case MetadataValueType.Number:
                        decimal num;
                        decimal.TryParse(ValueAsString, out num);
                        return num;

                    case MetadataValueType.UUID:
                        Guid uuid;
                        Guid.TryParse(ValueAsString, out uuid);
                        return uuid;

                    case MetadataValueType.Boolean:
                        bool boolVar;
                        // Values stored through bool.ToString read "True" or "False", which
                        // bool.TryParse accepts regardless of case.
                        bool.TryParse(ValueAsString, out boolVar);
                        return boolVar;

                    case MetadataValueType.DateTime_Iso8601:
                        return ValueAsString.ToDateTimeFromIso8601String();

                    default:
                        return ValueAsString;
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Throws ArgumentException for a null or blank key, or for a key longer than MaxKeyLength.
        /// The value limit depends on the key and on the value's prefix: a 200-char plain value
        /// under key "X" throws, while the same value under DRALELIO.DISTRIBUTE_WORKBOOK passes.
        /// </summary>
        private void ValidateParams(string cleanKey, string valueAsString)
        {
            if(String.IsNullOrWhiteSpace(cleanKey))
            {
                throw new ArgumentException("Metadata key cannot be null or whitespace; value = {0}".Fmt(valueAsString));
            }

            if(cleanKey.Length > MaxKeyLength)
            {
                throw new ArgumentException("Metadata key cannot exceed {0} characters in length".Fmt(MaxKeyLength));
            }

            int? length = valueAsString?.Length;

            // A null value gives a null length, and null > 0 is false, so null and empty values
            // skip the length check.
            if(length > 0)
            {
                // The key comparison is case-sensitive; keys from the public constructor are
                // already upper case, but keys parsed from an array string are not upper-cased.
                int maxLen = (cleanKey == "DRALELIO.DISTRIBUTE_WORKBOOK" || cleanKey == "DRALELIO.DISTRIBUTE_FUNCTIONS") ? MaxDistributionValueLength : // large values => attempt to distribute to remote clients
                             valueAsString.StartsWith(EncryptionPrefix) ? MaxEncryptedValueLength :
                             MaxValueLength;

                if (length > maxLen)
                {
                    throw new ArgumentException("Metadata value{0} cannot exceed {1} characters in length".Fmt(maxLen == MaxValueLength ? "" : " (encrypted)", maxLen));
                }
            }
        }

        /// <summary>
        /// Tests runtime types in a fixed order and passes out the value's string form. DateTime is
        /// handled first, through ToUtcIso8601String. Null gives Unknown with a null string.
        /// Strings are always String even when numeric, so "42" stays String while 42 becomes
        /// Number. Any other value whose ToString parses as a double, such as a decimal 1.5m or a
        /// long, also becomes Number; everything else is Unknown.
        /// </summary>
        private MetadataValueType GetValueType(object value, out string valueAsString)
        {
            if (value is DateTime)
            {
                valueAsString = ((DateTime)value).ToUtcIso8601String(3);
                return MetadataValueType.DateTime_Iso8601;
            }

            valueAsString = value?.ToString();

            if (value == null)
            {
                return MetadataValueType.Unknown;
            }

            if (value is string ||
                value is char)
            {
                return MetadataValueType.String;
            }

            if (value is double ||
                value is int)
            {
                return MetadataValueType.Number;
            }

            if (value is bool)
            {
                return MetadataValueType.Boolean;
            }

            if (value is Guid)
            {
                return MetadataValueType.UUID;
            }

            double d;
            if (double.TryParse(valueAsString, out d))
            {
                return MetadataValueType.Number;
            }

            return MetadataValueType.Unknown;
        }

        private string RemoveSpecialCharEscapes(string s)
        {
            return s.RemoveEscapeChars("\"")
                    .RemoveEscapeChars(",")
                    .RemoveEscapeChars("]")
                    .RemoveEscapeChars("[");
        }

        /// <summary>
        /// Key and value pass through JsonEncode, and the type is written by its enum name. For key
        /// "A" and value 5 the shape is ["A","5","Number"]; a null value gives
        /// ["A",null,"Unknown"].
        /// </summary>
        private string ToArrayString()
        {
            return // (key, value, type) on each row ...
                    string.Format(ValueAsString == null ? ArrayFormatNullValue : ArrayFormat,
                                         Key.JsonEncode(),
                                         ValueAsString == null ? "null" : ValueAsString.JsonEncode(),
                                         ValueType);
        }

        /// <summary>
        /// Parses a quoted key, then a value that may be quoted, bare or a null literal, then a
        /// quoted type name. The key is trimmed or JSON-decoded but not upper-cased. A missing
        /// value stays null and a missing or unrecognized type stays Unknown. Malformed input
        /// throws ArgumentException, and the fields are assigned only after validation has passed.
        /// </summary>
        internal void SetValsFromArrayString(ReadOnlySpan<byte> array)
        {
            if (array == null)
            {
                throw new ArgumentException("Array string cannot be null");
            }

            int len = array.Length;

            int i = array.IndexOf(_openBracketUtf8Byte);
            if (i < 0)
            {
                throw new ArgumentException("Invalid array string");
            }

            int j = array.LastIndexOf(_closeBracketUtf8Byte);
            if (j < 0 || j < i)
            {
                throw new ArgumentException("Invalid array string");
            }

            // Bytes before the first '[' and after the last ']', such as a trailing newline, are
            // cut off so the slice starts and ends on the brackets.
            if(i != 0 || j != array.Length - 1)
            {
                len = j - i + 1;
                array = array.Slice(i, len);
            }

            // Four bytes is the shortest form that holds a quoted key, e.g. [""].
            if (len < 4 || array[0] != _openBracketUtf8Byte || array[len - 1] != _closeBracketUtf8Byte)
            {
                throw new ArgumentException("Invalid array string");
            }

            // i < 1 rejects input with no quote at all, since index 0 is '['; j <= i rejects input
            // with a single quote.
            i = array.IndexOf(_dblQuoteUtf8Byte);
            j = array.LastIndexOf(_dblQuoteUtf8Byte);
            if (i < 1 || j <= i)
            {
                throw new ArgumentException("Invalid array string");
            }
            // The slice starts just after the key's opening quote and ends on the array's last
            // quote, so text after that quote is never read: in ["K",5] the value comes out null.
            ReadOnlySpan<byte> data = array.Slice(i + 1, j - i);

            byte b;
            len = data.Length;
            int k = -1;
            bool isEscaped = false, 
                 useDecode = false;
            
            // Finds the key's closing quote: a backslash marks the next byte as escaped, so \"
            // does not end the key and \\ does not escape the byte after it. Any backslash at all
            // switches the key to JSON decoding.
            for (i = 0; i < len; i++)
            { 

                b = data[i];

                if (b == _dblQuoteUtf8Byte)
                {
                    if (isEscaped)
                        isEscaped = false;
                    
                    else
                    {
                        k = i;
                        break;
                    }
                }

                if (isEscaped)
                    isEscaped = false;

                else if (b == _backslashUtf8Byte)
                {
                    isEscaped = true;
                    useDecode = true;
                }
            }

            string key;
            // An empty key (k == 0) is accepted here but rejected later by ValidateParams. Only a
            // key read without escapes is trimmed.
            if (k < 0)
            {
                throw new ArgumentException("Invalid array string");
            }
            else if (k == 0)
            {
                key = string.Empty;
            }
            else if (useDecode)
            {
                key = data.Slice(0, k).JsonDecode();
            }
            else
            {
                key = data.GetUtf8String(k)?.Trim();
            }

            // With no comma after the key the entry has only a key, e.g. ["K"], and gets a null
            // value and Unknown type.
            data = data.Slice(k + 1);
            string valueAsString = null;
            MetadataValueType valueType = MetadataValueType.Unknown;
            i = data.IndexOf(_commaUtf8Byte);
            if(i < 0)
            {
                ValidateParams(key, valueAsString);
                _key = key;
                _valueAsString = valueAsString;
                _valueType = valueType;
                return;
            }

            // After the value comma, i is the first quote and j2 the next comma; their order
            // decides whether the value is quoted or bare.
            data = data.Slice(i + 1);
            i = data.IndexOf(_dblQuoteUtf8Byte);
            int j2 = data.IndexOf(_commaUtf8Byte);

            bool valueAsStringResolved = false;

            // A value that starts with neither a quote nor a comma may be a bare null: leading
            // spaces, tabs and line breaks are skipped, and the next four bytes are compared with
            // null regardless of case. For ["K", NULL,"String"] the flag is set and the value
            // stays null.
            if (i != 0 && j2 != 0)
            {
                int index = 0;
                byte b2 = data[index];

                while (b2 == _spaceUtf8Byte ||
                       b2 == _newlineUtf8Byte ||
                       b2 == _returnUtf8Byte ||
                       b2 == _tabUtf8Byte)
                {
                    ++index;
                    b2 = data[index];
                }

                if (data.Length - index > 3 &&
                    (b2 == _nUtf8Byte || b2 == _nUpperUtf8Byte))

                {
                    var bytes = data.Slice(index, 4);
                    valueAsStringResolved = bytes.SequenceEqual(_nullUtf8Bytes) 
                        || bytes.GetUtf8String()?.ToLower() == "null";
                }
            }

            if (i >= 0 || j2 >= 0)
            {
         
                if (!valueAsStringResolved)
                {
                    k = -1;

                    // A quote before the next comma, or a quote with no comma after it (a
                    // trailing quoted value without type), means a quoted value.
                    if (i < j2 || j2 < 0)
                    {
                        // Uses the same escape-aware scan as the key, starting after the opening
                        // quote; unlike the key, a value read without escapes is not trimmed.
                        data = data.Slice(i + 1);
                        len = data.Length;
                        isEscaped = false;
                        useDecode = false;

                        for (i = 0; i < len; i++)
                        {
                            b = data[i];
                            if (b == _dblQuoteUtf8Byte)
                            {
                                if (isEscaped)
                                    isEscaped = false;

                                else
                                {
                                    k = i;
                                    break;
                                }
                            }

                            if (isEscaped)
                                isEscaped = false;

                            else if (b == _backslashUtf8Byte)
                            {
                                isEscaped = true;
                                useDecode = true;
                            }
                        }

                        // An unterminated quoted value throws, and "" gives an empty string rather
                        // than null.
                        if (k < 0)
                        {
                            throw new ArgumentException("Invalid array string");
                        }
                        else if (k == 0)
                        {
                            valueAsString = string.Empty;
                        }
                        else if (useDecode)
                        {
                            valueAsString = data.Slice(0, k).JsonDecode();
                        }
                        else
                        {
                            valueAsString = data.GetUtf8String(k);
                        }

                        // Moves past the closing quote and finds the comma that comes before the
                        // type, if there is one.
                        data = data.Slice(k + 1);
                        j2 = data.IndexOf(_commaUtf8Byte);
                    }

                    //if no quote marks ('"') surrounding value, then use substring from comma to comma;
                    //if no quote marks and string between commas is empty/whitespace/null, then valueAsString => null
                    else if (j2 != 0)
                    {
                        // For ["K",5,"Number"], j2 is 1 and the byte before it gives the text "5";
                        // a bare value is stored as text, and its type comes only from the third
                        // element.
                        string valStr = data.GetUtf8String(j2);
                        if (!String.IsNullOrWhiteSpace(valStr))
                        {
                            valueAsString = valStr.Trim();
                        }
                    }
                }

                // Validation runs before the type is read and before any field is assigned, so an
                // over-long value throws without changing the entry.
                ValidateParams(key, valueAsString);

                //Check for value type ...
                if (j2 >= 0 && j2 < data.Length - 1)
                {
                    data = data.Slice(j2 + 1);
                    i = data.IndexOf(_dblQuoteUtf8Byte);
                    if (i >= 0)
                    {
                        // A quote that is the last byte has no closing partner.
                        if (i == data.Length - 1)
                        {
                            throw new ArgumentException("Invalid array string");
                        }

                        j2 = data.LastIndexOf(_dblQuoteUtf8Byte);
                        if (j2 <= i)
                        {
                            throw new ArgumentException("Invalid array string");
                        }

                        int strlen = j2 - i - 1;
                        if (strlen > 0)
                        {
                            if (!Enum.TryParse<MetadataValueType>
                            (
                                     data.GetUtf8String(i + 1, strlen)?.Trim()
                                    ,true
                                    ,out valueType
                            ))
                            {
                                valueType = MetadataValueType.Unknown;
                            }
                        }
                    }
                }
            }

            _key = key;
            _valueAsString = valueAsString;
            _valueType = valueType;
        }

        /// <summary>
        /// Copies all four fields, including the cached array string, through the private
        /// constructor, so nothing is validated or serialized again.
        /// </summary>
        internal MetadataCollectionEntry Clone()
        {
            return new MetadataCollectionEntry()
            {
                _key = _key,
                _valueAsString = _valueAsString,
                _valueType = _valueType,
                _arrayString = _arrayString
            };
        }
    }
}
