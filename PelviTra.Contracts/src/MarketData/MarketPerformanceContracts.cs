/*
 * Immutable records that shape version-1 responses for a market performance projection: metadata
 * about the projection and its source, plus per-symbol entries that nest a final-close record and
 * a periods record.
 */
namespace PelviTra.Contracts.MarketData;

public sealed record MarketPerformanceProjectionMetadataResponseV1(
    int SchemaVersion,
    string ProjectionId,
    int PartitionCount,
    int SymbolCount,
    Guid SourceEpoch,
    long SourceRecoveryVersion,
    int SourceGenerationCount,
    long SourceGenerationMaxVersion,
    string SourceGenerationDigest,
    DateTime DataAsOfUtc,
    DateTime SourceWatermarkUtc,
    DateTime ProjectedAtUtc,
    string MethodologyVersion,
    string Source);

/// <summary>
/// Each entry carries the source generation version it was built from.
/// </summary>
public sealed record MarketPerformanceSymbolResponseV1(
    string Symbol,
    long SourceGenerationVersion,
    MarketPerformanceFinalCloseResponseV1 Final,
    MarketPerformancePeriodsResponseV1 Periods);

public sealed record MarketPerformanceFinalCloseResponseV1(
    DateOnly TradingDate,
    decimal Close,
    string SourceBarId,
    int SourceRevision,
    DateTime UpdatedAtUtc)
{
    /// <summary>
    /// Unlike the positional members, these two are optional init-only properties and stay null
    /// unless an object initializer sets them.
    /// </summary>
    public DateOnly? PreviousTradingDate { get; init; }
    public decimal? PreviousClose { get; init; }
}
