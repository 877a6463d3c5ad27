/*
 * Defines immutable, versioned records for market performance data: a per-symbol snapshot with the
 * latest final close, its source provenance and eight period anchors, and a response that groups
 * per-symbol items with the requested and missing symbols. Unless callers pass other values,
 * adjustment mode, methodology version and source default to constants from
 * MarketPerformanceProjectionV1.
 */
namespace PelviTra.Contracts.MarketData;

public sealed record MarketPerformanceSymbolSnapshotV1(
    int SchemaVersion,
    string ProjectionId,
    string Symbol,
    DateOnly AsOfTradingDate,
    decimal CurrentFinalClose,
    string CurrentSourceBarId,
    int CurrentSourceRevision,
    DateTime CurrentFinalUpdatedAtUtc,
    long SourceGenerationVersion,
    Guid SourceEpoch,
    DateTime SourceWatermarkUtc,
    DateTime ProjectedAtUtc,
    MarketPerformanceAnchorV1 OneWeek,
    MarketPerformanceAnchorV1 OneMonth,
    MarketPerformanceAnchorV1 ThreeMonths,
    MarketPerformanceAnchorV1 SixMonths,
    MarketPerformanceAnchorV1 YearToDate,
    MarketPerformanceAnchorV1 OneYear,
    MarketPerformanceAnchorV1 ThreeYears,
    MarketPerformanceAnchorV1 FiveYears,
    string AdjustmentMode = MarketPerformanceProjectionV1.AdjustmentMode,
    string MethodologyVersion = MarketPerformanceProjectionV1.MethodologyVersion,
    string Source = MarketPerformanceProjectionV1.Source)
{
    /// <summary>
    /// These two are init-only and sit outside the positional constructor, so they stay null unless
    /// an object initializer sets them.
    /// </summary>
    public DateOnly? PreviousFinalTradingDate { get; init; }
    public decimal? PreviousFinalClose { get; init; }
}

public sealed record MarketPerformanceResponseV1(
    IReadOnlyList<string> RequestedSymbols,
    IReadOnlyList<MarketPerformanceSymbolResponseV1> Items,
    IReadOnlyList<string> MissingSymbols,
    MarketPerformanceProjectionMetadataResponseV1 Projection,
    string AdjustmentMode,
    DateTime GeneratedAtUtc);
