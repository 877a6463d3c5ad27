using PelviTra.Contracts.Routing;

namespace PelviTra.Contracts.Caching;

/// <summary>
/// Deterministic Redis / object-store key builders for the per-symbol OHLC archive.
/// These are pure string functions.
/// </summary>
public static class SymbolBarArchiveKeys
{
    public const string DefaultPrefix = "bars";
    public const int MaximumRowsPerObject = 540000;

    /// <summary>Canonical object-store prefix for one market venue.</summary>
    public static string ObjectPrefixFor(PelviTra.Contracts.Primitives.MarketCode venue, string basePrefix = DefaultPrefix)
        => VenueResourceNames.ObjectPrefix(basePrefix, venue);

    /// <summary>Canonical Redis-key prefix for one market venue.</summary>
    public static string MarkerPrefixFor(PelviTra.Contracts.Primitives.MarketCode venue, string basePrefix = DefaultPrefix)
        => VenueResourceNames.RedisKey(basePrefix, venue);

    // Archive watermark key for one timeframe.
    public static string Watermark(string prefix, string timeframe) => prefix + ":archive:watermark:" + timeframe;

    // Marker key recording that the archive for one timeframe has been seeded.
    public static string Seeded(string prefix, string timeframe) => prefix + ":archive:seeded:" + timeframe;

    // Key recording how far the archive for one timeframe has been written.
    public static string ArchivedThrough(string prefix, string timeframe) => prefix + ":archive:through:" + timeframe;

    // Lease key for one archive writer, scoped to venue, period and symbol.
    public static string WriterLease(PelviTra.Contracts.Primitives.MarketCode venue, string period, string symbol)
        => $"archive-writer:{VenueResourceNames.VenueCode(venue)}:{period}:{symbol}";

    /// <summary>Archive retention key for one timeframe.</summary>
    public static string Retention(string prefix, string timeframe) => prefix + ":archive:retention:" + timeframe;

    /// <summary>First day, in UTC, of the month after the same month <paramref name="retentionYears"/> years ago.</summary>
    public static DateTime RetentionCutoffUtc(DateTimeOffset nowUtc, int retentionYears)
    {
        // Only an offset of exactly zero is accepted, so a local time cannot be read as UTC by
        // accident.
        if (nowUtc.Offset != TimeSpan.Zero)
            throw new ArgumentOutOfRangeException(nameof(nowUtc));
        // Zero or negative retention is rejected, so the cut-off is always at least a year back.
        if (retentionYears < 1)
            throw new ArgumentOutOfRangeException(nameof(retentionYears));
        var current = nowUtc.UtcDateTime;
        // Only year and month are kept, so a leap-day clamp by AddYears cannot shift the result.
        // Example: any day in March of year Y with 2 years gives April 1 of Y-2 at midnight UTC.
        var retainedBaseMonth = current.AddYears(-retentionYears);
        return new DateTime(retainedBaseMonth.Year, retainedBaseMonth.Month, 1, 0, 0, 0,
            DateTimeKind.Utc).AddMonths(1);
    }
}
