/*
 * Lets System.Text.Json read a Timeframe from a string or an integer minute count, and always
 * writes it as its canonical string code.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Primitives;

public sealed class TimeframeJsonConverter : JsonConverter<Timeframe>
{
    public override Timeframe Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // A number such as 15 becomes the text 15 and parses as 15m. Decimals, values outside
        // Int32 and null tokens fall through to the exception.
        var text = reader.TokenType switch
        {
            JsonTokenType.String => reader.GetString(),
            JsonTokenType.Number when reader.TryGetInt32(out var minutes)
                => minutes.ToString(CultureInfo.InvariantCulture),
            _ => throw new JsonException("A timeframe must be a string or an integer minute count."),
        };
        if (!Timeframe.TryParse(text!, out var timeframe))
        {
            throw new JsonException($"Unsupported timeframe '{text}'.");
        }

        return timeframe;
    }

    public override void Write(
        Utf8JsonWriter writer,
        Timeframe value,
        JsonSerializerOptions options)
    {
        // A default instance has no code, so writing it is refused instead of emitting null.
        if (value.IsEmpty)
        {
            throw new JsonException("An empty timeframe cannot be serialized.");
        }

        // Output is canonical, so input 2h or 120 is written back as 120m.
        writer.WriteStringValue(value.Code);
    }
}
