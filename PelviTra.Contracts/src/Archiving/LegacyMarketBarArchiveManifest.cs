/*
 * Defines immutable records for an archived bar catalog: per-object entries, a per-partition
 * manifest listing those objects and summarizing its source, a reference pointing from the catalog
 * to one manifest, and the market-wide catalog holding those references. The two EnsureValid
 * methods check identity fields, hashes, UTC timestamps and positive counts. They reject repeated
 * keys and require that totals summed from the children equal the stored aggregates. On the first
 * failed check they throw the exception built by LegacyMarketBarCatalogValidation.Invalid.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

/// <summary>One physically committed object inside a canonical partition snapshot.</summary>
public sealed record LegacyMarketBarCatalogObjectV1
{
    /// <summary>
    /// Must be non-negative and unique within one manifest, because EnsureValid adds each bucket to
    /// a set and rejects a repeat.
    /// </summary>
    public int SymbolBucket { get; init; }

    public string ObjectKey { get; init; } = string.Empty;

    public string ParquetSha256 { get; init; } = string.Empty;

    public string SourceSha256 { get; init; } = string.Empty;

    public long RowCount { get; init; }

    public long SizeBytes { get; init; }

    public DateTimeOffset MinOpenTimeUtc { get; init; }

    /// <summary>
    /// EnsureValid requires this to be strictly later than MinOpenTimeUtc, so equal open and close
    /// times are rejected.
    /// </summary>
    public DateTimeOffset MaxCloseTimeUtc { get; init; }

    /// <summary>
    /// Must be at least 1, whereas the manifest's SourceRevisionSum may be zero.
    /// </summary>
    public long MaxRevision { get; init; }

    public int ParquetSchemaVersion { get; init; }
}

/// <summary>Completion authority for one market + timeframe + trading-date partition.</summary>
public sealed record LegacyMarketBarPartitionManifestV1
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to CurrentSchemaVersion, and EnsureValid rejects any other value, so a record
    /// carrying a different version fails validation.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Format { get; init; } = BarArchiveFormats.CanonicalParquetV1;

    public Guid SnapshotId { get; init; }

    public string Market { get; init; } = string.Empty;

    public string Timeframe { get; init; } = string.Empty;

    public DateOnly TradingDate { get; init; }

    public DateTimeOffset CompletedAtUtc { get; init; }

    /// <summary>Immutable source partition rows copied once after the source was closed.</summary>
    public long SourceRowCount { get; init; }

    /// <summary>Revision fingerprint of exactly the same immutable source snapshot.</summary>
    public long SourceRevisionSum { get; init; }

    public DateTimeOffset SourceMaxUpdatedAtUtc { get; init; }

    public string SourceSha256 { get; init; } = string.Empty;

    public IReadOnlyList<LegacyMarketBarCatalogObjectV1> Objects { get; init; } =
        Array.Empty<LegacyMarketBarCatalogObjectV1>();

    /// <summary>
    /// Validates the header first, then each object, then compares the summed object rows with
    /// SourceRowCount; for example, objects with 300 and 200 rows pass only if SourceRowCount is
    /// 500.
    /// </summary>
    public void EnsureValid()
    {
        // Here the Timeframe property shadows the type name, so the parse check must name
        // Primitives.Timeframe in full; TradingDate equal to default(DateOnly) counts as unset.
        if (SchemaVersion != CurrentSchemaVersion ||
            !string.Equals(Format, BarArchiveFormats.CanonicalParquetV1, StringComparison.Ordinal) ||
            SnapshotId == Guid.Empty ||
            !LegacyMarketBarCatalogValidation.IsSafeMarket(Market) ||
            !Primitives.Timeframe.TryParse(Timeframe, out _) ||
            TradingDate == default ||
            !LegacyMarketBarCatalogValidation.IsUtc(CompletedAtUtc) ||
            !LegacyMarketBarCatalogValidation.IsUtc(SourceMaxUpdatedAtUtc) ||
            SourceRowCount <= 0 ||
            SourceRevisionSum < 0 ||
            !LegacyMarketBarCatalogValidation.IsLowerSha256(SourceSha256) ||
            Objects is null ||
            Objects.Count == 0)
        {
            throw LegacyMarketBarCatalogValidation.Invalid(
                "partition identity or source summary is invalid");
        }

        // A second object with the same SymbolBucket makes Add return false, which fails the
        // object check.
        var symbolBuckets = new HashSet<int>();
        long rows = 0;
        foreach (var item in Objects)
        {
            if (item is null ||
                item.SymbolBucket < 0 ||
                item.ParquetSchemaVersion <= 0 ||
                !symbolBuckets.Add(item.SymbolBucket) ||
                !LegacyMarketBarCatalogValidation.IsSafeObjectKey(item.ObjectKey) ||
                !LegacyMarketBarCatalogValidation.IsLowerSha256(item.ParquetSha256) ||
                !LegacyMarketBarCatalogValidation.IsLowerSha256(item.SourceSha256) ||
                item.RowCount <= 0 ||
                item.SizeBytes <= 0 ||
                !LegacyMarketBarCatalogValidation.IsUtc(item.MinOpenTimeUtc) ||
                !LegacyMarketBarCatalogValidation.IsUtc(item.MaxCloseTimeUtc) ||
                item.MaxCloseTimeUtc <= item.MinOpenTimeUtc ||
                item.MaxRevision <= 0)
            {
                throw LegacyMarketBarCatalogValidation.Invalid(
                    "partition object is invalid or duplicated");
            }

            // checked makes an overflowing total throw OverflowException instead of wrapping, so
            // that case surfaces as a different exception type from Invalid.
            rows = checked(rows + item.RowCount);
        }

        if (rows != SourceRowCount)
        {
            throw LegacyMarketBarCatalogValidation.Invalid(
                "partition object rows differ from the completed source row count");
        }
    }
}

/// <summary>Market-local pointer from the global manifest to one immutable partition.</summary>
public sealed record LegacyMarketBarPartitionReferenceV1
{
    public string Timeframe { get; init; } = string.Empty;

    public DateOnly TradingDate { get; init; }

    public string ManifestObjectKey { get; init; } = string.Empty;

    public string ManifestSha256 { get; init; } = string.Empty;

    /// <summary>
    /// The catalog's EnsureValid sums this value over all references and compares the total with
    /// the catalog's ObjectCount.
    /// </summary>
    public int ObjectCount { get; init; }

    /// <summary>
    /// Summed by the catalog's EnsureValid and compared with the catalog's RowCount.
    /// </summary>
    public long RowCount { get; init; }

    public string SourceSha256 { get; init; } = string.Empty;

    public DateTimeOffset MinOpenTimeUtc { get; init; }

    public DateTimeOffset MaxCloseTimeUtc { get; init; }
}

/// <summary>Single atomically published market-wide catalog and consumer entrypoint.</summary>
public sealed record LegacyMarketBarCatalogV1
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Format { get; init; } = BarArchiveFormats.CanonicalParquetV1;

    public Guid SnapshotId { get; init; }

    public string Market { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public int PartitionCount { get; init; }

    public int ObjectCount { get; init; }

    public long RowCount { get; init; }

    public IReadOnlyList<LegacyMarketBarPartitionReferenceV1> Partitions { get; init; } =
        Array.Empty<LegacyMarketBarPartitionReferenceV1>();

    /// <summary>
    /// Checks the header, then each reference, then compares the summed counts with ObjectCount and
    /// RowCount; for example, references with 2 and 3 objects require ObjectCount 5.
    /// </summary>
    public void EnsureValid()
    {
        // PartitionCount must equal the list length exactly, while ObjectCount and RowCount are
        // checked here only for being positive and are matched against the summed references
        // afterwards.
        if (SchemaVersion != CurrentSchemaVersion ||
            !string.Equals(Format, BarArchiveFormats.CanonicalParquetV1, StringComparison.Ordinal) ||
            SnapshotId == Guid.Empty ||
            !LegacyMarketBarCatalogValidation.IsSafeMarket(Market) ||
            !LegacyMarketBarCatalogValidation.IsUtc(CreatedAtUtc) ||
            Partitions is null ||
            Partitions.Count == 0 ||
            PartitionCount != Partitions.Count ||
            ObjectCount <= 0 ||
            RowCount <= 0)
        {
            throw LegacyMarketBarCatalogValidation.Invalid(
                "catalog identity or aggregates are invalid");
        }

        // Two references with the same timeframe string and trading date are treated as the same
        // partition; string equality in the tuple key is ordinal.
        var partitions = new HashSet<(string Timeframe, DateOnly TradingDate)>();
        int objects = 0;
        long rows = 0;
        foreach (var partition in Partitions)
        {
            // No property named Timeframe exists on this record, so Timeframe here resolves to the
            // primitive type and its TryParse.
            if (partition is null ||
                !Timeframe.TryParse(partition.Timeframe, out _) ||
                partition.TradingDate == default ||
                !partitions.Add((partition.Timeframe, partition.TradingDate)) ||
                !LegacyMarketBarCatalogValidation.IsSafeObjectKey(
                    partition.ManifestObjectKey) ||
                !LegacyMarketBarCatalogValidation.IsLowerSha256(partition.ManifestSha256) ||
                !LegacyMarketBarCatalogValidation.IsLowerSha256(partition.SourceSha256) ||
                partition.ObjectCount <= 0 ||
                partition.RowCount <= 0 ||
                !LegacyMarketBarCatalogValidation.IsUtc(partition.MinOpenTimeUtc) ||
                !LegacyMarketBarCatalogValidation.IsUtc(partition.MaxCloseTimeUtc) ||
                partition.MaxCloseTimeUtc <= partition.MinOpenTimeUtc)
            {
                throw LegacyMarketBarCatalogValidation.Invalid(
                    "catalog partition reference is invalid or duplicated");
            }

            // Both sums are checked, so an overflowing total throws OverflowException rather than
            // the Invalid exception.
            objects = checked(objects + partition.ObjectCount);
            rows = checked(rows + partition.RowCount);
        }

        // The aggregate comparison runs only after every reference has passed, so a malformed
        // reference is reported before any count mismatch.
        if (objects != ObjectCount || rows != RowCount)
        {
            throw LegacyMarketBarCatalogValidation.Invalid(
                "catalog aggregates differ from partition references");
        }
    }
}
