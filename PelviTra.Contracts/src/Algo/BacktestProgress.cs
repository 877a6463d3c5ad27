using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

/// <summary>
/// Deterministic progress reporting for a durable backtest run.
/// </summary>
public sealed record BacktestProgress
{
    /// <summary>
    /// Gets the total symbol count.
    /// </summary>
    [JsonPropertyName("totalSymbolCount")]
    public int TotalSymbolCount { get; init; }

    /// <summary>
    /// Gets the completed symbol count.
    /// </summary>
    [JsonPropertyName("completedSymbolCount")]
    public int CompletedSymbolCount { get; init; }

    /// <summary>
    /// Gets the failed symbol count.
    /// </summary>
    [JsonPropertyName("failedSymbolCount")]
    public int FailedSymbolCount { get; init; }

    /// <summary>
    /// Gets the current symbol being processed (if any).
    /// </summary>
    [JsonPropertyName("currentSymbol")]
    public string? CurrentSymbol { get; init; }

    /// <summary>
    /// Gets the overall percent complete (0 to 100).
    /// </summary>
    [JsonPropertyName("percentComplete")]
    public decimal PercentComplete { get; init; }

    /// <summary>
    /// Gets the UTC timestamp of the last heartbeat.
    /// </summary>
    [JsonPropertyName("lastHeartbeatAtUtc")]
    public DateTimeOffset? LastHeartbeatAtUtc { get; init; }

    /// <summary>
    /// Gets whether recorded cancellation has been honored by background processing.
    /// </summary>
    [JsonPropertyName("cancellationRequested")]
    public bool CancellationRequested { get; init; }
}
