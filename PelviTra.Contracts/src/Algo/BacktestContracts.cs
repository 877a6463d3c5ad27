/*
 * Describes a backtest request as immutable records: a job with its identifiers, compiled entry
 * and exit plans, universe, date range, data assessment and admission lease, plus simulation
 * assumptions whose defaults apply when a caller leaves them unset.
 */
namespace PelviTra.Contracts.Algo;

public sealed record BacktestJob
{
    /// <summary>
    /// Each job gets this value in SchemaVersion unless an initializer sets another.
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public required string JobId { get; init; }
    public required string IdempotencyKey { get; init; }
    public required string CustomerId { get; init; }
    public required string SubmissionRequestSha256 { get; init; }
    public required string PlanHash { get; init; }
    public required CompiledStrategyPlan EntryPlan { get; init; }
    public required CompiledStrategyPlan ExitPlan { get; init; }
    public required UniverseSnapshot Universe { get; init; }
    public required DateOnly StartDate { get; init; }
    public required DateOnly EndDate { get; init; }
    public required BacktestAssumptions Assumptions { get; init; }
    public required int MaximumBarsPerSymbol { get; init; }
    public required BacktestDataAssessment DataAssessment { get; init; }
    /// <summary>
    /// Because this property is required but nullable, every initializer must set it, even if only
    /// to null.
    /// </summary>
    public required DateTimeOffset? DataCutoffUtc { get; init; }
    public required BacktestAdmissionLeaseDescriptor AdmissionLease { get; init; }
    public required DateTimeOffset RequestedAtUtc { get; init; }
    public string? TraceParent { get; init; }
}

/// <summary>
/// Unset properties default to bar-close evaluation, next-bar-open fills, 100,000 TRY of
/// independent capital per symbol, and failing a symbol on missing bars.
/// </summary>
public sealed record BacktestAssumptions
{
    public EvaluationTrigger EvaluationTrigger { get; init; } = EvaluationTrigger.OnBarClose;
    public OrderFillTiming FillTiming { get; init; } = OrderFillTiming.NextBarOpen;
    public CapitalAllocationMode CapitalAllocation { get; init; } = CapitalAllocationMode.IndependentPerSymbol;
    public decimal InitialCapitalPerSymbol { get; init; } = 100_000m;
    public string Currency { get; init; } = "TRY";
    public PositionSizingMode PositionSizing { get; init; } = PositionSizingMode.PercentOfEquity;
    public decimal PositionSizeValue { get; init; } = 100m;
    /// <summary>
    /// The two Bps values default to zero, and both Allow flags default to false.
    /// </summary>
    public decimal CommissionBps { get; init; }
    public decimal SlippageBps { get; init; }
    public bool AllowShortPositions { get; init; }
    public bool AllowFractionalUnits { get; init; }
    public BacktestPriceAdjustmentMode PriceAdjustment { get; init; } = BacktestPriceAdjustmentMode.Unadjusted;
    public UniverseHistoryMode UniverseHistory { get; init; } = UniverseHistoryMode.CurrentSnapshot;
    public MissingBarPolicy MissingBarPolicy { get; init; } = MissingBarPolicy.FailSymbol;
}
