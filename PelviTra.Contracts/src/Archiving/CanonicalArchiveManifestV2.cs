using System.Security.Cryptography;
using System.Text;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

/// <summary>One exact market-stream row participating in a canonical Parquet generation.</summary>
public sealed record CanonicalArchiveSymbolV2
{
    /// <summary>
    /// The empty default fails IsSafeSymbol, so an unset symbol is rejected by Normalize.
    /// </summary>
    public string Symbol { get; init; } = string.Empty;
    public MarketCode Market { get; init; }
    public MarketSegmentCode Segment { get; init; }
}

/// <summary>Deterministic symbol-set validation and fingerprinting.</summary>
public static class CanonicalArchiveSymbolCatalog
{
    public const int MaximumSymbols = 50000;

    public static IReadOnlyList<CanonicalArchiveSymbolV2> Normalize(IEnumerable<CanonicalArchiveSymbolV2> symbols,
        MarketCode expectedMarket)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        // Symbols are upper-cased before lookup, so duplicates differing only in case or padding
        // meet in one entry.
        var byNormalizedSymbol = new Dictionary<string, CanonicalArchiveSymbolV2>(StringComparer.OrdinalIgnoreCase);
        // Enumerate the source once so an IEnumerable with a yield-return block is not re-entered.
        foreach (var item in symbols)
        {
            if (item is null) throw CanonicalArchiveCatalogValidation.Invalid("symbol identity cannot be null");
            var symbol = item.Symbol.Trim().ToUpperInvariant();
            // Every entry must belong to expectedMarket. Zero and undefined enum values are
            // rejected, and the segment must fit the market.
            if (!IsSafeSymbol(symbol) || item.Market != expectedMarket || item.Market == 0
                || !Enum.IsDefined(item.Market) || item.Segment == 0 || !Enum.IsDefined(item.Segment)
                || !IsSegmentCompatible(item.Market, item.Segment))
            {
                throw CanonicalArchiveCatalogValidation.Invalid("symbol identity is invalid");
            }
            var normalized = item with { Symbol = symbol };
            // A repeat with the same market and segment is merged. A repeat with a different
            // identity throws rather than picking one.
            if (byNormalizedSymbol.TryGetValue(symbol, out var existing))
            {
                if (existing.Market != normalized.Market || existing.Segment != normalized.Segment)
                    throw CanonicalArchiveCatalogValidation.Invalid("symbol '" + symbol + "' has ambiguous identities");
            }
            byNormalizedSymbol[symbol] = normalized;
            // Only distinct symbols count toward the limit. Checking inside the loop stops
            // enumerating an oversized source early.
            if (byNormalizedSymbol.Count > MaximumSymbols)
                throw CanonicalArchiveCatalogValidation.Invalid("symbol catalog exceeded its hard entry budget");
        }
        // Ordinal order makes the result independent of input order, which CalculateSha256 relies
        // on.
        return byNormalizedSymbol.Values.OrderBy(item => item.Symbol, StringComparer.Ordinal).ToArray();
    }

    /// <summary>Fingerprint over the canonical ordered catalogue records, independent of source enumeration.</summary>
    public static string CalculateSha256(IEnumerable<CanonicalArchiveSymbolV2> symbols, MarketCode expectedMarket)
    {
        var normalized = Normalize(symbols, expectedMarket);
        // One "SYMBOL|market|segment" line per entry, e.g. "BTCUSDT|binancetr|cryptospot", joined by
        // '\n' with no trailing newline. Safe symbols cannot contain '|' or '\n', so the lines
        // stay unambiguous. Renaming an enum member changes every hash.
        var canonical = string.Join('\n', normalized.Select(item =>
            $"{item.Symbol}|{item.Market.ToString().ToLowerInvariant()}|{item.Segment.ToString().ToLowerInvariant()}"));
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical));
        // Yields 64 lower-case hex characters.
        return Convert.ToHexString(bytes).ToLowerInvariant();
    }

    /// <summary>
    /// Allows 1 to 64 ASCII letters, digits, '-', '.' or '_'. ':' and whitespace are excluded, so a
    /// symbol stays a single key segment.
    /// </summary>
    public static bool IsSafeSymbol(string value) => !string.IsNullOrWhiteSpace(value)
        && value.Length <= 64
        && value.All(character => char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '_');

    /// <summary>
    /// Bist accepts the four exchange segments, and BinanceTr and OkxTr only CryptoSpot. Any other
    /// market is rejected.
    /// </summary>
    private static bool IsSegmentCompatible(MarketCode market, MarketSegmentCode segment) => market switch
    {
        MarketCode.Bist => segment is MarketSegmentCode.Equity or MarketSegmentCode.Index
            or MarketSegmentCode.Derivatives or MarketSegmentCode.Other,
        MarketCode.BinanceTr or MarketCode.OkxTr => segment is MarketSegmentCode.CryptoSpot,
        _ => false
    };
}

/// <summary>Immutable object metadata plus its canonical symbol catalogue.</summary>
public sealed record CanonicalArchiveObjectV2
{
    public Guid GenerationId { get; init; }
    public int SymbolBucket { get; init; }
    public string ObjectKey { get; init; } = string.Empty;
    public string ParquetSha256 { get; init; } = string.Empty;
    public long SizeBytes { get; init; }
    public long RowCount { get; init; }
    public DateTimeOffset MinOpenTimeUtc { get; init; }
    public DateTimeOffset MaxCloseTimeUtc { get; init; }
    public int MaxRevision { get; init; }
    public IReadOnlyList<CanonicalArchiveSymbolV2> Symbols { get; init; } = Array.Empty<CanonicalArchiveSymbolV2>();
}
