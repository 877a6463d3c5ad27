/*
 * Turns a JSON OHLC bar payload into an immutable record, and rejects any payload that breaks the
 * contract. Parse reads each field through small Require/Optional helpers, which throw
 * InvalidDataException on missing or mistyped values. It then checks the whole bar in one combined
 * condition against the caller's expected symbol, timeframe, market and segment, and against the
 * OHLC, timing and finality rules. Finally it recomputes the bar id with DeterministicId.ForBarKey
 * and compares it with the stored id. Malformed JSON is rewrapped, so JSON errors and contract
 * violations surface as the same exception type.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text.Json;
using PelviTra.Contracts.Identity;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Caching;

/// <summary>
/// Instances produced by Parse have passed every check below, but building one directly with an
/// object initializer runs none of them.
/// </summary>
public sealed record CanonicalRedisOhlcBar
{
    /// <summary>
    /// Parse rejects any payload whose "pv" value differs from this number.
    /// </summary>
    public const int SchemaVersion = 2;
    /// <summary>
    /// Parse requires "src" to equal this string exactly, using an ordinal comparison.
    /// </summary>
    public const string ProjectionOwner = "bar-persistor";

    /// <summary>
    /// Tick times for MarketCode.Bist may fall up to this long before OpenTimeUtc, while other
    /// markets allow no lead. For example, with an open of 07:00Z a Bist tick at 06:30Z passes and
    /// one at 06:29Z fails.
    /// </summary>
    private static readonly TimeSpan MaximumBistAuctionLead = TimeSpan.FromMinutes(30);

    public required string BarId { get; init; }
    public required MarketCode Market { get; init; }
    public required MarketSegmentCode Segment { get; init; }
    public required string Symbol { get; init; }
    public required Timeframe Timeframe { get; init; }
    public required DateOnly TradingDate { get; init; }
    public required MarketSessionCode Session { get; init; }
    public required DateTimeOffset OpenTimeUtc { get; init; }
    public required DateTimeOffset CloseTimeUtc { get; init; }
    public required decimal Open { get; init; }
    public required decimal High { get; init; }
    public required decimal Low { get; init; }
    public required decimal Close { get; init; }
    public required decimal Volume { get; init; }
    public required VolumeKind VolumeKind { get; init; }
    public required int TickCount { get; init; }
    public required DateTimeOffset FirstTickTimeUtc { get; init; }
    public required DateTimeOffset LastTickTimeUtc { get; init; }
    /// <summary>
    /// When this is false, Parse never reads "eft" or "elt", so both exact times stay null whatever
    /// the payload holds.
    /// </summary>
    public required bool HasExactTickTimes { get; init; }
    public DateTimeOffset? ExactFirstTickTimeUtc { get; init; }
    public DateTimeOffset? ExactLastTickTimeUtc { get; init; }
    public required bool IsSynthetic { get; init; }
    /// <summary>
    /// Parsed bars always have a Revision above zero and IsFinal set to true, because Parse rejects
    /// anything else.
    /// </summary>
    public required int Revision { get; init; }
    public required bool IsFinal { get; init; }
    public required string CalendarVersion { get; init; }
    public required string BarEngineVersion { get; init; }
    /// <summary>
    /// Parse accepts the cursors only as a pair: either both are present or both are null.
    /// </summary>
    public string? SourceCursorStart { get; init; }
    public string? SourceCursorEnd { get; init; }

    /// <summary>
    /// The symbol expectation is trimmed and upper-cased before the ordinal comparison. The
    /// timeframe expectation is only trimmed, so its case must match "tf" exactly. A null or blank
    /// expectation makes every payload fail.
    /// </summary>
    public static CanonicalRedisOhlcBar Parse(
        string payload,
        string expectedSymbol,
        string expectedTimeframe,
        MarketSegmentCode? expectedSegment = null,
        MarketCode? expectedMarket = null)
    {
        // Empty input is rejected before JSON parsing, so it gets its own message rather than the
        // invalid-JSON one.
        if (string.IsNullOrWhiteSpace(payload))
            throw new InvalidDataException("Canonical Redis OHLC payload is empty.");
        try
        {
            // The document is disposed at the end of the try block, which is safe because only
            // strings, numbers and dates are copied out of it, never JsonElement values.
            using var document = JsonDocument.Parse(payload);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                throw Invalid("root must be a JSON object");

            int schemaVersion = RequireInt32(root, "pv");
            string projectionOwner = RequireString(root, "src");
            string barId = RequireString(root, "bid");
            // The symbol is normalized here, so "abc " is stored and compared as "ABC". The same
            // normalized value feeds the id recomputation further down.
            string symbol = RequireString(root, "sym").Trim().ToUpperInvariant();
            string timeframeRaw = RequireString(root, "tf");
            var market = RequireEnum<MarketCode>(root, "mkt");
            var segment = RequireEnum<MarketSegmentCode>(root, "seg");
            var tradingDate = RequireDateOnly(root, "td");
            var session = RequireEnum<MarketSessionCode>(root, "ses");
            var openTimeUtc = RequireTimestamp(root, "ts");
            var closeTimeUtc = RequireTimestamp(root, "ct");
            var open = RequireDecimal(root, "o");
            var high = RequireDecimal(root, "h");
            var low = RequireDecimal(root, "l");
            var close = RequireDecimal(root, "c");
            var volume = RequireDecimal(root, "v");
            var volumeKind = RequireEnum<VolumeKind>(root, "vk");
            int tickCount = RequireInt32(root, "tc");
            var firstTickTimeUtc = RequireTimestamp(root, "ft");
            var lastTickTimeUtc = RequireTimestamp(root, "lt");
            // An absent "etp" counts as false, but a present non-boolean value throws.
            bool hasExactTickTimes = OptionalBoolean(root, "etp") ?? false;
            var exactFirstTickTimeUtc = hasExactTickTimes ? OptionalNullableTimestamp(root, "eft") : null;
            var exactLastTickTimeUtc = hasExactTickTimes ? OptionalNullableTimestamp(root, "elt") : null;
            bool isSynthetic = RequireBoolean(root, "gf");
            int revision = RequireInt32(root, "rev");
            bool isFinal = RequireBoolean(root, "fin");
            string calendarVersion = RequireString(root, "cv");
            string engineVersion = RequireString(root, "ev");
            string? sourceCursorStart = OptionalString(root, "scs");
            string? sourceCursorEnd = OptionalString(root, "sce");

            // Null expectations become empty strings, which the Length == 0 checks below then
            // reject.
            string expectedSymbolValue = (expectedSymbol ?? string.Empty).Trim().ToUpperInvariant();
            string expectedTimeframeValue = (expectedTimeframe ?? string.Empty).Trim();
            // Every rule shares one generic message, so the failing rule is not reported. The
            // timeframe variable is bound by the Timeframe.TryParse term, and reaching the code
            // after this block means that term ran and succeeded. As an OHLC example, with open 10
            // and close 12, a high of 11.5 fails because it is below 12, and a low of 10.5 fails
            // because it is above 10. Volume must be 0 when VolumeKind is Unavailable.
            if (schemaVersion != SchemaVersion
                || !string.Equals(projectionOwner, ProjectionOwner, StringComparison.Ordinal)
                || expectedSymbolValue.Length == 0
                || !string.Equals(symbol, expectedSymbolValue, StringComparison.Ordinal)
                || expectedTimeframeValue.Length == 0
                || !string.Equals(timeframeRaw, expectedTimeframeValue, StringComparison.Ordinal)
                || market == MarketCode.Unknown
                || !Enum.IsDefined(typeof(MarketCode), market)
                || (expectedMarket.HasValue && market != expectedMarket.Value)
                || segment == MarketSegmentCode.Unknown
                || (expectedSegment.HasValue && segment != expectedSegment.Value)
                || !Timeframe.TryParse(timeframeRaw, out var timeframe)
                || revision <= 0
                || !isFinal
                || openTimeUtc.Offset != TimeSpan.Zero
                || closeTimeUtc.Offset != TimeSpan.Zero
                || closeTimeUtc <= openTimeUtc
                || open <= 0
                || low <= 0
                || close <= 0
                || high < Math.Max(open, close)
                || low > Math.Min(open, close)
                || high < low
                || volume < 0
                || (volumeKind == VolumeKind.Unavailable && volume != 0)
                || tickCount < 0
                || firstTickTimeUtc.Offset != TimeSpan.Zero
                || lastTickTimeUtc.Offset != TimeSpan.Zero
                || !IsTickWithinCanonicalEnvelope(market, openTimeUtc, closeTimeUtc, firstTickTimeUtc)
                || lastTickTimeUtc < firstTickTimeUtc
                || !IsTickWithinCanonicalEnvelope(market, openTimeUtc, closeTimeUtc, lastTickTimeUtc)
                || (hasExactTickTimes && !ExactTicksAreValid(market, openTimeUtc, closeTimeUtc, exactFirstTickTimeUtc, exactLastTickTimeUtc))
                || tradingDate == default
                || session == MarketSessionCode.Unknown
                || string.IsNullOrWhiteSpace(calendarVersion)
                || string.IsNullOrWhiteSpace(engineVersion)
                || (sourceCursorStart is null) != (sourceCursorEnd is null))
            {
                throw Invalid("identity, finality or OHLC invariant failed");
            }

            // The id is rebuilt from the market, the normalized symbol, the parsed timeframe and
            // the open time, and the stored "bid" must match it exactly.
            string deterministicBarId = DeterministicId.ForBarKey(market, symbol, timeframe, openTimeUtc);
            if (!string.Equals(barId, deterministicBarId, StringComparison.Ordinal))
                throw Invalid("bar identity is not deterministic");

            // Every property comes from a local that the checks above have already validated.
            return new CanonicalRedisOhlcBar
            {
                BarId = barId,
                Market = market,
                Segment = segment,
                Symbol = symbol,
                Timeframe = timeframe,
                TradingDate = tradingDate,
                Session = session,
                OpenTimeUtc = openTimeUtc,
                CloseTimeUtc = closeTimeUtc,
                Open = open,
                High = high,
                Low = low,
                Close = close,
                Volume = volume,
                VolumeKind = volumeKind,
                TickCount = tickCount,
                FirstTickTimeUtc = firstTickTimeUtc,
                LastTickTimeUtc = lastTickTimeUtc,
                HasExactTickTimes = hasExactTickTimes,
                ExactFirstTickTimeUtc = exactFirstTickTimeUtc,
                ExactLastTickTimeUtc = exactLastTickTimeUtc,
                IsSynthetic = isSynthetic,
                Revision = revision,
                IsFinal = isFinal,
                CalendarVersion = calendarVersion,
                BarEngineVersion = engineVersion,
                SourceCursorStart = sourceCursorStart,
                SourceCursorEnd = sourceCursorEnd
            };
        }
        catch (JsonException ex)
        {
            // The JsonException is kept as the inner exception, so its position details stay
            // available.
            throw new InvalidDataException("Canonical Redis OHLC payload is invalid JSON.", ex);
        }
    }

    /// <summary>
    /// Whitespace-only values are rejected. Accepted values are returned untrimmed.
    /// </summary>
    private static string RequireString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(property.GetString()))
            throw Invalid($"'{name}' must be a non-empty string");
        return property.GetString()!;
    }

    /// <summary>
    /// A missing property and an explicit JSON null both yield null, whereas an empty or whitespace
    /// string throws.
    /// </summary>
    private static string? OptionalString(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null)
            return null;
        if (property.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.GetString()))
            throw Invalid($"'{name}' must be a non-empty string or null");
        return property.GetString();
    }

    /// <summary>
    /// TryGetDecimal fails for numbers outside decimal range, such as 1e300, and those are reported
    /// as "must be a decimal number".
    /// </summary>
    private static decimal RequireDecimal(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.Number
            || !property.TryGetDecimal(out var value))
        {
            throw Invalid($"'{name}' must be a decimal number");
        }
        return value;
    }

    /// <summary>
    /// Numbers outside the Int32 range fail TryGetInt32 and are rejected here rather than being
    /// truncated.
    /// </summary>
    private static int RequireInt32(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property)
            || property.ValueKind != JsonValueKind.Number
            || !property.TryGetInt32(out var value))
        {
            throw Invalid($"'{name}' must be an integer");
        }
        return value;
    }

    /// <summary>
    /// Only JSON true or false is accepted, so the string "true" is rejected.
    /// </summary>
    private static bool RequireBoolean(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property)
            || property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw Invalid($"'{name}' must be a boolean");
        }
        return property.GetBoolean();
    }

    /// <summary>
    /// Unlike OptionalString, an explicit JSON null throws here, and only a missing property yields
    /// null.
    /// </summary>
    private static bool? OptionalBoolean(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property))
            return null;
        if (property.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw Invalid($"'{name}' must be a boolean");
        return property.GetBoolean();
    }

    /// <summary>
    /// Case is ignored, so "bist" parses to the same value as "Bist". Enum.IsDefined rejects
    /// numeric strings such as "999" that Enum.TryParse would otherwise accept as an undefined
    /// value.
    /// </summary>
    private static T RequireEnum<T>(JsonElement root, string name) where T : struct, Enum
    {
        if (!Enum.TryParse(RequireString(root, name), ignoreCase: true, out T value) || !Enum.IsDefined(typeof(T), value))
            throw Invalid($"'{name}' is unsupported");
        return value;
    }

    /// <summary>
    /// Only the exact yyyy-MM-dd form is accepted, parsed with the invariant culture.
    /// </summary>
    private static DateOnly RequireDateOnly(JsonElement root, string name)
    {
        if (!DateOnly.TryParseExact(
            RequireString(root, name),
            "yyyy-MM-dd",
            CultureInfo.InvariantCulture,
            DateTimeStyles.None,
            out var result))
        {
            throw Invalid($"'{name}' must be yyyy-MM-dd");
        }
        return result;
    }

    /// <summary>
    /// AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal converts
    /// strings that carry one. For example, "10:00+03:00" becomes 07:00 with a zero offset.
    /// </summary>
    private static DateTimeOffset RequireTimestamp(JsonElement root, string name)
    {
        if (!DateTimeOffset.TryParse(
            RequireString(root, name),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var result))
        {
            throw Invalid($"'{name}' must be a UTC timestamp");
        }
        return result.ToUniversalTime();
    }

    /// <summary>
    /// This parses like RequireTimestamp, except that a missing property or JSON null yields null.
    /// A non-string value or an unparsable string still throws.
    /// </summary>
    private static DateTimeOffset? OptionalNullableTimestamp(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var property) || property.ValueKind == JsonValueKind.Null)
            return null;
        if (property.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(
            property.GetString(),
            CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
            out var result))
        {
            throw Invalid($"'{name}' must be a UTC timestamp or null");
        }
        return result.ToUniversalTime();
    }

    /// <summary>
    /// Each contract violation reported by the helpers and by Parse shares this message prefix.
    /// </summary>
    private static InvalidDataException Invalid(string reason) =>
        new($"Canonical Redis OHLC v2 contract violation: {reason}.");

    /// <summary>
    /// Returns true when the tick lies in the range from the open time minus the market's lead up
    /// to the close time, with both ends inclusive.
    /// </summary>
    private static bool IsTickWithinCanonicalEnvelope(
        MarketCode market,
        DateTimeOffset openTimeUtc,
        DateTimeOffset closeTimeUtc,
        DateTimeOffset tickTimeUtc)
    {
        if (tickTimeUtc > closeTimeUtc)
            return false;

        TimeSpan maximumLead = market == MarketCode.Bist
            ? MaximumBistAuctionLead
            : TimeSpan.Zero;
        // Falls back to MinValue when the open time is closer to MinValue than the lead, so the
        // subtraction never goes out of range.
        DateTimeOffset lowerBound = openTimeUtc.UtcTicks >= maximumLead.Ticks
            ? openTimeUtc - maximumLead
            : DateTimeOffset.MinValue;
        return tickTimeUtc >= lowerBound;
    }

    /// <summary>
    /// Each exact time that is present must have a zero offset and fall inside the envelope. The
    /// order check applies only when both are present, so a payload with neither exact time passes.
    /// </summary>
    private static bool ExactTicksAreValid(
        MarketCode market,
        DateTimeOffset openTimeUtc,
        DateTimeOffset closeTimeUtc,
        DateTimeOffset? firstTickUtc,
        DateTimeOffset? lastTickUtc)
    {
        return (!firstTickUtc.HasValue
                || (firstTickUtc.Value.Offset == TimeSpan.Zero
                    && IsTickWithinCanonicalEnvelope(market, openTimeUtc, closeTimeUtc, firstTickUtc.Value)))
            && (!lastTickUtc.HasValue
                || (lastTickUtc.Value.Offset == TimeSpan.Zero
                    && IsTickWithinCanonicalEnvelope(market, openTimeUtc, closeTimeUtc, lastTickUtc.Value)))
            && (!firstTickUtc.HasValue
                || !lastTickUtc.HasValue
                || firstTickUtc.Value <= lastTickUtc.Value);
    }
}
