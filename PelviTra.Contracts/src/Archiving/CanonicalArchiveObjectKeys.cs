/*
 * Builds the object-key strings for one archive tree, all rooted at prefix/market/timeframe. One
 * method each covers data files, per-date manifests, catalogue generations and the current
 * catalogue pointer. The staging copy of the pointer sits under prefix/.staging instead. Every
 * builder first runs the private helpers, which validate and normalise the prefix, market and
 * timeframe and throw ArgumentException or ArgumentOutOfRangeException on bad input. Generation
 * ids use the "N" format, which gives 32 hex digits without hyphens.
 */
using System.Globalization;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

/// <summary>Builds the immutable, path-safe S3/MinIO key tree for one generation.</summary>
public static class CanonicalArchiveObjectKeys
{
    /// <summary>
    /// Example: prefix "archive/", date 2024-03-05 and bucket 7 give
    /// ".../2024/03/05/bucket-07/generation-&lt;32 hex&gt;.parquet"; bucket 123 gives "bucket-123"
    /// because D2 only pads.
    /// </summary>
    public static string DataObject(
        string prefix,
        MarketCode market,
        string timeframe,
        DateOnly tradingDate,
        int symbolBucket,
        Guid generationId)
    {
        if (symbolBucket < 0)
            throw new ArgumentOutOfRangeException(nameof(symbolBucket));

        if (tradingDate == default)
            throw new ArgumentOutOfRangeException(nameof(tradingDate));

        if (generationId == Guid.Empty)
            throw new ArgumentOutOfRangeException(nameof(generationId));

        return
            $"{NormalizePrefix(prefix)}/{MarketSegment(market)}/{TimeframeSegment(timeframe)}/" +
            $"{tradingDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}/" +
            $"bucket-{symbolBucket.ToString("D2", CultureInfo.InvariantCulture)}/" +
            $"generation-{generationId.ToString("N", CultureInfo.InvariantCulture)}.parquet";
    }

    public static string PartitionManifest(
        string prefix,
        MarketCode market,
        string timeframe,
        DateOnly tradingDate,
        Guid generationId)
    {
        return
            $"{NormalizePrefix(prefix)}/{MarketSegment(market)}/{TimeframeSegment(timeframe)}/" +
            $"{tradingDate.ToString("yyyy/MM/dd", CultureInfo.InvariantCulture)}/" +
            $"manifest-{generationId.ToString("N", CultureInfo.InvariantCulture)}.json";
    }

    public static string CatalogGeneration(
        string prefix,
        MarketCode market,
        string timeframe,
        Guid generationId)
    {
        return
            $"{NormalizePrefix(prefix)}/{MarketSegment(market)}/{TimeframeSegment(timeframe)}/" +
            $"catalog/generation-{generationId.ToString("N", CultureInfo.InvariantCulture)}.json";
    }

    public static string CurrentCatalog(
        string prefix,
        MarketCode market,
        string timeframe)
    {
        return
            $"{NormalizePrefix(prefix)}/{MarketSegment(market)}/{TimeframeSegment(timeframe)}/" +
            "catalog/current.json";
    }

    /// <summary>
    /// The generation id in the name gives each generation its own staging key.
    /// </summary>
    public static string CurrentCatalogStaging(
        string prefix,
        MarketCode market,
        string timeframe,
        Guid generationId)
    {
        return
            $"{NormalizePrefix(prefix)}/.staging/{MarketSegment(market)}/{TimeframeSegment(timeframe)}/" +
            $"current-{generationId.ToString("N", CultureInfo.InvariantCulture)}.json";
    }

    /// <summary>
    /// Leading and trailing whitespace and trailing slashes are removed, so "archive/" becomes
    /// "archive". Null or blank input fails. The result must be a single segment, so "a/b", "." and
    /// ".." are rejected.
    /// </summary>
    private static string NormalizePrefix(string? prefix)
    {
        var normalized = (prefix ?? string.Empty).Trim().TrimEnd('/');
        if (!CanonicalArchiveCatalogValidation.IsSafeObjectKey(normalized)
            || normalized.Contains('/', StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Archive catalog prefix must be one safe object-key segment.",
                nameof(prefix));
        }

        return normalized;
    }

    private static string MarketSegment(MarketCode market)
    {
        if (market is 0 || !Enum.IsDefined(market))
            throw new ArgumentOutOfRangeException(nameof(market));

        // The segment is the enum member name in lowercase invariant form.
        return market.ToString().ToLowerInvariant();
    }

    private static string TimeframeSegment(string? timeframe)
    {
        // The segment is the parsed definition's Code rather than the raw input, so differently
        // spelled inputs that parse to the same definition give the same key.
        if (!Primitives.Timeframe.TryParse(timeframe, out var definition))
            throw new ArgumentException("Unsupported timeframe.", nameof(timeframe));

        return definition!.Code;
    }
}
