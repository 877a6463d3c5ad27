/*
 * Builds and recognizes exchange-qualified crypto symbols such as OKXTR_BTCUSDT. All recognition
 * goes through TryMatchPrefix, which trims the input, tries the fixed exchange codes
 * case-insensitively and requires the separator followed by at least one pair character.
 * IsCryptoSymbol, TryParse and TryParseMarket all reuse that match. Market codes are mapped to and
 * from prefixes through RoutingKeys.MarketSegment.
 */
using PelviTra.Contracts.Primitives;
using PelviTra.Contracts.Routing;

namespace PelviTra.Contracts.MarketData;

/// <summary>
/// Kripto sembol ad uzayı: semboller `{BORSA}_{PARITE}` biçimindedir
/// (ör. OKXTR_BTCUSDT).
/// </summary>
public static class CryptoSymbolNamespace
{
    /// <summary>Tanınan borsa kodları.</summary>
    private static readonly string[] ExchangeCodes = ["OKXTR", "BINANCETR"];

    /// <summary>Geçerli sembol ön-ekleri ({BORSA}_).</summary>
    public static IReadOnlyList<string> SymbolPrefixes { get; } =
        ExchangeCodes.Select(code => $"{code}{Separator}").ToArray();

    /// <summary>
    /// Built once at type initialization, and indexed case-insensitively by market segment.
    /// TryParseMarket succeeds only for a venue whose segment equals one of the exchange codes.
    /// </summary>
    private static readonly Dictionary<string, MarketCode> MarketsByVenue = BuildMarketsByVenue();

    public const char Separator = '_';

    /// <summary>Borsa + parite'den tam sembol: "OKXTR_BTCUSDT".</summary>
    public static string Build(string exchangeCode, string instrumentId)
    {
        if (string.IsNullOrWhiteSpace(exchangeCode))
            throw new ArgumentException("Borsa kodu zorunludur.", nameof(exchangeCode));
        if (string.IsNullOrWhiteSpace(instrumentId))
            throw new ArgumentException("Parite adı zorunludur.", nameof(instrumentId));
        // For example, ("  okxtr ", "btcusdt") gives "OKXTR_BTCUSDT". The exchange code is not
        // checked against the known list, so the result may fail IsCryptoSymbol.
        return $"{exchangeCode.Trim().ToUpperInvariant()}{Separator}{instrumentId.Trim().ToUpperInvariant()}";
    }

    /// <summary>Sembolün kripto ad uzayına ait olup olmadığı (ön-ek + Separator eşleşmesi).</summary>
    public static bool IsCryptoSymbol(string symbol)
        => TryMatchPrefix(symbol, out _, out _);

    /// <summary>MarketCode'dan ön-ek türetir.</summary>
    public static bool TryGetSymbolPrefix(MarketCode market, out string prefix)
    {
        prefix = string.Empty;
        if (market == MarketCode.Unknown) return false;
        var candidate = $"{RoutingKeys.MarketSegment(market).ToUpperInvariant()}{Separator}";
        // The comparison is ordinal, so the segment must equal a known code once upper-cased, with
        // no other variation allowed.
        if (!SymbolPrefixes.Contains(candidate, StringComparer.Ordinal)) return false;
        prefix = candidate;
        return true;
    }

    /// <summary>"OKXTR_BTCUSDT" → ("OKXTR", "BTCUSDT"). Bilinmeyen ön-ek → false.</summary>
    public static bool TryParse(string symbol, out string exchangeCode, out string instrumentId)
    {
        instrumentId = string.Empty;
        if (!TryMatchPrefix(symbol, out exchangeCode, out var instrument))
            return false;
        // The exchange code comes back in the list's own casing, so "okxtr_btcusdt" gives
        // ("OKXTR", "BTCUSDT").
        instrumentId = instrument.ToString().ToUpperInvariant();
        return true;
    }

    private static Dictionary<string, MarketCode> BuildMarketsByVenue()
    {
        var result = new Dictionary<string, MarketCode>(StringComparer.OrdinalIgnoreCase);
        foreach (var market in Enum.GetValues<MarketCode>())
        {
            if (market == MarketCode.Unknown)
                continue;
            // If two markets share a segment, the later enum value overwrites the earlier one.
            result[RoutingKeys.MarketSegment(market)] = market;
        }

        return result;
    }

    /// <summary>
    /// Sembolün borsa ön-ekinden MarketCode; bilinmeyen → Unknown.
    /// </summary>
    public static bool TryParseMarket(string symbol, out MarketCode market)
    {
        market = MarketCode.Unknown;
        // When no prefix matches, the && short-circuits and market stays Unknown.
        return TryMatchPrefix(symbol, out var venue, out _) && MarketsByVenue.TryGetValue(venue, out market);
    }

    private static bool TryMatchPrefix(string symbol, out string exchangeCode,
        out ReadOnlySpan<char> instrument)
    {
        exchangeCode = string.Empty;
        instrument = default;
        if (string.IsNullOrWhiteSpace(symbol))
            return false;

        ReadOnlySpan<char> span = symbol.AsSpan().Trim();
        foreach (var code in ExchangeCodes)
        {
            // The strict length check rejects a bare prefix. "OKXTR_" (6 characters) fails, while
            // "OKXTR_B" (7 characters) passes.
            if (span.Length > code.Length + 1
                && span.StartsWith(code.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && span[code.Length] == Separator)
            {
                exchangeCode = code;
                instrument = span[(code.Length + 1)..];
                return true;
            }
        }
        return false;
    }
}
