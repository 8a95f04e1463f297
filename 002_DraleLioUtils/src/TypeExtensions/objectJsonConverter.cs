/*
 * A read-only System.Text.Json converter that turns any JSON value into a plain CLR object:
 * strings become string, numbers become the first numeric type that accepts them, booleans become
 * bool, and everything else becomes a detached JsonElement.
 */
using System;
using System.Text.Json.Serialization;

namespace DraleLio.Utils.TypeExtensions
{
    public class objectJsonConverter : System.Text.Json.Serialization.JsonConverter<object>
    {
        public override object Read(ref System.Text.Json.Utf8JsonReader reader, Type typeToConvert, System.Text.Json.JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case System.Text.Json.JsonTokenType.String:
                    return reader.GetString();
                case System.Text.Json.JsonTokenType.Number:
                    // Int32 is tried first, then Int64, then Double, so 42 becomes int, 3000000000
                    // becomes long and 1.5 becomes double; if no attempt succeeds, the token falls
                    // through to the JsonDocument path.
                    if (reader.TryGetInt32(out var intx)) return intx;
                    if (reader.TryGetInt64(out long longx)) return longx;
                    if (reader.TryGetDouble(out double doublex)) return doublex;
                    if (reader.TryGetDecimal(out decimal decimalx)) return decimalx;
                    if (reader.TryGetSingle(out float singlex)) return singlex;
                    if (reader.TryGetInt16(out short shortx)) return shortx;
                    if (reader.TryGetUInt16(out ushort ushortx)) return ushortx;
                    if (reader.TryGetUInt32(out uint uintx)) return uintx;
                    if (reader.TryGetUInt64(out ulong ulongx)) return ulongx;
                    if (reader.TryGetByte(out byte bytex)) return bytex;
                    if (reader.TryGetSByte(out sbyte sbytex)) return sbytex;
                    break;
                case System.Text.Json.JsonTokenType.True:
                case System.Text.Json.JsonTokenType.False:
                    return reader.GetBoolean();
            }

            // Objects, arrays and other tokens are parsed as one value; Clone gives an element
            // that stays usable after the using block disposes the document.
            using (var doc = System.Text.Json.JsonDocument.ParseValue(ref reader))
            {
                System.Text.Json.JsonElement root = doc.RootElement;
                return root.Clone();
            }
        }

        /// <summary>
        /// Writing is not supported: serializing any value through this converter throws
        /// NotSupportedException.
        /// </summary>
        public override void Write(System.Text.Json.Utf8JsonWriter writer, object value, System.Text.Json.JsonSerializerOptions options)
        {
            throw new NotSupportedException();
        }
    }
}
