/*
 * Defines immutable carriers for daily open-high-low-close market data: a per-symbol bar, a
 * response that pairs the bars with the requested and missing symbols, and a status record of
 * readiness flags and counters. The bar's eleven-parameter constructor is the one JSON
 * deserialization binds to. A shorter constructor and a Deconstruct method mirror it, so all three
 * agree on the field order.
 */
namespace PelviTra.Contracts.MarketData;

using System.Text.Json.Serialization;

public sealed record MarketDataDailyOhlcItem
{
    /// <summary>
    /// System.Text.Json binds payload values to these parameters. A C# caller that leaves out
    /// IsFinal and Source gets false and "unknown".
    /// </summary>
    [JsonConstructor]
    public MarketDataDailyOhlcItem(
        string Symbol,
        decimal? Open,
        decimal? High,
        decimal? Low,
        decimal? Close,
        decimal? Volume,
        decimal? LastClose,
        DateOnly TradingDate,
        DateTime LastUpdatedUtc,
        bool IsFinal = false,
        string Source = "unknown")
    {
        this.Symbol = Symbol;
        this.Open = Open;
        this.High = High;
        this.Low = Low;
        this.Close = Close;
        this.Volume = Volume;
        this.LastClose = LastClose;
        this.TradingDate = TradingDate;
        this.LastUpdatedUtc = LastUpdatedUtc;
        this.IsFinal = IsFinal;
        this.Source = Source;
    }

    /// <summary>
    /// A nine-argument call binds here rather than to the constructor above, because C# prefers the
    /// overload that needs no defaults filled in. It forwards the same defaults, so the bar reads
    /// as not final with source "unknown".
    /// </summary>
    public MarketDataDailyOhlcItem(
        string symbol,
        decimal? open,
        decimal? high,
        decimal? low,
        decimal? close,
        decimal? volume,
        decimal? lastClose,
        DateOnly tradingDate,
        DateTime lastUpdatedUtc)
        : this(symbol, open, high, low, close, volume, lastClose, tradingDate, lastUpdatedUtc, false, "unknown")
    {
    }

    public string Symbol { get; init; }

    /// <summary>
    /// Every price and volume field is nullable, so an absent value stays null and is not taken as
    /// zero.
    /// </summary>
    public decimal? Open { get; init; }

    public decimal? High { get; init; }

    public decimal? Low { get; init; }

    public decimal? Close { get; init; }

    public decimal? Volume { get; init; }

    public decimal? LastClose { get; init; }

    public DateOnly TradingDate { get; init; }

    public DateTime LastUpdatedUtc { get; init; }

    public bool IsFinal { get; init; }

    public string Source { get; init; }

    /// <summary>
    /// Hands back all eleven values in constructor order, so tuple deconstruction also sees IsFinal
    /// and Source.
    /// </summary>
    public void Deconstruct(
        out string Symbol,
        out decimal? Open,
        out decimal? High,
        out decimal? Low,
        out decimal? Close,
        out decimal? Volume,
        out decimal? LastClose,
        out DateOnly TradingDate,
        out DateTime LastUpdatedUtc,
        out bool IsFinal,
        out string Source)
    {
        Symbol = this.Symbol;
        Open = this.Open;
        High = this.High;
        Low = this.Low;
        Close = this.Close;
        Volume = this.Volume;
        LastClose = this.LastClose;
        TradingDate = this.TradingDate;
        LastUpdatedUtc = this.LastUpdatedUtc;
        IsFinal = this.IsFinal;
        Source = this.Source;
    }
}

public sealed record MarketDataDailyOhlcResponse(
    IReadOnlyList<string> RequestedSymbols,
    IReadOnlyList<MarketDataDailyOhlcItem> Items,
    IReadOnlyList<string> MissingSymbols,
    DateTime DataAsOfUtc,
    DateTime GeneratedAtUtc);

/// <summary>
/// Four readiness flags and three long counters, stamped with the time the status was built.
/// </summary>
public sealed record MarketDataSnapshotStatus(
    bool PriceSnapshotBootstrapReady,
    bool TickFeedReady,
    bool ActiveOneDayBootstrapReady,
    bool LatestFinalBarBootstrapReady,
    long RealtimePriceCount,
    long DelayedPriceCount,
    long DailyOhlcCount,
    DateTime GeneratedAtUtc);
