using System;
#nullable enable

namespace DraleLio.Utils.TypeExtensions;

/// <summary>
/// Dates are written as UTC ISO 8601 with three fractional digits and read back with
/// DateTime.Parse, so the Kind of a read value follows whatever the string carries.
/// </summary>
public class DateTimeJsonConverter : System.Text.Json.Serialization.JsonConverter<DateTime>
{
    public override DateTime Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options) =>
        DateTime.Parse(reader.GetString()!);

    public override void Write(System.Text.Json.Utf8JsonWriter writer, DateTime dateTimeValue, System.Text.Json.JsonSerializerOptions options) =>
        writer.WriteStringValue(dateTimeValue.ToUtcIso8601String(3));
}
