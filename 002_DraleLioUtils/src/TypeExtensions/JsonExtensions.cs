using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraleLio.Utils.TypeExtensions;

public static class JsonExtensions
{
    static JsonSerializerOptions _jsonOptions = null;
    static JsonSerializerOptions _jsonDeserOptions = null;
    static JsonSerializerOptions _jsonOptionsConvertDts = null;

    /// <summary>
    /// The three option sets are built once and then reused, because JsonSerializerOptions caches
    /// type metadata. The null check is not locked, so two first callers may both build them.
    /// </summary>
    static void SetJsonOptions()
    {
        if (_jsonOptions is not null) { return; }
        _jsonOptions = new JsonSerializerOptions()
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            IncludeFields = true
        };
        _jsonOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));

        _jsonOptionsConvertDts = new JsonSerializerOptions()
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            IncludeFields = true
        };
        _jsonOptionsConvertDts.Converters.Add(new DateTimeJsonConverter());
        _jsonOptionsConvertDts.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));

        _jsonDeserOptions = new JsonSerializerOptions()
        {
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            PropertyNameCaseInsensitive = true,
            AllowTrailingCommas = true,
            IncludeFields = true
        };
        _jsonDeserOptions.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase));
        // Only the deserialize options carry objectJsonConverter, so values typed as object are
        // read through it rather than left as JsonElement.
        _jsonDeserOptions.Converters.Add(new objectJsonConverter());
    }

    /// <summary>
    /// Serialization with no conversion of the date fields (DateTime and the optional
    /// DateTimeOffset) into UTC time first.
    /// </summary>
    public static string ToJson(this object instance, bool convertDateTimesToUtc = false)
    {
        if (instance is null) { return null; }
        SetJsonOptions();
        // Convert 2D arrays into jagged arrays for the serializer.
        if (instance is object[,] twoD)
        {
            instance = twoD.ToJaggedArray();
        }
        return JsonSerializer.Serialize(instance, convertDateTimesToUtc ? _jsonOptionsConvertDts : _jsonOptions);
    }

    /// <summary>
    /// Serialization with no conversion of the date fields (DateTime and the optional
    /// DateTimeOffset) into UTC time first.
    /// </summary>
    public static string ToJson<T>(this T instance, bool convertDateTimesToUtc = false)
    {
        if (instance is null) { return null; }
        // The cast to object sends the call to the non-generic overload, so serialization uses the
        // runtime type rather than T.
        return ToJson((object)instance, convertDateTimesToUtc);
    }

    /// <summary>
    /// Serializes data to json and then to a byte array, then gzips that
    /// byte array and converts it to a base64 string. This can be used to
    /// save minimal space in string serialization.
    /// <para>
    /// To turn this back into the original collection, call
    /// FromBase64GZippedJson on the returned string.
    /// </para>
    /// </summary>
    public static string ToBase64GZippedJson<T>(this T instance, bool convertDateTimesToUtc = false)
    {
        if (instance is null) { return null; }
        // This method will handle object[,] to jagged array conversion.
        var json = instance.ToJson(convertDateTimesToUtc);
        var gzippedUtf8 = json.Gzip();
        return Convert.ToBase64String(gzippedUtf8);
    }

    /// <summary>
    /// Given a base64 string of data that was serialized to json and then
    /// zipped up in a byte array (and then converted to a base 64 string),
    /// this converts it back into the original data (and all the collections
    /// that are a part of it).
    /// <para>
    /// To get the base64 zipped string to pass to this method, call the
    /// ToBase64GZippedJson(false) method for serialization.
    /// </para>
    /// </summary>
    public static T FromBase64GZippedJson<T>(this string base64GZippedJson)
    {
        if (base64GZippedJson is null) { return default(T); }
        // This throws FormatException on text that is not valid base64, unlike the deserialize
        // step, which swallows its errors and returns default.
        var bytes = Convert.FromBase64String(base64GZippedJson);
        // Not from the pool: a pooled array is longer than the JSON and zero-padded.
        var ungzipped = bytes.Gunzip(false);
        return ungzipped.ToObjectFromJson<T>();
    }

    public static string ToPrettyJson<T>(this T instance, bool convertDateTimesToUtc = false)
    {
        if (instance is null) { return null; }
        return ToJson(instance, convertDateTimesToUtc).ToPrettyJson();
    }

    public static string ToPrettyJson(this string json)
    {
        return PrettifyJson(json);
    }

    /// <summary>
    /// Typically, the simple form of this is called cause the default options
    /// allow for broken json due to this lib being for internal use mostly.
    /// However, stripComments parameter will take out Microsoft style comments
    /// (one line // style, or block /* */ style). So if json can have those, set
    /// this true, however this does have a performance hit.
    /// </summary>
    public static T ToObjectFromJson<T>(this string json, bool stripComments = false)
    {
        if (json is null) { return default(T); }
        if (stripComments) { json = json.StripCStyleComments(); }

        // Stripping comments can leave only whitespace, so this check comes after it.
        if (json.IsNullOrWhitespace()) { return default(T); }

        SetJsonOptions();

        try
        {
            return JsonSerializer.Deserialize<T>(json, _jsonDeserOptions);
        }
        catch (Exception ex)
        {
            try
            {
                // Unescaped lone backslashes are hidden behind a marker, doubled where they fall
                // inside a string, and then restored. The marker text must not occur in real data,
                // or it would be rewritten too.
                if (ex?.Message?.ToLower()?.Contains("escape") ?? false)
                {
                    json = json.ReplaceUnescaped(@"\", "<!#bckSlsH!!>");
                    // In case any \" were inside a json string...
                    json = json.ReplaceIfEnclosed(@"<!#bckSlsH!!>", @"\\");
                    json = json.Replace("<!#bckSlsH!!>", @"\");
                }
                // CorrectJson is tried only after a plain parse fails, so valid input never pays
                // for the repair. Any second failure gives default(T).
                return JsonSerializer.Deserialize<T>(json.CorrectJson(), _jsonDeserOptions);
            }
            catch { }
        }
        return default(T);
    }

    public static T ToObjectFromJson<T>(this byte[] json, bool stripComments = false)
    {
        if (json is null) { return default(T); }
        // A UTF-8 BOM is stripped because the serializer rejects it at the start of a byte span.
        // Input of exactly 3 bytes keeps its BOM.
        if (json.Length > 3 && json[0] == _utf8BOM[0] && json[1] == _utf8BOM[1] && json[2] == _utf8BOM[2])
        {
            json = json.GetSubArray(3, json.Length - 3);
        }
        SetJsonOptions();
        if (!stripComments)
        {
            try
            {
                return JsonSerializer.Deserialize<T>(json, _jsonDeserOptions);
            }
            catch { }
        }
        // The string path is reached when comments must be stripped or the byte parse failed. It
        // retries with the repair logic.
        return json.GetUtf8String().ToObjectFromJson<T>(stripComments);
    }

    public static T ToObjectFromJsonByteStream<T>(this System.IO.MemoryStream jsonStream)
    {
        if (jsonStream is null) { return default(T); }
        SetJsonOptions();
        try
        {
            return JsonSerializer.Deserialize<T>(jsonStream, _jsonDeserOptions);
        }
        catch
        {
            // Create one big array and call the byte[] overload of this
            try
            {
                // The stream is read from its current position in the first attempt. ToArray
                // copies the whole buffer no matter where the position is.
                return jsonStream.ToArray().ToObjectFromJson<T>();
            }
            catch { }
        }
        return default(T);
    }

    /// <summary>
    /// This addresses some common problems with malformed Json, which can
    /// occur when Json is created directly via string concatenation.
    /// First, it makes sure all key names are enclosed in quotes.
    /// Second, it removes trailing commas before a closing } or ].
    /// </summary>
    public static string CorrectJson(this string json)
    {
        // This is a single pass that only tracks quotes and nesting. It does not validate, and
        // unbalanced closing brackets make Pop or Peek on the empty stack throw.
        if (json.IsNullOrWhitespace()) { return json; }
        int len = json.Length;
        bool insideQuotes = false;
        int openCurlyBrackets = 0;
        int openBrackets = 0;
        bool lastCharColon = false;
        // A stack of the curlies and brackets so we know which kind of
        // structure encloses the current position.
        var bStack = new Stack<char>(20);

        StringBuilder sb = new StringBuilder(len + Math.Max(20, (int)(len * 0.05)));

        for (int i = 0; i < len; i++)
        {
            char curr = json[i];
            switch (curr)
            {
            case '"':
                if (insideQuotes)
                {
                    // A closing quote counts only when it is not escaped, so \" inside a string
                    // keeps the string open.
                    if (!json.IsEscaped(i, out _)) { insideQuotes = false; lastCharColon = false; }
                }
                // For when the attribute name, straight after a comma, has NO opening
                // quote. True it doesn't contain a quote at all, but also there is no
                // way it would contain a quote after it so always fine to just insert
                // a quote at the beginning and a quote where it is a colon now.
                else
                {
                    bool insideBareKey = false;
                    if (lastCharColon)
                    {
                        // When lastCharColon is set, a quote straight after text rather than after
                        // {, a comma or whitespace is taken to be inside a bare key. That key is
                        // quoted later at its colon.
                        var lastChar = json[i - 1];
                        insideBareKey = lastChar != '{' && lastChar != ',' && !lastChar.IsWhitespaceChar();
                    }
                    if (!insideBareKey)
                    {
                        insideQuotes = true; lastCharColon = false;
                    }
                }
                break;
            case '{':
                if (!insideQuotes)
                {
                    openCurlyBrackets++;
                    sb.Append('{');
                    bStack.Push('{'); // Track the innermost type enclosing structure
                    // Whitespace after { is copied through, so the key lookahead below starts at
                    // the first real character.
                    for (; i < len - 1 && json[i + 1].IsWhitespaceChar(); i++)
                    {
                        sb.Append(json[i + 1]);
                    }
                    if (!lastCharColon)
                    {
                        if (i >= len - 2 || json[i + 1] == '"')
                        {
                            lastCharColon = true;
                        }
                        else
                        {
                            // Look for an attribute name
                            int currIndex = -1;
                            // The scan stops at whitespace or a quote. Only keys written right up
                            // against their colon, like {abc:1}, are quoted here. {abc :1} falls
                            // to the lastCharColon path.
                            for (int j = i + 2; j < len; j++) // i + 2 b/c checking parent's rec[i+1] isn't '"'
                            {
                                char keyChar = json[j];
                                if (keyChar == ':') { currIndex = j; break; }
                                if (keyChar.IsWhitespaceChar() || keyChar == '"') { break; }
                            }
                            if (currIndex >= 0)
                            {
                                sb.Append('"');
                                sb.Append(json.Substring(i + 1, currIndex - i - 1));
                                sb.Append('"');
                                // i is set so the loop's i++ lands on the colon, which is then
                                // appended normally.
                                i = currIndex - 1;
                                continue;
                            }
                            else
                            {
                                lastCharColon = true;
                            }
                        }
                    }
                }
                break;
            case '}':
                if (!insideQuotes)
                {
                    openCurlyBrackets--;
                    lastCharColon = false;
                    bStack.Pop();
                }
                break;
            case '[':
                if (!insideQuotes)
                {
                    openBrackets++;
                    lastCharColon = false;
                    bStack.Push('[');
                }
                break;
            case ']':
                if (!insideQuotes)
                {
                    openBrackets--;
                    lastCharColon = false;
                    bStack.Pop();
                }
                break;
            case ':':
                if (lastCharColon)
                {
                    int j = i - 1;
                    // This walks back to just after the nearest { or comma, then skips leading
                    // whitespace, so the held-back key text is emitted once, wrapped in quotes.
                    for (; j > 0 && json[j - 1] != '{' && json[j - 1] != ','; j--) ;

                    for (; j < i && json[j].IsWhitespaceChar(); j++) ;
                    sb.Append('"');
                    for (; j < i; j++) { sb.Append(json[j]); }
                    sb.Append('"');
                }
                lastCharColon = false;
                break;
            case ',':
                if (!insideQuotes)
                {
                    // If this comma is the last one...remove it
                    bool removeComma = false;
                    for (int j = i + 1; j < len; j++)
                    {
                        var currN = json[j];
                        if (!currN.IsWhitespaceChar())
                        {
                            // A comma followed only by whitespace and then } or ] is a trailing
                            // comma and is dropped.
                            removeComma = currN == '}' || currN == ']';
                            break;
                        }
                    }
                    if (openCurlyBrackets > 0 && bStack.Peek() == '{')
                    {
                        if (!removeComma) { sb.Append(','); }
                        for (; i < len - 1 && json[i + 1].IsWhitespaceChar(); i++)
                        {
                            sb.Append(json[i + 1]);
                        }
                        if (!lastCharColon)
                        {
                            if (i >= len - 2 || json[i + 1] == '"')
                            {
                                lastCharColon = true;
                            }
                            else
                            {
                                // Look for an attribute name
                                int currIndex = -1;
                                for (int j = i + 2; j < len; j++) // i + 2 b/c checking parent's rec[i+1] isn't '"'
                                {
                                    char keyChar = json[j];
                                    if (keyChar == ':') { currIndex = j; break; }
                                    if (keyChar.IsWhitespaceChar() || keyChar == '"') { break; }
                                }
                                if (currIndex >= 0)
                                {
                                    sb.Append('"');
                                    sb.Append(json.Substring(i + 1, currIndex - i - 1));
                                    sb.Append('"');
                                    i = currIndex - 1;
                                    continue;
                                }
                                else
                                {
                                    lastCharColon = true;
                                }
                            }
                        }
                    }
                    if (removeComma) { continue; }
                }
                break;
            }
            // While a bare key is pending, characters are not appended. The ':' case writes them
            // all at once.
            if (!lastCharColon) { sb.Append(curr); }
        }
        return sb.ToString();
    }

    static readonly byte[] _utf8BOM = new byte[] { 0xEF, 0xBB, 0xBF };

    static string PrettifyJson(string json)
    {
        if (json.IsNullOrWhitespace()) { return json; }
        bool inQuotes = false; bool inComment = false;
        int numTabs = 0;

        var sb = new StringBuilder((int)(json.Length * 1.25));
        for (int i = 0; i < json.Length; i++)
        {
            char c = json[i];
            // Whitespace outside strings is discarded, so existing formatting is replaced rather
            // than nested.
            if (!inQuotes && !inComment && c.IsWhitespaceChar()) { continue; }
            switch (c)
            {
            case '[':
                sb.Append('[');
                HandleOpening(sb, inQuotes, inComment, json, i, ref numTabs);
                break;
            case '{':
                sb.Append('{');
                HandleOpening(sb, inQuotes, inComment, json, i, ref numTabs);
                break;
            case ']':
                HandleClosing(sb, inQuotes, inComment, json, i, ref numTabs);
                sb.Append(']');
                break;
            case '}':
                HandleClosing(sb, inQuotes, inComment, json, i, ref numTabs);
                sb.Append('}');
                break;
            case ':':
                sb.Append(':');
                if (!inQuotes && !inComment && !json.IsEscaped(i, out _)) { sb.Append(" "); }
                break;
            case '\"':
                sb.Append('\"');
                // For when there are nested quotes...these shouldn't count for changing the
                // quote status...so we check for an odd run of escape chars before it (an even
                // run, such as the end of "C:\\", is escaped backslashes).
                if (!inComment && !json.IsEscaped(i, out _)) { inQuotes = !inQuotes; }
                break;
            case ',':
                sb.Append(',');
                if (!inQuotes && !inComment)
                {
                    sb.Append(Environment.NewLine);
                    AppendTabs(sb, numTabs);
                }
                break;
            case '/':
                sb.Append('/');
                if (!inQuotes && json.Length > i + 1)
                {
                    if (!inComment && json[i + 1] == '*')
                    {
                        inComment = true;
                    }
                    else if (inComment && json[i - 1] == '*')
                    {
                        inComment = false;
                    }
                }
                break;
            default:
                sb.Append(json[i]);
                break;
            }
        }
        return sb.ToString();
    }

    private static void HandleOpening(StringBuilder sb, bool inQuotes,
        bool inComment, string json, int location, ref int numTabs)
    {
        if (!inQuotes && !inComment && !json.IsEscaped(location, out _))
        {
            sb.Append(Environment.NewLine);
            numTabs++;
            AppendTabs(sb, numTabs);
        }
    }

    private static void HandleClosing(StringBuilder sb, bool inQuotes,
        bool inComment, string json, int location, ref int numTabs)
    {
        if (!inQuotes && !inComment && !json.IsEscaped(location, out _))
        {
            sb.Append(Environment.NewLine);
            // numTabs can go negative on unbalanced closers. AppendTabs then writes nothing.
            numTabs--;
            AppendTabs(sb, numTabs);
        }
    }

    private static void AppendTabs(StringBuilder sb, int numTabs)
    {
        for (int i = 0; i < numTabs; i++)
        {
            sb.Append("\t");
        }
    }
}
