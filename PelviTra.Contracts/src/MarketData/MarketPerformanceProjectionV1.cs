/*
 * Holds the fixed constants of version 1 of a market-performance projection, plus pure helpers
 * that build storage keys, canonicalize symbols, choose partitions, check predecessor closes and
 * compute look-back dates. Symbols pass through NormalizeSymbol before hashing, so differently
 * cased or padded inputs share one partition. A projection id is validated before any partition
 * key is built from it.
 */
namespace PelviTra.Contracts.MarketData;

using System.Globalization;
using PelviTra.Contracts.Routing;

/// <summary>
/// Shared persisted market-performance v1 projection constants and order-independent calendar helpers.
/// </summary>
public static class MarketPerformanceProjectionV1
{
    public const int SchemaVersion = 1;
    /// <summary>
    /// Valid partitions are 0 through 7. PartitionKey rejects anything else, and ResolvePartition
    /// passes this count to the shard hasher.
    /// </summary>
    public const int PartitionCount = 8;
    public const int MaximumSymbols = 2500;
    public const int RequiredDailyHotRetentionYears = 10;
    public const string Source = "barpersistor.market_bars.final.1D";
    public const string AdjustmentMode = "unadjusted-price";
    public const string MethodologyVersion = "rolling-final-close-v1";
    public const string CurrentPointerKey = "tw:market-data:performance:v1:current";
    public const string PartitionManifestField = "__manifest";

    public static string PartitionKey(string projectionId, int partition)
    {
        ValidateProjectionId(projectionId);
        if (partition < 0 || partition >= PartitionCount)
        {
            throw new ArgumentOutOfRangeException(nameof(partition));
        }

        // Invariant formatting keeps the partition digit culture-independent. For example,
        // partition 3 ends the key with ":p:3".
        return $"tw:market-data:performance:v1:g:{projectionId}:p:{partition.ToString(CultureInfo.InvariantCulture)}";
    }

    public static string NormalizeSymbol(string symbol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        // Trimming and upper-casing come first, so " brk.b " becomes "BRK.B" and passes. "BRK B",
        // or any result longer than 64 characters, throws.
        var normalized = symbol.Trim().ToUpperInvariant();
        if (normalized.Length > 64 || normalized.Any(character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_')))
        {
            throw new ArgumentException("A canonical market-performance symbol is required.", nameof(symbol));
        }

        return normalized;
    }

    /// <summary>
    /// Because the symbol is normalized before hashing, "aapl" and " AAPL " resolve to the same
    /// partition, and an invalid symbol throws instead of being placed.
    /// </summary>
    public static int ResolvePartition(string symbol) => SymbolHasher.GetShard(NormalizeSymbol(symbol), PartitionCount);

    /// <summary>
    /// A current final bar may have no in-window predecessor, but any prior predecessor must carry a valid
    /// persisted unadjusted close. A missing reference-window close is never treated as zero return.
    /// </summary>
    public static bool IsValidPreviousFinalClose(
        DateOnly currentTradingDate,
        DateOnly? previousTradingDate,
        decimal? previousClose)
    {
        // When both the date and the close are absent, the bar has no predecessor, which is
        // accepted.
        if (!previousTradingDate.HasValue && !previousClose.HasValue)
        {
            return true;
        }

        // Otherwise both must be present, with a non-default date strictly before the current one
        // and a close above zero. A date with a null close, a close of 0m, or a same-day
        // predecessor all fail.
        return previousTradingDate is { } predecessor
            && predecessor != default
            && predecessor < currentTradingDate
            && previousClose is > 0m;
    }

    /// <summary>
    /// AddMonths clamps to the month's end, so one month back from the 31st lands on the previous
    /// month's last day. Year-to-date ignores the day and returns January 1 of the same year, and
    /// unknown periods throw.
    /// </summary>
    public static DateOnly CalculateTargetTradingDate(DateOnly asOfTradingDate, string period) => period switch
    {
        MarketPerformancePeriodsV1.OneWeek => asOfTradingDate.AddDays(-7),
        MarketPerformancePeriodsV1.OneMonth => asOfTradingDate.AddMonths(-1),
        MarketPerformancePeriodsV1.ThreeMonths => asOfTradingDate.AddMonths(-3),
        MarketPerformancePeriodsV1.SixMonths => asOfTradingDate.AddMonths(-6),
        MarketPerformancePeriodsV1.YearToDate => new DateOnly(asOfTradingDate.Year, 1, 1),
        MarketPerformancePeriodsV1.OneYear => asOfTradingDate.AddYears(-1),
        MarketPerformancePeriodsV1.ThreeYears => asOfTradingDate.AddYears(-3),
        MarketPerformancePeriodsV1.FiveYears => asOfTradingDate.AddYears(-5),
        _ => throw new ArgumentOutOfRangeException(nameof(period), period, "A canonical market-performance period is required."),
    };

    public static void ValidateProjectionId(string projectionId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(projectionId);
        // The id must be exactly 32 characters, each 0-9 or a-f. Upper-case hex letters are
        // rejected even though they are valid hex.
        if (projectionId.Length != 32 || projectionId.Any(character =>
                !char.IsAsciiHexDigit(character) || char.IsAsciiLetterUpper(character)))
        {
            throw new ArgumentException(
                "A projection id must be a lower-case 32-character hexadecimal value.",
                nameof(projectionId));
        }
    }
}
