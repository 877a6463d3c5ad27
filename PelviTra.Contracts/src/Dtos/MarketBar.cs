/*
 * Immutable record for one OHLC market bar of a symbol, timeframe, trading date and session, with
 * volume, tick data and source cursor bounds. Init-only properties are set once at construction,
 * and record equality compares every property value.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Dtos;

public sealed record MarketBar
{
    public string BarId { get; init; } = string.Empty;

    public MarketCode Market { get; init; }

    public MarketSegmentCode Segment { get; init; }

    public string Symbol { get; init; } = string.Empty;

    public Timeframe Timeframe { get; init; }

    public DateOnly TradingDate { get; init; }

    public MarketSessionCode Session { get; init; }

    public DateTimeOffset OpenTimeUtc { get; init; }

    public DateTimeOffset CloseTimeUtc { get; init; }

    public decimal Open { get; init; }

    public decimal High { get; init; }

    public decimal Low { get; init; }

    public decimal Close { get; init; }

    public decimal Volume { get; init; }

    public VolumeKind VolumeKind { get; init; }

    public int TickCount { get; init; }

    public DateTimeOffset? FirstTickTimeUtc { get; init; }

    /// <summary>
    /// Nullable, like the first tick time, so a bar can carry no tick timestamps.
    /// </summary>
    public DateTimeOffset? LastTickTimeUtc { get; init; }

    public bool IsSynthetic { get; init; }

    /// <summary>
    /// A bar built without a revision counts as revision 1.
    /// </summary>
    public int Revision { get; init; } = 1;

    /// <summary>
    /// Bars built without setting this are final.
    /// </summary>
    public bool IsFinal { get; init; } = true;

    public string CalendarVersion { get; init; } = string.Empty;

    public string BarEngineVersion { get; init; } = string.Empty;

    public string SourceCursorStart { get; init; } = string.Empty;

    public string SourceCursorEnd { get; init; } = string.Empty;
}
