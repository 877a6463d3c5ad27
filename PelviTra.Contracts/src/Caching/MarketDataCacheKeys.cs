using System.Security.Cryptography;
using System.Text.Json;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Caching;

/// <summary>
/// Deterministic Redis key and field builders for live, hot-projection and final-bar market data.
/// </summary>
public static class MarketDataCacheKeys
{
    /// <summary>
    /// Active-bar fields always contain a segment name and ':', so this field can never collide
    /// with an ActiveDailyBarField.
    /// </summary>
    public const string ActiveDailyBarCheckpointField = "__checkpoint";
    public const string DailyPriceLimits = "tw:price-limits:1D";

    public const string StockSessionSummaries = "tw:bist:stock-session-summary:v1";

    /// <summary>IdealWorker's OHLC staging key for one symbol and canonical timeframe.</summary>
    public static string IdealWorkerOhlcStaging(string symbol, string timeframe)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("An IdealWorker staging symbol is required.", nameof(symbol));
        // The key uses the parsed code rather than the caller's text, so the suffix is always the
        // canonical form Timeframe produces.
        if (!Primitives.Timeframe.TryParse(timeframe, out var parsedTimeframe))
            throw new ArgumentException("A canonical IdealWorker staging timeframe is required.", nameof(timeframe));
        // Trimming and invariant upper-casing make " btcusdt" and "BTCUSDT" resolve to the same
        // key.
        return "tw:ideal-worker:staging:ohlc:" + symbol.Trim().ToUpperInvariant()
               + ":" + parsedTimeframe.Code;
    }

    /// <summary>CandleData hot projection generation key for one symbol and canonical timeframe.</summary>
    public static string HotOhlcProjectionGeneration(string symbol, string timeframe)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("A hot projection symbol is required.", nameof(symbol));
        if (!Primitives.Timeframe.TryParse(timeframe, out var parsedTimeframe))
            throw new ArgumentException("A canonical hot projection timeframe is required.", nameof(timeframe));
        return "tw:candledata:redis:hot-projection-generation:" + symbol.Trim().ToUpperInvariant() + ":" + parsedTimeframe.Code;
    }

    /// <summary>Attestation key corresponding to <see cref="HotOhlcProjectionGeneration"/>; the symbol must not
    /// contain ':', whitespace or control characters.</summary>
    public static string HotOhlcProjectionAttestation(string symbol, string timeframe)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("A hot projection symbol is required.", nameof(symbol));
        if (!Primitives.Timeframe.TryParse(timeframe, out var parsedTimeframe))
            throw new ArgumentException("A canonical hot projection timeframe is required.", nameof(timeframe));
        var safeSymbol = symbol.Trim().ToUpperInvariant();
        // Checked after trimming, so only inner characters count. A ':' would add a key segment
        // and shift the suffix that HotOhlcProjectionMerkleTree slices off.
        if (safeSymbol.Contains(':', StringComparison.Ordinal) || safeSymbol.Any(character =>
                char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException("A safe hot projection symbol is required.", nameof(symbol));
        }
        return "tw:candledata:redis:hot-projection-attestation:" + safeSymbol + ":" + parsedTimeframe.Code;
    }

    /// <summary>Merkle tree key sharing the attestation key's symbol and timeframe suffix.</summary>
    public static string HotOhlcProjectionMerkleTree(string symbol, string timeframe)
    {
        // Reuses the attestation validation, so the Merkle key accepts exactly the same symbols
        // and timeframes.
        var attestation = HotOhlcProjectionAttestation(symbol, timeframe);
        // Must stay identical to the attestation prefix above, or the slice cuts the wrong
        // characters. Example: "...hot-projection-attestation:BTCUSDT:1m" becomes
        // "tw:candledata:redis:hot-projection-merkle:BTCUSDT:1m".
        const string prefix = "tw:candledata:redis:hot-projection-attestation:";
        return "tw:candledata:redis:hot-projection-merkle:" + attestation[prefix.Length..];
    }

    /// <summary>FX/gold OHLC projection key for one symbol and canonical timeframe.</summary>
    public static string FxGoldOhlcProjection(string symbol, string timeframe)
    {
        if (string.IsNullOrWhiteSpace(symbol))
            throw new ArgumentException("An FX/gold projection symbol is required.", nameof(symbol));
        if (!Primitives.Timeframe.TryParse(timeframe, out var parsedTimeframe))
            throw new ArgumentException("A canonical FX/gold projection timeframe is required.", nameof(timeframe));
        return "tw:fxgold:ohlc:" + symbol.Trim().ToUpperInvariant() + ":" + parsedTimeframe.Code;
    }

    /// <summary>Venue-qualified Redis key under the given OHLC prefix.
    /// <paramref name="ohlcPrefix"/> is the configured physical OHLC root.</summary>
    public static string BootstrapViewPrefixForVenue(string ohlcPrefix, MarketCode venue)
    {
        if (string.IsNullOrWhiteSpace(ohlcPrefix))
            throw new ArgumentException("An OHLC key prefix is required.", nameof(ohlcPrefix));
        // Only the prefix is checked here; the venue is passed straight to VenueResourceNames.
        return Routing.VenueResourceNames.RedisKey(ohlcPrefix, venue);
    }

    /// <summary>Final-bar bootstrap key under the given OHLC prefix.</summary>
    public static string LatestFinalBarBootstrap(string ohlcPrefix)
    {
        if (string.IsNullOrWhiteSpace(ohlcPrefix)) throw new ArgumentException("An OHLC key prefix is required.", nameof(ohlcPrefix));
        // Only the prefix is trimmed; the suffix is fixed, so one bootstrap key exists per prefix.
        return ohlcPrefix.Trim() + ":final-bootstrap";
    }

    public static string LatestFinalBarV2ViewPrefix(string ohlcPrefix)
    {
        if (string.IsNullOrWhiteSpace(ohlcPrefix)) throw new ArgumentException("An OHLC key prefix is required.", nameof(ohlcPrefix));
        return ohlcPrefix.Trim() + ":latest-final-v2";
    }

    /// <summary>One numbered partition container for latest final bars.</summary>
    public static string LatestFinalBarPartition(string ohlcPrefix, int partition)
    {
        if (string.IsNullOrWhiteSpace(ohlcPrefix)) throw new ArgumentException("An OHLC key prefix is required.", nameof(ohlcPrefix));
        // Zero is allowed and no upper bound is enforced here, so the caller owns the partition
        // count.
        if (partition < 0) throw new ArgumentOutOfRangeException(nameof(partition));
        return $"{ohlcPrefix.Trim()}:final:partition:{partition}";
    }

    /// <summary>Field format: {segment}:{SYMBOL}:{timeframe}, e.g. cryptospot:BTCUSDT:1m.</summary>
    public static string LatestFinalBarField(MarketSegmentCode segment, string symbol, Timeframe timeframe)
    {
        if (string.IsNullOrWhiteSpace(symbol)) throw new ArgumentException("A final-bar symbol is required.", nameof(symbol));
        // The segment name comes from CanonicalSegmentName, which throws for any segment it does
        // not list.
        return $"{CanonicalSegmentName(segment)}:{symbol.Trim().ToUpperInvariant()}:{timeframe.Code}";
    }

    /// <summary>One numbered partition container for daily bars under construction.</summary>
    public static string ActiveDailyBarPartition(string ohlcPrefix, int partition)
    {
        if (string.IsNullOrWhiteSpace(ohlcPrefix)) throw new ArgumentException("An OHLC key prefix is required.", nameof(ohlcPrefix));
        if (partition < 0) throw new ArgumentOutOfRangeException(nameof(partition));
        // The "active:1D" segment keeps these containers apart from the final-bar partitions under
        // the same prefix.
        return $"{ohlcPrefix.Trim()}:active:1D:partition:{partition}";
    }

    /// <summary>Constructing 1D field keyed only by segment and symbol, never by target timeframe.</summary>
    public static string ActiveDailyBarField(MarketSegmentCode segment, string symbol)
    {
        // A symbol has at most one constructing daily bar per segment, whatever timeframes are
        // later derived from it.
        if (string.IsNullOrWhiteSpace(symbol)) throw new ArgumentException("An active-bar symbol is required.", nameof(symbol));
        // Segment names are written into stored keys, so renaming one in CanonicalSegmentName
        // orphans existing fields.
        return CanonicalSegmentName(segment) + ":" + symbol.Trim().ToUpperInvariant();
    }

    /// <summary>Lower-case segment name used inside cache keys and fields.</summary>
    public static string CanonicalSegmentName(MarketSegmentCode segment) => segment switch
    {
        MarketSegmentCode.Equity => "equity",
        MarketSegmentCode.Index => "index",
        MarketSegmentCode.Derivatives => "derivatives",
        MarketSegmentCode.Other => "other",
        MarketSegmentCode.CryptoSpot => "cryptospot",
        _ => throw new InvalidOperationException($"A canonical cache segment is required; received {segment}.")
    };
}
