namespace DraleLio.Utils.TypeExtensions
{
    /// <summary>
    /// What building a dictionary does with a repeated key: throw, keep the first value, or keep
    /// the last one.
    /// </summary>
    public enum DicDupeHandling
    {
        Throw,
        KeepFirst,
        KeepLast
    }

    /// <summary>
    /// Which CSV fields are quoted: those that need it (delimiter, quote or new line), string
    /// values, every field, or none.
    /// </summary>
    public enum CsvQuotes
    {
        asneeded,
        allstrings,
        allfields,
        none
    }

    /// <summary>
    /// The JSON type inferred for a table column.
    /// </summary>
    public enum JsonType
    {
        String,
        Number,
        NullableNumber,
        Boolean,
        NullableBoolean,
        DateTime,
        NullableDateTime
    }
}
