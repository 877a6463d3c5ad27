/*
 * Records which catalog object is active for a market, with its snapshot, hash and activation
 * time.
 */
namespace PelviTra.Contracts.Archiving;

public sealed record LegacyMarketBarCatalogPointerV1
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Format { get; init; } = BarArchiveFormats.CanonicalParquetV1;
    public Guid SnapshotId { get; init; }
    public string Market { get; init; } = string.Empty;
    public string CatalogObjectKey { get; init; } = string.Empty;
    public string CatalogSha256 { get; init; } = string.Empty;
    public DateTimeOffset ActivatedAtUtc { get; init; }

    public void EnsureValid()
    {
        // Every check must pass for schema 1 in the canonical Parquet format. Any failure throws
        // the same InvalidDataException, so the message does not say which field was wrong.
        if (SchemaVersion != CurrentSchemaVersion
            || !string.Equals(Format, BarArchiveFormats.CanonicalParquetV1, StringComparison.Ordinal)
            || SnapshotId == Guid.Empty
            || !LegacyMarketBarCatalogValidation.IsSafeMarket(Market)
            || !LegacyMarketBarCatalogValidation.IsSafeObjectKey(CatalogObjectKey)
            || !LegacyMarketBarCatalogValidation.IsLowerSha256(CatalogSha256)
            || !LegacyMarketBarCatalogValidation.IsUtc(ActivatedAtUtc))
        {
            throw LegacyMarketBarCatalogValidation.Invalid("current pointer is invalid");
        }
    }
}
