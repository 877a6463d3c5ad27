/*
 * Defines an immutable candle update record whose properties serialize under fixed camelCase JSON
 * names, together with static limits and validation predicates for market-data contracts.
 * Instances change only through `with` copies, as ForVolumePermission does when it zeroes Volume.
 * MarketDataContractLimits holds length caps and size constants, and its three predicates reject
 * null, blank, oversized or control-character input, or non-positive prices.
 */
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.MarketData;

/// <summary>
/// Versioned closed-or-open candle update.
/// </summary>
public sealed record MarketBarUpdateV2
{
    /// <summary>
    /// SchemaVersion starts at this value, so an instance built without setting it reports 2, and
    /// System.Text.Json keeps that initializer value when a payload omits "schemaVersion".
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    [JsonPropertyName("barId")]
    public string BarId { get; init; } = string.Empty;

    [JsonPropertyName("eventId")]
    public string EventId { get; init; } = string.Empty;

    /// <summary>
    /// An update that never sets its kind is treated as provisional by default.
    /// </summary>
    [JsonPropertyName("eventKind")]
    public string EventKind { get; init; } = MarketBarEventKinds.Provisional;

    [JsonPropertyName("symbol")]
    public string Symbol { get; init; } = string.Empty;

    [JsonPropertyName("resolution")]
    public string Resolution { get; init; } = string.Empty;

    [JsonPropertyName("time")]
    public long Time { get; init; }

    [JsonPropertyName("openTimeUtc")]
    public DateTimeOffset OpenTimeUtc { get; init; }

    /// <summary>
    /// Nullable, so a bar can carry no trading date and serialize it as null.
    /// </summary>
    [JsonPropertyName("tradingDate")]
    public DateOnly? TradingDate { get; init; }

    [JsonPropertyName("open")]
    public double Open { get; init; }

    [JsonPropertyName("high")]
    public double High { get; init; }

    [JsonPropertyName("low")]
    public double Low { get; init; }

    [JsonPropertyName("close")]
    public double Close { get; init; }

    [JsonPropertyName("volume")]
    public double Volume { get; init; }

    [JsonPropertyName("tickCount")]
    public int TickCount { get; init; }

    [JsonPropertyName("firstTickTimeUtc")]
    public DateTimeOffset FirstTickTimeUtc { get; init; }

    [JsonPropertyName("lastTickTimeUtc")]
    public DateTimeOffset LastTickTimeUtc { get; init; }

    [JsonPropertyName("revision")]
    public int Revision { get; init; }

    [JsonPropertyName("emittedAtUtc")]
    public DateTimeOffset EmittedAtUtc { get; init; }

    [JsonPropertyName("order")]
    public string Order { get; init; } = string.Empty;

    [JsonPropertyName("isClosed")]
    public bool IsClosed { get; init; }

    /// <summary>
    /// Applies an upstream volume entitlement decision without changing any
    /// OHLC/provenance field. Missing volume permission fails closed.
    /// </summary>
    public MarketBarUpdateV2 ForVolumePermission(bool hasVolume)
        => hasVolume || Volume == 0 ? this : this with { Volume = 0 };
}

public static class MarketDataContractLimits
{
    public const int MaximumSymbolLength = 64;
    public const int MaximumEventIdLength = 160;
    public const int MaximumSourceLength = 64;
    public const int MaximumFutureClockSkewSeconds = 60;
    public const int MaximumInstrumentUniverseSymbols = 50_000;

    public const int PriceSnapshotPageSizeHint = 1_000;
    public const int MaximumPriceSnapshotPages = 1_024;

    /// <summary>
    /// A null value fails the property pattern, and so does an empty one; a value such as "   "
    /// passes the length test but is rejected by the whitespace check. All 160 characters must be
    /// non-control characters.
    /// </summary>
    public static bool IsValidEventId(string? value)
        => value is { Length: > 0 and <= MaximumEventIdLength }
           && !string.IsNullOrWhiteSpace(value)
           && value.All(static character => !char.IsControl(character));

    /// <summary>
    /// A missing or blank source is valid unless required is true. A present value needs at most 64
    /// characters and no control characters, and surrounding spaces are not trimmed.
    /// </summary>
    public static bool IsValidSource(string? value, bool required = false)
    {
        if (string.IsNullOrWhiteSpace(value))
            return !required;

        return value.Length <= MaximumSourceLength
               && value.All(static character => !char.IsControl(character));
    }

    /// <summary>
    /// Zero counts as invalid here, as do negative prices; only values strictly above 0 pass.
    /// </summary>
    public static bool IsValidPrice(decimal value)
        => value > 0m;
}
