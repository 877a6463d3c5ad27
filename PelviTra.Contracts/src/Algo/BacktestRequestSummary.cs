using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

/// <summary>
/// Sanitized request summary suitable for later durable status 
/// and history reload APIs.
/// </summary>
public sealed record BacktestRequestSummary
{
    /// <summary>
    /// Gets the Entry strategy identifier.
    /// </summary>
    [JsonPropertyName("entryStrategyId")]
    public string EntryStrategyId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the pinned Entry strategy version.
    /// </summary>
    [JsonPropertyName("entryDefinitionVersion")]
    public int EntryDefinitionVersion { get; init; }

    /// <summary>
    /// Gets the bar timeframe.
    /// </summary>
    [JsonPropertyName("timeframe")]
    public string Timeframe { get; init; } = string.Empty;

    /// <summary>
    /// Gets the sanitized universe snapshot identifier.
    /// </summary>
    [JsonPropertyName("universeSnapshotId")]
    public string UniverseSnapshotId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the total universe symbol count.
    /// </summary>
    [JsonPropertyName("symbolCount")]
    public int SymbolCount { get; init; }

    /// <summary>
    /// Gets a small deterministic symbol preview suitable for status payloads.
    /// </summary>
    [JsonPropertyName("symbolPreview")]
    public IReadOnlyList<string> SymbolPreview { get; init; } = [];

    /// <summary>
    /// Gets the start date.
    /// </summary>
    [JsonPropertyName("startDate")]
    public DateOnly StartDate { get; init; }

    /// <summary>
    /// Gets the end date.
    /// </summary>
    [JsonPropertyName("endDate")]
    public DateOnly EndDate { get; init; }

    /// <summary>
    /// Gets commission cost in basis points.
    /// </summary>
    [JsonPropertyName("commissionBps")]
    public decimal CommissionBps { get; init; }

    /// <summary>
    /// Gets slippage cost in basis points.
    /// </summary>
    [JsonPropertyName("slippageBps")]
    public decimal SlippageBps { get; init; }
}
