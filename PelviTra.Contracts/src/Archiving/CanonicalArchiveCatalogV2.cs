/*
 * Defines the v3 archive catalog (symbols plus trading-date partition references) and the per-date
 * partition manifest (export objects), each with an EnsureValid that throws on the first failed
 * rule. Both EnsureValid methods start with the same identity check through
 * CanonicalArchiveCatalogValidation.ValidateIdentity, then check their own entries. The catalog
 * checks its symbol inventory against a recomputed digest, and the manifest checks that each
 * object's symbols fall in that object's bucket.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

/// <summary>Manifest of the export objects inside one trading-date partition.</summary>
public sealed record CanonicalArchivePartitionManifestV2
{
    /// <summary>
    /// Default for SchemaVersion; which values are accepted is decided inside ValidateIdentity, not
    /// here.
    /// </summary>
    public const int CurrentSchemaVersion = 3;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Format { get; init; } = BarArchiveFormats.CanonicalEventParquetV2;

    public Guid GenerationId { get; init; }

    public MarketCode Market { get; init; }

    public string Timeframe { get; init; } = string.Empty;

    public DateOnly TradingDate { get; init; }

    public DateTimeOffset CreatedAtUtc { get; init; }

    public IReadOnlyList<CanonicalArchiveObjectV2> Objects { get; init; } =
        Array.Empty<CanonicalArchiveObjectV2>();

    public void EnsureValid()
    {
        CanonicalArchiveCatalogValidation.ValidateIdentity(
            SchemaVersion,
            Format,
            GenerationId,
            Market,
            Timeframe,
            CreatedAtUtc);
        // A default DateOnly counts as missing, and an empty Objects list fails, so a valid
        // manifest names at least one object.
        if (TradingDate == default || Objects is null || Objects.Count == 0)
        {
            throw CanonicalArchiveCatalogValidation.Invalid("partition date and objects are required");
        }

        // Holds the buckets seen so far; Add returns false on a repeat, so two objects sharing a
        // SymbolBucket fail. Because the condition below short-circuits, Add runs only after the
        // bucket and generation checks pass.
        var buckets = new HashSet<int>();
        foreach (var item in Objects)
        {
            // Normalize runs before the condition so its result can be compared with item.Symbols;
            // a count mismatch rejects an object whose symbol list had entries that Normalize
            // removed.
            var symbols = CanonicalArchiveSymbolCatalog.Normalize(item.Symbols, Market);
            // Every test must hold to reach continue, and any failure goes to the single throw
            // below. The times need a zero offset, and close must be strictly after open. The last
            // test requires each symbol to map to this object's bucket: an object at bucket 7 may
            // only hold symbols for which GetSymbolBucket returns 7.
            if (item.SymbolBucket >= 0 &&
                item.GenerationId != Guid.Empty &&
                buckets.Add(item.SymbolBucket) &&
                CanonicalArchiveCatalogValidation.IsSafeObjectKey(item.ObjectKey) &&
                CanonicalArchiveCatalogValidation.IsLowerSha256(item.ParquetSha256) &&
                item.SizeBytes > 0 &&
                item.RowCount > 0 &&
                item.MinOpenTimeUtc.Offset == TimeSpan.Zero &&
                item.MaxCloseTimeUtc.Offset == TimeSpan.Zero &&
                item.MaxCloseTimeUtc > item.MinOpenTimeUtc &&
                item.MaxRevision > 0 &&
                symbols.Count > 0 &&
                symbols.Count == item.Symbols.Count &&
                !symbols.Any(symbol =>
                    PelviTra.Contracts.MarketData.CanonicalBarArchiveIdentity.GetSymbolBucket(symbol.Symbol) !=
                    item.SymbolBucket))
            {
                continue;
            }

            throw CanonicalArchiveCatalogValidation.Invalid("partition object is invalid or duplicated");
        }
    }
}

/// <summary>Reference to one trading-date partition manifest.</summary>
public sealed record CanonicalArchivePartitionReferenceV2
{
    public DateOnly TradingDate { get; init; }

    public string ManifestObjectKey { get; init; } = string.Empty;

    public string ManifestSha256 { get; init; } = string.Empty;

    public long RowCount { get; init; }

    public DateTimeOffset MinOpenTimeUtc { get; init; }

    public DateTimeOffset MaxCloseTimeUtc { get; init; }
}

/// <summary>Complete v3 archive catalog.</summary>
public sealed record CanonicalArchiveCatalogV2
{
    public const int CurrentSchemaVersion = 3;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Format { get; init; } = BarArchiveFormats.CanonicalEventParquetV2;

    public Guid GenerationId { get; init; }

    public MarketCode Market { get; init; }

    public string Timeframe { get; init; } = string.Empty;

    public DateTimeOffset CreatedAtUtc { get; init; }

    public IReadOnlyList<CanonicalArchiveSymbolV2> Symbols { get; init; } =
        Array.Empty<CanonicalArchiveSymbolV2>();

    public string SymbolCatalogSha256 { get; init; } = string.Empty;

    public IReadOnlyList<CanonicalArchivePartitionReferenceV2> Partitions { get; init; } =
        Array.Empty<CanonicalArchivePartitionReferenceV2>();

    public void EnsureValid()
    {
        CanonicalArchiveCatalogValidation.ValidateIdentity(
            SchemaVersion,
            Format,
            GenerationId,
            Market,
            Timeframe,
            CreatedAtUtc);
        // Only null lists fail here; unlike the manifest, an empty Partitions list passes both
        // this check and the loop below.
        if (Partitions is null || Symbols is null)
        {
            throw CanonicalArchiveCatalogValidation.Invalid("catalog partitions and symbols are required");
        }

        // The digest is recomputed from the normalized list and compared ordinally, so a stored
        // digest that differs only in letter case fails.
        var normalizedSymbols = CanonicalArchiveSymbolCatalog.Normalize(Symbols, Market);
        if (normalizedSymbols.Count == 0 ||
            normalizedSymbols.Count != Symbols.Count ||
            !string.Equals(
                SymbolCatalogSha256,
                CanonicalArchiveSymbolCatalog.CalculateSha256(normalizedSymbols, Market),
                StringComparison.Ordinal))
        {
            throw CanonicalArchiveCatalogValidation.Invalid("catalog symbol inventory or digest is invalid");
        }

        // Each trading date may appear once; the checks follow the manifest object rules, with the
        // date taking the place of the bucket.
        var dates = new HashSet<DateOnly>();
        foreach (var partition in Partitions)
        {
            if (partition.TradingDate != default &&
                dates.Add(partition.TradingDate) &&
                CanonicalArchiveCatalogValidation.IsSafeObjectKey(partition.ManifestObjectKey) &&
                CanonicalArchiveCatalogValidation.IsLowerSha256(partition.ManifestSha256) &&
                partition.RowCount > 0 &&
                partition.MinOpenTimeUtc.Offset == TimeSpan.Zero &&
                partition.MaxCloseTimeUtc.Offset == TimeSpan.Zero &&
                partition.MaxCloseTimeUtc > partition.MinOpenTimeUtc)
            {
                continue;
            }

            throw CanonicalArchiveCatalogValidation.Invalid("catalog partition is invalid or duplicated");
        }
    }
}
