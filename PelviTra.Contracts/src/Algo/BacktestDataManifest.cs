/*
 * Immutable value records that describe a backtest's input data and a stored artifact, with no
 * validation: string members start as empty rather than null, and numeric, date, enum and
 * timestamp members keep their type defaults.
 */
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

public sealed record ArtifactReference
{
    public string Uri { get; init; } = string.Empty;
    public string Sha256 { get; init; } = string.Empty;
    public string ContentType { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
}

public sealed record BacktestDataManifest
{
    public string ManifestId { get; init; } = string.Empty;
    public string CandleDatasetVersion { get; init; } = string.Empty;
    public string MarketCalendarVersion { get; init; } = string.Empty;
    public string UniverseSnapshotId { get; init; } = string.Empty;
    public PelviTra.Contracts.Primitives.Timeframe Timeframe { get; init; }
    /// <summary>
    /// No check ties StartDate to EndDate, so a manifest whose EndDate falls before StartDate is
    /// still built.
    /// </summary>
    public DateOnly StartDate { get; init; }
    public DateOnly EndDate { get; init; }
    public BacktestPriceAdjustmentMode PriceAdjustment { get; init; }
    public int SymbolCount { get; init; }
    public string ContentSha256 { get; init; } = string.Empty;
    public DateTimeOffset CreatedAtUtc { get; init; }
}
