/*
 * Builds the storage object keys for a market's legacy bar catalog: per-day partition manifests,
 * hash-named catalog files, the live current.json pointer and a staging copy of that pointer. Each
 * builder first runs ValidateIdentity, so a bad prefix or market throws ArgumentException before
 * any key text is formed.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

public static class LegacyMarketBarCatalogObjectKeys
{
    public static string PartitionManifest(
        string prefix,
        string market,
        string timeframe,
        DateOnly tradingDate,
        string manifestSha256)
    {
        ValidateIdentity(prefix, market);
        // The key uses the parsed timeframe's Code rather than the caller's text, and a default
        // trading date or a hash that is not lowercase hex fails here.
        if (!Timeframe.TryParse(timeframe, out var parsedTimeframe)
            || tradingDate == default
            || !LegacyMarketBarCatalogValidation.IsLowerSha256(manifestSha256))
        {
            throw new ArgumentException("Legacy catalog partition key identity is invalid.");
        }

        // Month and day are zero-padded, so month 3 and day 5 become month=03/day=05.
        return $"{prefix}/market={market}/timeframe={parsedTimeframe.Code}/"
            + $"year={tradingDate.Year:0000}/month={tradingDate.Month:00}/"
            + $"day={tradingDate.Day:00}/manifest-{manifestSha256}.json";
    }

    public static string Catalog(string prefix, string market, string catalogSha256)
    {
        ValidateIdentity(prefix, market);
        if (!LegacyMarketBarCatalogValidation.IsLowerSha256(catalogSha256))
        {
            throw new ArgumentException("A lowercase SHA-256 is required.");
        }

        return $"{prefix}/market={market}/catalog/catalog-{catalogSha256}.json";
    }

    public static string Current(string prefix, string market)
    {
        ValidateIdentity(prefix, market);
        return $"{prefix}/market={market}/catalog/current.json";
    }

    public static string CurrentStaging(string prefix, string market, Guid snapshotId)
    {
        ValidateIdentity(prefix, market);
        if (snapshotId == Guid.Empty)
        {
            throw new ArgumentOutOfRangeException(nameof(snapshotId));
        }

        // Staging keys sit under prefix/.staging, outside the market tree, and the N format writes
        // the snapshot id as 32 hex digits without hyphens.
        return $"{prefix}/.staging/market={market}/current-{snapshotId:N}.json";
    }

    /// <summary>
    /// The prefix must be one safe segment, so it can never contain a slash.
    /// </summary>
    private static void ValidateIdentity(string prefix, string market)
    {
        if (!LegacyMarketBarCatalogValidation.IsSafeSegment(prefix)
            || !LegacyMarketBarCatalogValidation.IsSafeMarket(market))
        {
            throw new ArgumentException("Legacy catalog prefix or market is invalid.");
        }
    }
}
