using System.Text.Json.Serialization;

namespace PelviTra.Contracts.MarketData;

/// <summary>
/// The attributes fix these JSON names under both PelviTraJson option sets.
/// </summary>
public sealed record StockSessionSummary(
    [property: JsonPropertyName("tradingDate")]
    DateOnly TradingDate,
    [property: JsonPropertyName("paragraphs")]
    IReadOnlyList<string> Paragraphs);
