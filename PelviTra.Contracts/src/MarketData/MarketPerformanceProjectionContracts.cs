/*
 * Defines immutable, versioned records for a partitioned market performance projection: a pointer
 * summarizing the whole projection and the source generation it came from, a manifest for each
 * partition, and per-period anchors that hold a baseline close and return percent or a missing
 * reason.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.MarketData;

public sealed record MarketPerformanceProjectionPointerV1(
    int SchemaVersion,
    string ProjectionId,
    int PartitionCount,
    IReadOnlyList<int> PartitionSymbolCounts,
    int SymbolCount,
    Guid SourceEpoch,
    long SourceRecoveryVersion,
    int SourceGenerationCount,
    long SourceGenerationMaxVersion,
    string SourceGenerationDigest,
    DateTime DataAsOfUtc,
    DateTime SourceWatermarkUtc,
    DateTime ProjectedAtUtc,
    string AdjustmentMode = MarketPerformanceProjectionV1.AdjustmentMode,
    string MethodologyVersion = MarketPerformanceProjectionV1.MethodologyVersion,
    string Source = MarketPerformanceProjectionV1.Source)
{
    /// <summary>
    /// These are init-only and outside the positional constructor, so they stay null unless set
    /// through an object initializer or a with-expression.
    /// </summary>
    public DateTime? ArchiveCheckedAtUtc { get; init; }
    public string? ArchiveFingerprint { get; init; }
}

public sealed record MarketPerformancePartitionManifestV1(
    int SchemaVersion,
    string ProjectionId,
    int Partition,
    int SymbolCount,
    string SourceGenerationDigest,
    DateTime ProjectedAtUtc);

/// <summary>
/// The baseline fields and ReturnPercent are nullable, so an anchor without a baseline can still be
/// recorded, and MissingReason can say why.
/// </summary>
public sealed record MarketPerformanceAnchorV1(
    string Period,
    DateOnly TargetTradingDate,
    DateOnly? BaselineTradingDate,
    decimal? BaselineClose,
    string? SourceBarId,
    int? SourceRevision,
    DateTime? SourceUpdatedAtUtc,
    decimal? ReturnPercent,
    string? MissingReason);
