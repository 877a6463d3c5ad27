/*
 * Turns a raw webhook JSON body into normalized signal fields, and defines a versioned record that
 * carries those fields plus delivery identifiers. Parse reads the body once and looks up each
 * field through a list of accepted aliases, matched case-insensitively. When no usable timestamp
 * is present it falls back to the gateway receive time. Malformed JSON or a non-object root yields
 * an all-null result with status "invalid".
 */
using System.Text.Json;

namespace PelviTra.Contracts.Realtime;

public sealed record TradingViewSignalV1
{
    public const string CurrentSchemaVersion = "1.0";
    public string SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string NotificationId { get; init; }
    public required string DeliveryId { get; init; }
    public required string CorrelationId { get; init; }
    public required string StreamId { get; init; }
    public required string BrokerageCode { get; init; }
    public string? Symbol { get; init; }
    public string? Signal { get; init; }
    public decimal? Price { get; init; }
    public decimal? Quantity { get; init; }
    public required DateTimeOffset SignalTimestampUtc { get; init; }
    public required DateTimeOffset GatewayReceivedAtUtc { get; init; }
    public string? SignalName { get; init; }
    public string? Interval { get; init; }
    public string? SourceEventId { get; init; }
    public required string ParseStatus { get; init; }
}

public sealed record TradingViewRealtimeSignalFields(
    string? Symbol,
    string? Signal,
    decimal? Price,
    decimal? Quantity,
    DateTimeOffset SignalTimestampUtc,
    string? SignalName,
    string? Interval,
    string? SourceEventId,
    string ParseStatus);

public static class TradingViewRealtimeSignalParser
{
    public static TradingViewRealtimeSignalFields Parse(string rawBody, DateTimeOffset gatewayReceivedAtUtc)
    {
        try
        {
            using var document = JsonDocument.Parse(rawBody);
            // A non-object root is rejected here because TryGet enumerates properties, which only
            // works on a JSON object.
            if (document.RootElement.ValueKind != JsonValueKind.Object) return Empty(gatewayReceivedAtUtc, "invalid");
            var root = document.RootElement;
            var symbol = Text(root, 64, "symbol", "ticker");
            // Lowercased with the invariant culture so "BUY" and "buy" arrive in one form.
            var signal = Text(root, 32, "signal", "action", "side")?.ToLowerInvariant();
            var eventId = Text(root, 128, "eventId", "event_id", "id");
            var name = Text(root, 256, "signalName", "signal_name", "strategyName", "strategy_name", "name", "message");
            var interval = Text(root, 32, "interval", "timeframe");
            var price = Number(root, "price", "close", "lastPrice", "last_price");
            var quantity = Number(root, "quantity", "qty", "contracts");
            var timestamp = Timestamp(root) ?? gatewayReceivedAtUtc;
            // Only symbol and signal decide the status; missing price, quantity or timestamp still
            // count as "parsed".
            var status = symbol is not null && signal is not null ? "parsed" : "partial";
            return new TradingViewRealtimeSignalFields(symbol, signal, price, quantity, timestamp.ToUniversalTime(), name, interval, eventId, status);
        }
        catch (JsonException) { return Empty(gatewayReceivedAtUtc, "invalid"); }
    }

    private static TradingViewRealtimeSignalFields Empty(DateTimeOffset receivedAtUtc, string status) => new(null, null, null, null, receivedAtUtc.ToUniversalTime(), null, null, null, status);

    private static string? Text(JsonElement root, int maximumLength, params string[] names)
    {
        if (!TryGet(root, names, out var element)) return null;
        var raw = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
        // Control characters are stripped before trimming, so a value of only whitespace or
        // control characters becomes null.
        raw = raw is null ? null : new string(raw.Where(character => !char.IsControl(character)).ToArray()).Trim();
        if (string.IsNullOrEmpty(raw)) return null;
        // Overlong values are cut rather than rejected, e.g. a 70-character symbol keeps its first
        // 64 characters.
        return raw.Length <= maximumLength ? raw : raw[..maximumLength];
    }

    private static decimal? Number(JsonElement root, params string[] names)
    {
        if (!TryGet(root, names, out var element)) return null;
        // TryGetDecimal fails for numbers outside the decimal range, and such a value gives null.
        if (element.ValueKind == JsonValueKind.Number && element.TryGetDecimal(out var number)) return number;
        // Quoted numbers are also accepted; NumberStyles.Float allows a sign, a decimal point and
        // an exponent, but no thousands separators.
        if (element.ValueKind == JsonValueKind.String && decimal.TryParse(element.GetString(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out number)) return number;
        return null;
    }

    private static DateTimeOffset? Timestamp(JsonElement root)
    {
        if (!TryGet(root, ["eventTimeUtc", "event_time_utc", "timestamp", "time", "ts"], out var element)) return null;
        if (element.ValueKind == JsonValueKind.String)
        {
            var text = element.GetString();
            // A string without an offset is read as UTC.
            if (DateTimeOffset.TryParse(text, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out var parsed)) return parsed;
            // Strings that fail date parsing but hold an integer are treated as epoch values.
            if (long.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var textualEpoch)) return FromEpoch(textualEpoch);
        }
        else if (element.ValueKind == JsonValueKind.Number && element.TryGetInt64(out var epoch)) return FromEpoch(epoch);
        return null;
    }

    private static DateTimeOffset? FromEpoch(long value)
    {
        // Magnitudes below ten billion are read as seconds, larger ones as milliseconds, e.g.
        // 1700000000 is seconds and 1700000000000 is milliseconds. An out-of-range value returns
        // null, so Parse uses the receive time.
        try { return Math.Abs(value) < 10_000_000_000 ? DateTimeOffset.FromUnixTimeSeconds(value) : DateTimeOffset.FromUnixTimeMilliseconds(value); }
        catch (ArgumentOutOfRangeException) { return null; }
    }

    private static bool TryGet(JsonElement root, IReadOnlyCollection<string> names, out JsonElement value)
    {
        // The first property in document order that matches any alias wins, not the first alias
        // listed, so {"ticker":"A","symbol":"B"} yields "A".
        foreach (var property in root.EnumerateObject())
            if (names.Any(name => string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))) { value = property.Value; return true; }
        value = default;
        return false;
    }
}
