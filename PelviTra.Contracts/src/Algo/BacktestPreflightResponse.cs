/*
 * Defines immutable, init-only records that together describe the outcome of a backtest preflight
 * check. BacktestPreflightResponse is the top-level result: readiness, the date range and
 * timeframe, bar estimates, hashes, and a data assessment. It nests BacktestPreflightLimits for
 * the limits applied to the request and BacktestAdmissionAssessment for a capacity snapshot. The
 * records hold data only and have no behaviour.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

/// <summary>Non-secret disclosure of the limits used for this exact request.</summary>
public sealed record BacktestPreflightLimits
{
    public int MaximumSymbols { get; init; }
    public int MaximumDateRangeDays { get; init; }
    public int MaximumBarsPerSymbol { get; init; }
    public int MaximumWarmupBars { get; init; }
    /// <summary>
    /// Only these two limits have non-zero defaults; every other limit starts at zero unless the
    /// creator sets it.
    /// </summary>
    public int MaximumTotalAssessmentBars { get; init; } = 100_000;
    public int MaximumArchiveTradingDatesPerItem { get; init; } = 64;
    public decimal MaximumCommissionBps { get; init; }
    public decimal MaximumSlippageBps { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so readers can enumerate it without a null
    /// check.
    /// </summary>
    public IReadOnlyList<string> AllowedTimeframes { get; init; } = [];
}

/// <summary>Side-effect-free, non-locking non-dispatch status exposed inside an existing preflight response.</summary>
public sealed record BacktestAdmissionAssessment
{
    public bool Enabled { get; init; }
    public bool Available { get; init; }
    public bool HasCapacity { get; init; }
    /// <summary>
    /// A default instance reports code "ready" while Enabled, Available and HasCapacity are all
    /// false, so consumers should check the flags as well as the code.
    /// </summary>
    public string Code { get; init; } = "ready";
    public string Message { get; init; } = string.Empty;
    public int RequiredWorkUnits { get; init; }
    public int GlobalUsedWorkUnits { get; init; }
    public int GlobalMaximumWorkUnits { get; init; }
    public int TenantUsedWorkUnits { get; init; }
    public int TenantMaximumWorkUnits { get; init; }
    public int RetryAfterSeconds { get; init; }
}

/// <summary>Immutable, metadata-only handoff; it is no execution/live-trading capability or delivery receipt.</summary>
public sealed record BacktestPreflightResponse
{
    public const int CurrentSchemaVersion = 3;
    /// <summary>
    /// New instances carry CurrentSchemaVersion (3) unless an initializer overrides it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public bool Ready { get; init; }
    public string ReadinessCode { get; init; } = "ready";
    public string ReadinessMessage { get; init; } = string.Empty;
    /// <summary>
    /// Nested records default to fresh instances, so they are never null on a default response;
    /// Universe is the one nullable member.
    /// </summary>
    public BacktestPreflightLimits EffectiveLimits { get; init; } = new();
    public UniverseSnapshot? Universe { get; init; }
    public int SymbolCount { get; init; }
    public IReadOnlyList<BacktestRejectedSymbol> RejectedSymbols { get; init; } = [];
    public Timeframe Timeframe { get; init; }
    public DateOnly StartDate { get; init; }
    public DateOnly EndDate { get; init; }
    public int WarmupBars { get; init; }
    public BacktestBarEstimate EstimatedBars { get; init; } = new();
    public BacktestAdmissionAssessment Admission { get; init; } = new();
    public string PlanHash { get; init; } = string.Empty;
    public string RequestHash { get; init; } = string.Empty;
    public BacktestDataAssessment DataAssessment { get; init; } = new();
}
