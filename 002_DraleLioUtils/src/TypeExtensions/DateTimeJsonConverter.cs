using System;
#nullable enable

namespace DraleLio.Utils.TypeExtensions;

/// <summary>
/// Dates are written as UTC ISO 8601 with three fractional digits and read back with
/// DateTime.Parse keeping the string's kind, so a written date reads back as Utc.
/// </summary>
public class DateTimeJsonConverter : System.Text.Json.Serialization.JsonConverter<DateTime>
{
    public override DateTime Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) =>
        DateTime.Parse(reader.GetString()!, null, System.Globalization.DateTimeStyles.RoundtripKind);

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime dateTimeValue, System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(dateTimeValue.ToUtcIso8601String(3));
}
