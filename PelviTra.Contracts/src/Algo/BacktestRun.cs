using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

/// <summary>
/// Persisted backtest metadata written to blob-backed 
/// immutable run storage.
/// This is new-generation metadata only and must not embed or 
/// replace V1 result payloads.
/// </summary>
public sealed record BacktestRun
{
    /// <summary>
    /// Current backtest run schema version.
    /// Version 2 aligns the persisted cancellation field with the status-first API contract.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Gets the backtest run schema version.
    /// </summary>
    [JsonPropertyName("schemaVersion")]
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Gets the immutable run identifier.
    /// </summary>
    [JsonPropertyName("runId")]
    public string RunId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the durable job identifier that created the run.
    /// </summary>
    [JsonPropertyName("jobId")]
    public string JobId { get; init; } = string.Empty;

    /// <summary>
    /// Gets the current run status.
    /// </summary>
    [JsonPropertyName("status")]
    public AlgoJobStatus Status { get; init; } = AlgoJobStatus.Queued;

    /// <summary>
    /// Gets deterministic progress reporting for optimistic 
    /// polling clients.
    /// </summary>
    [JsonPropertyName("progress")]
    public BacktestProgress Progress { get; init; } = new();

    /// <summary>
    /// Gets the persisted backtest summary when the run has progressed far enough to produce one.
    /// </summary>
    [JsonPropertyName("summary")]
    public BacktestSummary? Summary { get; init; }

    /// <summary>
    /// Gets immutable input data identity for reproducibility 
    /// and invalidation checks.
    /// </summary>
    [JsonPropertyName("dataManifest")]
    public BacktestDataManifest? DataManifest { get; init; }

    /// <summary>
    /// Gets the sanitized backtest request summary for later 
    /// reload APIs.
    /// </summary>
    [JsonPropertyName("request")]
    public BacktestRequestSummary Request { get; init; } = new();

    /// <summary>
    /// Gets the immutable artifact reference for per-symbol backtest results.
    /// </summary>
    [JsonPropertyName("perSymbolResults")]
    public ArtifactReference? PerSymbolResults { get; init; }

    /// <summary>
    /// Gets the immutable artifact reference for trade details.
    /// </summary>
    [JsonPropertyName("trades")]
    public ArtifactReference? Trades { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the run was requested.
    /// </summary>
    [JsonPropertyName("requestedAtUtc")]
    public DateTimeOffset RequestedAtUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the run execution started.
    /// </summary>
    [JsonPropertyName("startedAtUtc")]
    public DateTimeOffset? StartedAtUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the run completed.
    /// </summary>
    [JsonPropertyName("completedAtUtc")]
    public DateTimeOffset? CompletedAtUtc { get; init; }

    /// <summary>
    /// Gets the UTC timestamp when the run metadata was last updated.
    /// </summary>
    [JsonPropertyName("updatedAtUtc")]
    public DateTimeOffset UpdatedAtUtc { get; init; }

    /// <summary>
    /// Gets the stable redacted error code when the run fails.
    /// </summary>
    [JsonPropertyName("errorCode")]
    public string ErrorCode { get; init; } = string.Empty;

    /// <summary>
    /// Gets the redacted failure message when the run fails.
    /// </summary>
    [JsonPropertyName("errorMessage")]
    public string ErrorMessage { get; init; } = string.Empty;
}
