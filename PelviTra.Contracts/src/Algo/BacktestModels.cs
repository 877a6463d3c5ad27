/*
 * Immutable records for backtest preflight data: an estimate of bars per symbol and in total, a
 * symbol rejected with a code and reason, and a set of expected plan, universe, request and data
 * identifiers.
 */
namespace PelviTra.Contracts.Algo;

public sealed record BacktestBarEstimate
{
    public long PrimaryBarsPerSymbol { get; init; }
    public long ReadBarsPerSymbol { get; init; }
    public long TotalReadBars { get; init; }
    public bool CappedByMaximumBarsPerSymbol { get; init; }
    /// <summary>
    /// Defaults to this fixed label unless an initializer sets it.
    /// </summary>
    public string Basis { get; init; } = "calendar-upper-bound-capped-by-effective-limit";
}

public sealed record BacktestRejectedSymbol
{
    public string Symbol { get; init; } = string.Empty;
    public string Code { get; init; } = string.Empty;
    public string Reason { get; init; } = string.Empty;
}

public sealed record BacktestPreflightFence(
    string ExpectedPlanHash,
    string ExpectedUniverseSnapshotId,
    string ExpectedRequestHash,
    string ExpectedDataAssessmentId = "",
    DateTimeOffset? ExpectedDataCutoffUtc = null);
