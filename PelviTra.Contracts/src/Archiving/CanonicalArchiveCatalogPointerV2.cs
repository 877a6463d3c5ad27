/*
 * Holds the small record that names the active catalogue object for one market and timeframe, with
 * its SHA-256 digest and activation time. EnsureValid checks every field at once and throws an
 * InvalidDataException from the shared validation helper if any field breaks its rule.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

/// <summary>Small immutable pointer from the canonical tuple to manifest V3.</summary>
public sealed record CanonicalArchiveCatalogPointerV2
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// This is the pointer's own schema version, separate from the catalogue's, so both can change
    /// independently.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Format { get; init; } = BarArchiveFormats.CanonicalEventParquetV2;
    public Guid GenerationId { get; init; }
    public MarketCode Market { get; init; }
    public string Timeframe { get; init; } = string.Empty;
    public string CatalogObjectKey { get; init; } = string.Empty;
    public string CatalogSha256 { get; init; } = string.Empty;
    public DateTimeOffset ActivatedAtUtc { get; init; }

    public void EnsureValid()
    {
        // Market 0 is rejected even when the enum defines it; ActivatedAtUtc must be non-default
        // with a zero offset, so a local-time value fails.
        if (SchemaVersion != CurrentSchemaVersion
            || !string.Equals(
                Format,
                BarArchiveFormats.CanonicalEventParquetV2,
                StringComparison.Ordinal)
            || GenerationId == Guid.Empty
            || Market is 0 || !Enum.IsDefined(Market)
            || !Primitives.Timeframe.TryParse(Timeframe, out _)
            || !CanonicalArchiveCatalogValidation.IsSafeObjectKey(CatalogObjectKey)
            || !CanonicalArchiveCatalogValidation.IsLowerSha256(CatalogSha256)
            || ActivatedAtUtc.Offset != TimeSpan.Zero
            || ActivatedAtUtc == default)
        {
            throw CanonicalArchiveCatalogValidation.Invalid("current catalog pointer is invalid");
        }
    }
}
