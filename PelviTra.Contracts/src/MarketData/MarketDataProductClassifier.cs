/*
 * Maps a market symbol to a product segment and works out which permission segments unlock it.
 * Every public method normalizes first: it trims and upper-cases, keeps the text after the last
 * colon, and cuts at the first dot. Classify tests for crypto first, then derivative prefixes,
 * then index symbols, and treats everything else as Pay. RequiredPermissionSegments and
 * IsAllowedByPermissions build on Classify, and crypto symbols need no entitlement at all.
 */
namespace PelviTra.Contracts.MarketData;

public static class MarketDataProductClassifier
{
    /// <summary>
    /// These shared static arrays go back to callers as IReadOnlyList, so each call returns the
    /// same instance for a given segment.
    /// </summary>
    private static readonly MarketDataProductSegment[] PayRequirement = { MarketDataProductSegment.Pay };
    /// <summary>
    /// Entries are compared ordinally after normalization. They count as Index even though they
    /// lack the 'X' prefix.
    /// </summary>
    private static readonly HashSet<string> NonPrefixedIndexSymbols = new(StringComparer.Ordinal)
    {
        "AKBYS", "AKDOS", "AKSTS", "GBNIE", "HALKS", "ISIST", "ISKDN", "OSD25",
        "QNBTE", "YAPKS", "ZPYTI", "ZPYTI_CFCPTLUS", "ZREBD"
    };
    private static readonly MarketDataProductSegment[] ViopRequirement =
    {
        MarketDataProductSegment.Viop
    };
    private static readonly MarketDataProductSegment[] IndexRequirement =
    {
        MarketDataProductSegment.Index
    };
    private static readonly MarketDataProductSegment[] PayOrIndexRequirement =
    {
        MarketDataProductSegment.Index,
        MarketDataProductSegment.Pay
    };
    private static readonly MarketDataProductSegment[] CryptoRequirement =
    {
        MarketDataProductSegment.Crypto
    };

    public static MarketDataProductSegment Classify(string symbol)
    {
        var upper = Normalize(symbol);
        // The crypto test runs first, so a symbol it accepts is Crypto even if it also starts with
        // "F_" or 'X'.
        if (CryptoSymbolNamespace.IsCryptoSymbol(upper))
            return MarketDataProductSegment.Crypto;

        if (upper.StartsWith("F_", StringComparison.Ordinal)
            || upper.StartsWith("O_", StringComparison.Ordinal)
            || upper.StartsWith("VIP-", StringComparison.Ordinal)
            || upper.StartsWith("TM_F_", StringComparison.Ordinal)
            || upper.StartsWith("TM_O_", StringComparison.Ordinal))
        {
            return MarketDataProductSegment.Viop;
        }

        // Any symbol starting with 'X' is Index, for example "XU100".
        if (upper.StartsWith('X') || NonPrefixedIndexSymbols.Contains(upper))
            return MarketDataProductSegment.Index;

        return MarketDataProductSegment.Pay;
    }

    public static bool IsDailyOhlcPayProjectionSymbol(string symbol)
    {
        var upper = Normalize(symbol);
        // An empty or null symbol normalizes to "", which Classify would label Pay unless the
        // crypto test accepts it, so the length guard is what excludes it here.
        return upper.Length > 0
               && !upper.StartsWith('X')
               && Classify(upper) == MarketDataProductSegment.Pay;
    }

    /// <summary>
    /// For example, "XU100" yields [Index, Pay] and "XU050" yields [Index]. Unmatched symbols fall
    /// through to Pay.
    /// </summary>
    public static IReadOnlyList<MarketDataProductSegment> RequiredPermissionSegments(string symbol)
        => Normalize(symbol) switch
        {
            var upper when Classify(upper) == MarketDataProductSegment.Viop => ViopRequirement,
            var upper when Classify(upper) == MarketDataProductSegment.Index
                => IsPayLicensedIndexSymbol(upper) ? PayOrIndexRequirement : IndexRequirement,
            var upper when Classify(upper) == MarketDataProductSegment.Crypto => CryptoRequirement,
            _ => PayRequirement
        };

    public static bool RequiresEntitlement(string symbol)
        => Classify(symbol) != MarketDataProductSegment.Crypto;

    public static bool IsPayLicensedIndexSymbol(string symbol)
    {
        var upper = Normalize(symbol);
        return upper is "XU030" or "XU100";
    }

    public static bool IsAllowedByPermissions(
        string symbol,
        Func<MarketDataProductSegment, bool> hasPermission)
    {
        // The delegate check comes first, so a null delegate throws even for crypto symbols, which
        // would otherwise never consult it.
        ArgumentNullException.ThrowIfNull(hasPermission);

        // Crypto short-circuits to true without calling hasPermission. Otherwise one granted
        // segment out of the required list is enough.
        return !RequiresEntitlement(symbol)
               || RequiredPermissionSegments(symbol).Any(hasPermission);
    }

    private static string Normalize(string symbol)
    {
        var upper = (symbol ?? string.Empty).Trim().ToUpperInvariant();
        var separator = upper.LastIndexOf(':');
        // The prefix is dropped only when text follows the colon, so "ABC:" stays "ABC:" while
        // "NS:ABC" becomes "ABC".
        if (separator >= 0 && separator < upper.Length - 1)
            upper = upper[(separator + 1)..];

        // PelviTra local equity symbols and transport suffixes (for example
        // THYAO and THYAO.E) describe the same PAY entitlement segment.
        var suffix = upper.IndexOf('.');
        // A dot at index 0 leaves the string whole, so ".E" stays ".E".
        return suffix <= 0 ? upper : upper[..suffix];
    }
}
