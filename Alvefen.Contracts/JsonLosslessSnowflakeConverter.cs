using System.Buffers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Alvefen.Contracts;

/// <summary>
/// Reads a Discord snowflake sent either as a JSON string or as a bare JSON number, taking the
/// number's digits as written (never through <see cref="double"/>, which loses digits beyond
/// 2^53), and writes it back as a string.
/// </summary>
public sealed class JsonLosslessSnowflakeConverter : JsonConverter<string>
{
    public override string? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
                return reader.GetString();
            case JsonTokenType.Number:
                var raw = reader.HasValueSequence ? reader.ValueSequence.ToArray() : reader.ValueSpan.ToArray();
                var digits = Encoding.UTF8.GetString(raw);
                if (digits.Length == 0 || digits.Any(c => c is < '0' or > '9'))
                    throw new JsonException($"A snowflake must be a whole non-negative number, got {digits}.");
                return digits;
            default:
                throw new JsonException($"A snowflake must be a string or a number, got {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options) =>
        writer.WriteStringValue(value);
}
