namespace PelviTra.Contracts.MarketData;

/// <summary>
/// Tarihsel mum sorgusu parametreleri. Tahmini mum sayısı istek başına
/// en fazla 1000 ile sınırlanır.
/// </summary>
public sealed record HistoricalBarsQueryParameters(
    string Symbol,
    string Interval,
    DateOnly? TradingDate,
    DateOnly? FromDate,
    DateOnly? ToDate,
    int Limit,
    string? Cursor)
{
    /// <summary>
    /// Optional normalized UTC time bounds and requested candle count.
    /// </summary>
    public DateTimeOffset? FromUtc { get; init; }
    public DateTimeOffset? ToUtc { get; init; }
    public int? CountBack { get; init; }
    public bool IncludeOpenBar { get; init; }

    public bool IsDaily => string.Equals(Interval, "1D", StringComparison.Ordinal);
    /// <summary>
    /// Comparison is case-sensitive, so "1m" (minutes) and "1M" (months) stay distinct.
    /// </summary>
    public bool IsCalendar => Interval is "1D" or "1W" or "1M";
    public bool HasUtcRange => FromUtc.HasValue || ToUtc.HasValue;
    /// <summary>
    /// Minute intervals use bars per 24 hours, e.g. "5m" gives 288. Other intervals use Limit.
    /// Everything is capped at 1000, so "1m" gives 1000.
    /// </summary>
    public int EstimatedBarCount => Math.Min(HistoricalBarsQueryPolicy.MaximumBarsPerResponse, Interval switch
    {
        "1m" => 1440, "3m" => 480, "5m" => 288, "15m" => 96,
        "30m" => 48, "60m" => 24, "240m" => 6,
        _ => Limit
    });
}
