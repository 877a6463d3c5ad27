namespace PelviTra.Contracts.MarketData;

/// <summary>
/// One last-price sample from a provider snapshot page.
/// </summary>
public sealed record MarketDataPriceSnapshotItem(
    string Symbol,
    decimal Price,
    long TimestampMs,
    string EventId);
