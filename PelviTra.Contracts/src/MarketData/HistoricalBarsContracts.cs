/*
 * Validates and normalizes historical bar query inputs into HistoricalBarsQueryParameters through
 * two entry points: the canonical v3 parser and a stricter legacy v2 parser. Both share symbol and
 * interval normalization and the cursor length check. A cursor is decoded only after the query has
 * been built, because decoding compares the cursor's embedded scope against that query. The cursor
 * is a base64url string that carries the query scope plus a "before" timestamp. Bar event kind
 * constants mark which kinds are authoritative.
 */
using System.Globalization;
using System.Text;

namespace PelviTra.Contracts.MarketData;

/// <summary>
/// Holds the response-size limits and the two parsers; every failure path returns false with query
/// null and a user-facing error.
/// </summary>
public static class HistoricalBarsQueryPolicy
{
    /// <summary>
    /// Maximum bars one historical HTTP response may contain. Clients continue recent-first
    /// through the opaque next cursor instead of making one unbounded response.
    /// </summary>
    public const int MaximumBarsPerResponse = 1_000;

    /// <summary>
    /// Hard limit for monthly (1M) bars per response.
    /// </summary>
    public const int MaximumMonthlyBarsPerResponse = 300;
    /// <summary>
    /// Because the default equals the maximum, a legacy daily request without limit gets 1000 bars
    /// unless the caller passes a smaller default.
    /// </summary>
    public const int DefaultBarsPerResponse = MaximumBarsPerResponse;
    /// <summary>
    /// The length is checked before any base64 work. A whitespace-only cursor skips this check and
    /// is treated as absent.
    /// </summary>
    public const int MaximumCursorLength = 512;
    /// <summary>
    /// Only IntervalCatalog uses this list, to build error text. TryNormalizeInterval decides which
    /// spellings are actually accepted.
    /// </summary>
    public static readonly IReadOnlyList<string> SupportedIntervals = Array.AsReadOnly(["1m", "3m", "5m", "15m", "30m", "60m", "240m", "1D", "1W", "1M"]);

    /// <summary>
    /// v3 API sözleşmesi. Aynı başlangıç zamanındaki farklı barlar cursor sınırında atlanmasın
    /// diye exact UTC boundary kullanılır; fromUtc inclusive, toUtc exclusive'tir.
    /// </summary>
    public static bool TryCreateCanonical(
        string symbol,
        string interval,
        DateOnly? tradingDate,
        DateOnly? fromDate,
        DateOnly? toDate,
        DateTimeOffset? fromUtc,
        DateTimeOffset? toUtc,
        int? countBack,
        int? limit,
        string? cursor,
        bool includeOpenBar,
        out HistoricalBarsQueryParameters? query,
        out string error)
    {
        // The out values are set first so every early return leaves query null.
        query = null;
        error = string.Empty;
        if (includeOpenBar)
        {
            error = "includeOpenBar desteklenmiyor; tarihsel uç yalnız kapanmış/final bar döndürür. Açık bar MarketDataHub gerçek-zamanlı ucundan alınmalıdır.";
            return false;
        }

        // On failure the helper has already written the specific error text into error.
        if (!TryNormalizeSymbolAndInterval(symbol, interval, out var normalizedSymbol, out var normalizedInterval, out error))
            return false;
        if (!string.IsNullOrWhiteSpace(cursor) && cursor.Length > MaximumCursorLength)
        {
            error = $"cursor en fazla {MaximumCursorLength} karakter olabilir.";
            return false;
        }
        // Equal bounds are rejected because the range is half-open and would select nothing.
        if (fromDate is not null && toDate is not null && toDate <= fromDate)
        {
            error = "toDate, fromDate değerinden sonra olmalıdır; tarih aralığı [fromDate, toDate) şeklindedir.";
            return false;
        }
        if (fromUtc is not null && toUtc is not null && toUtc <= fromUtc)
        {
            error = "toUtc, fromUtc değerinden sonra olmalıdır; UTC aralığı [fromUtc, toUtc) şeklindedir.";
            return false;
        }

        // Each range style counts once if any of its fields is set. For example, tradingDate plus
        // toUtc alone gives 2 and is rejected.
        var rangeSelections = (tradingDate is null ? 0 : 1) +
                              (fromDate is null && toDate is null ? 0 : 1) +
                              (fromUtc is null && toUtc is null ? 0 : 1);
        if (rangeSelections > 1)
        {
            error = "tradingDate, fromDate/toDate ve fromUtc/toUtc seçeneklerinden yalnız biri kullanılabilir.";
            return false;
        }
        // Daily, weekly and monthly bars are addressed by date ranges. Every other interval is
        // intraday.
        var isRegularSession = normalizedInterval is "1D" or "1W" or "1M";
        if (!isRegularSession && (fromDate is not null || toDate is not null))
        {
            error = "Intraday sorgularda fromDate/toDate kullanılamaz; tradingDate, UTC aralığı veya countBack kullanın.";
            return false;
        }
        if (isRegularSession && tradingDate is not null)
        {
            error = "1D/1W/1M sorgularında tradingDate kullanılamaz; tarih/UTC aralığı veya countBack kullanın.";
            return false;
        }

        // Intraday queries need some bound. Regular-session queries may omit all bounds and fall
        // back to the default count.
        if (!isRegularSession && rangeSelections == 0 && countBack is null)
        {
            error = "Intraday sorgularda tradingDate, UTC aralığı veya countBack zorunludur.";
            return false;
        }

        // countBack is the v3 field. limit is kept as a compatibility alias; either alone is
        // valid. 1M defaults to 300 bars; all other intervals default to 1000 bars.
        var requestedLimit = countBack ?? limit ?? (normalizedInterval == "1M" ? MaximumMonthlyBarsPerResponse : HistoricalBarsQueryPolicy.MaximumBarsPerResponse);
        // Each value is checked on its own. With countBack=500 and limit=1500, the limit check
        // fails even though requestedLimit is 500. countBack=0 yields requestedLimit 0 and is also
        // rejected here.
        if (countBack is < 1 or > HistoricalBarsQueryPolicy.MaximumBarsPerResponse ||
            limit is < 1 or > HistoricalBarsQueryPolicy.MaximumBarsPerResponse ||
            requestedLimit is < 1 or > HistoricalBarsQueryPolicy.MaximumBarsPerResponse)
        {
            error = $"limit/countBack 1-{HistoricalBarsQueryPolicy.MaximumBarsPerResponse} arasında olmalıdır.";
            return false;
        }
        // Monthly bars have a tighter cap. countBack=500 passes the 1000 check above but fails
        // here. The 1M default of 300 never fails.
        if (normalizedInterval == "1M" &&
            ((countBack is not null && countBack.Value > MaximumMonthlyBarsPerResponse) ||
             (limit is not null && limit.Value > MaximumMonthlyBarsPerResponse) ||
             requestedLimit > MaximumMonthlyBarsPerResponse))
        {
            error = $"monthly_limit_exceeded: 1M sorgularında limit/countBack 1-{MaximumMonthlyBarsPerResponse} arasında olmalıdır.";
            return false;
        }
        // countBack takes precedence in requestedLimit, so differing values are rejected rather
        // than letting limit be dropped silently.
        if (countBack is not null && limit is not null && countBack.Value != limit.Value)
        {
            error = "countBack ve limit birlikte gönderildiğinde aynı değerde olmalıdır.";
            return false;
        }

        // UTC bounds are stored with zero offset, and the cursor is trimmed before it is stored
        // and decoded.
        query = new HistoricalBarsQueryParameters(normalizedSymbol, normalizedInterval, tradingDate, fromDate, toDate, requestedLimit, string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim())
        {
            FromUtc = fromUtc?.ToUniversalTime(),
            ToUtc = toUtc?.ToUniversalTime(),
            CountBack = countBack,
            IncludeOpenBar = false
        };
        // Decoding needs the built query because it compares the cursor's scope fields with it. On
        // mismatch query is cleared again.
        if (query.Cursor is not null && !HistoricalBarsCursor.TryDecode(query.Cursor, query, out _))
        {
            error = "cursor geçersiz veya bu sembol/periyot/aralık sorgusuna ait değil.";
            query = null;
            return false;
        }
        return true;
    }

    /// <summary>Legacy v2 querystring parser.</summary>
    public static bool TryCreate(
        string symbol,
        string interval,
        DateOnly? tradingDate,
        DateOnly? fromDate,
        DateOnly? toDate,
        int? limit,
        string? cursor,
        out HistoricalBarsQueryParameters? query,
        out string error,
        int maximumBarsPerResponse = HistoricalBarsQueryPolicy.MaximumBarsPerResponse,
        int defaultBarsPerResponse = HistoricalBarsQueryPolicy.DefaultBarsPerResponse)
    {
        query = null;
        error = string.Empty;

        if (!TryNormalizeSymbolAndInterval(symbol, interval, out var normalizedSymbol, out var normalizedInterval, out error))
            return false;
        if (!string.IsNullOrWhiteSpace(cursor) && cursor.Length > MaximumCursorLength)
        {
            error = $"cursor en fazla {MaximumCursorLength} karakter olabilir.";
            return false;
        }

        // After 1W and 1M are rejected below, every interval except 1D takes the intraday path.
        var isIntraday = normalizedInterval != "1D";
        if (normalizedInterval is "1W" or "1M")
        {
            error = "1W/1M yalnız canonical range/countBack sözleşmesiyle kullanılabilir.";
            return false;
        }
        // A legacy intraday query names exactly one trading day, with no range, cursor or limit.
        if (isIntraday)
        {
            if (tradingDate is null)
            {
                error = "Intraday sorgularda tradingDate zorunludur (YYYY-MM-DD, İstanbul işlem günü). " + IntervalCatalog() + " interval=1D iken tradingDate gönderilmez; fromDate/toDate kullanılır.";
                return false;
            }

            // Intraday requests identify one trading day and return every completed bar of it,
            // so date ranges, cursors and limits are rejected.
            if (fromDate is not null || toDate is not null || !string.IsNullOrWhiteSpace(cursor))
            {
                error = "Intraday sorgularda yalnızca tradingDate kullanılabilir; fromDate, toDate ve cursor kullanılamaz. " + IntervalCatalog();
                return false;
            }
            if (limit is not null)
            {
                error = "Intraday sorgular seçilen işlem gününün tüm kapanmış barlarını döndürür; limit kullanılamaz. " + IntervalCatalog();
                return false;
            }

            // The legacy intraday query always uses the fixed default count and never a cursor.
            query = new HistoricalBarsQueryParameters(normalizedSymbol, normalizedInterval, tradingDate, null, null, HistoricalBarsQueryPolicy.DefaultBarsPerResponse, null);
            return true;
        }

        if (tradingDate is not null)
        {
            error = "interval=1D sorgularında tradingDate kullanılamaz; fromDate/toDate/limit/cursor kullanın. " + IntervalCatalog();
            return false;
        }
        if (fromDate is not null && toDate is not null && toDate <= fromDate)
        {
            error = "toDate, fromDate değerinden sonra olmalıdır; tarih aralığı [fromDate, toDate) şeklindedir.";
            return false;
        }
        // Caller caps are clamped into valid ranges. A maximum of 5000 becomes 1000, and 0 becomes
        // 1. A default of 2000 with a maximum of 500 becomes 500.
        maximumBarsPerResponse = Math.Clamp(maximumBarsPerResponse, 1, HistoricalBarsQueryPolicy.MaximumBarsPerResponse);
        defaultBarsPerResponse = Math.Clamp(defaultBarsPerResponse, 1, maximumBarsPerResponse);
        // The clamped default always lies within 1..maximum, so only a caller-supplied limit can
        // fail the next check.
        var requestedLimit = limit ?? defaultBarsPerResponse;
        if (requestedLimit is < 1 || requestedLimit > maximumBarsPerResponse)
        {
            error = $"1D sorgularında limit 1-{maximumBarsPerResponse} arasında olmalıdır.";
            return false;
        }

        // Either date bound may be null, which leaves that side of the range open.
        query = new HistoricalBarsQueryParameters(normalizedSymbol, normalizedInterval, null, fromDate, toDate, requestedLimit, string.IsNullOrWhiteSpace(cursor) ? null : cursor.Trim());
        // Decode validates that the cursor belongs to this exact symbol/interval/date range.
        if (query.Cursor is not null && !HistoricalBarsCursor.TryDecode(query.Cursor, query, out _))
        {
            error = "cursor geçersiz veya bu sembol/periyot sorgusuna ait değil.";
            query = null;
            return false;
        }
        return true;
    }

    /// <summary>
    /// Uppercase "M" and "1M" are matched before lowercasing because lowercase "1m" means one
    /// minute. A bare "m" still maps to monthly in the switch. Null, blank and unknown values yield
    /// an empty string and false.
    /// </summary>
    public static bool TryNormalizeInterval(string? interval, out string normalized)
    {
        var trimmed = (interval ?? string.Empty).Trim();
        if (trimmed is "M" or "1M")
        {
            normalized = "1M";
            return true;
        }

        normalized = trimmed.ToLowerInvariant() switch
        {
            "1m" or "1" => "1m",
            "3m" or "3" => "3m",
            "5m" or "5" => "5m",
            "15" or "15m" => "15m",
            "30" or "30m" => "30m",
            "60" or "1h" or "60m" => "60m",
            "4h" or "240" or "240m" => "240m",
            "1d" or "day" or "daily" or "d" => "1D",
            "1w" or "week" or "weekly" or "w" => "1W",
            "month" or "monthly" or "m" => "1M",
            _ => string.Empty
        };
        return normalized.Length > 0;
    }

    private static bool TryNormalizeSymbolAndInterval(string? symbol, string? interval, out string normalizedSymbol, out string normalizedInterval, out string error)
    {
        error = string.Empty;
        // The symbol is trimmed and upper-cased, so " abc " becomes "ABC". It is then limited to
        // 1-64 ASCII letters, digits, '-', '.' and '_'.
        normalizedSymbol = (symbol ?? string.Empty).Trim().ToUpperInvariant();
        normalizedInterval = string.Empty;
        // Excluding '|' from symbols keeps the pipe-separated cursor payload unambiguous when
        // split.
        if (normalizedSymbol.Length is < 1 or > 64 ||
            normalizedSymbol.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                                              character is not ('-' or '.' or '_')))
        {
            error = "symbol 1-64 karakter olmalı; yalnızca harf, rakam, '_', '-' ve '.' kullanılabilir.";
            return false;
        }
        // Interval errors are reported only after the symbol passes, so a request with both wrong
        // reports the symbol first.
        if (!TryNormalizeInterval(interval, out normalizedInterval))
        {
            error = UnsupportedIntervalError();
            return false;
        }
        return true;
    }

    private static string UnsupportedIntervalError() => "interval desteklenmiyor. " + IntervalCatalog();

    /// <summary>
    /// The catalog is appended to several error messages so clients see the accepted interval
    /// spellings.
    /// </summary>
    internal static string IntervalCatalog() => "Geçerli interval değerleri: " + string.Join(", ", SupportedIntervals) + ".";
}

/// <summary>
/// Encodes and checks cursors that bind a continuation point to one exact query scope.
/// </summary>
public static class HistoricalBarsCursor
{
    // Stateless keyset cursor scoped to symbol/interval/trading date/date range/UTC range.
    // Consumers must send the opaque cursor exactly as returned by the server.
    private const string Version = "v3";

    /// <summary>
    /// The payload always has nine pipe-separated fields in a fixed order. Absent scope values
    /// become empty strings so positions never shift. Dates use yyyyMMdd, and instants use UTC
    /// ticks.
    /// </summary>
    public static string Encode(HistoricalBarsQueryParameters query, DateTimeOffset beforeUtc)
    {
        const char Separator = '|';
        var payload = string.Join(Separator,
            Version,
            query.Symbol,
            query.Interval,
            query.TradingDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty,
            query.FromDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty,
            query.ToDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty,
            query.FromUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            query.ToUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty,
            beforeUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
        // Base64url without padding keeps the cursor usable in a query string.
        return Base64UrlEncode(Encoding.UTF8.GetBytes(payload));
    }

    /// <summary>
    /// Rebuilds each scope field from the query with the same formatting Encode uses and compares
    /// ordinally. A cursor issued for 5m, replayed with 15m, fails the interval comparison and
    /// returns false.
    /// </summary>
    public static bool TryDecode(string cursor, HistoricalBarsQueryParameters query, out DateTimeOffset beforeUtc)
    {
        beforeUtc = default;
        try
        {
            // A malformed base64url input or bad padding raises FormatException, which the catch
            // blocks below turn into false.
            var parts = Encoding.UTF8.GetString(Base64UrlDecode(cursor)).Split('|');
            var tradingDate = query.TradingDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty;
            var fromDate = query.FromDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty;
            var toDate = query.ToDate?.ToString("yyyyMMdd", CultureInfo.InvariantCulture) ?? string.Empty;
            var fromUtc = query.FromUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            var toUtc = query.ToUtc?.UtcTicks.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
            // NumberStyles.None rejects signs, whitespace and separators. The tick range check
            // runs before the DateTimeOffset is constructed.
            if (parts.Length != 9 ||
                parts[0] != Version ||
                !string.Equals(parts[1], query.Symbol, StringComparison.Ordinal) ||
                !string.Equals(parts[2], query.Interval, StringComparison.Ordinal) ||
                !string.Equals(parts[3], tradingDate, StringComparison.Ordinal) ||
                !string.Equals(parts[4], fromDate, StringComparison.Ordinal) ||
                !string.Equals(parts[5], toDate, StringComparison.Ordinal) ||
                !string.Equals(parts[6], fromUtc, StringComparison.Ordinal) ||
                !string.Equals(parts[7], toUtc, StringComparison.Ordinal) ||
                !long.TryParse(parts[8], NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) ||
                ticks < DateTimeOffset.MinValue.Ticks || ticks > DateTimeOffset.MaxValue.Ticks)
            {
                return false;
            }
            // The before instant is returned with zero offset, matching how Encode converted it to
            // UTC.
            beforeUtc = new DateTimeOffset(ticks, TimeSpan.Zero);
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }
    }

    private static string Base64UrlEncode(byte[] value) => Convert.ToBase64String(value).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] Base64UrlDecode(string value)
    {
        var padded = value.Replace('-', '+').Replace('_', '/');
        // The remainder decides the padding. A length of 6 gives 2 and gets "==", a length of 7
        // gives 3 and gets "=", and a remainder of 1 cannot come from base64 and throws.
        var padding = padded.Length % 4;
        padded += padding switch { 0 => string.Empty, 2 => "==", 3 => "=", _ => throw new FormatException("Invalid base64url value.") };
        return Convert.FromBase64String(padded);
    }
}

/// <summary>
/// Names the bar update kinds. Comparisons are ordinal, so "Closed" with a capital letter matches
/// none of them.
/// </summary>
public static class MarketBarEventKinds
{
    public const string Provisional = "provisional";
    public const string Closed = "closed";
    public const string Corrected = "corrected";

    /// <summary>
    /// Closed and corrected bars count as authoritative. Provisional bars do not.
    /// </summary>
    public static bool IsAuthoritative(string eventKind) =>
        string.Equals(eventKind, Closed, StringComparison.Ordinal) ||
        string.Equals(eventKind, Corrected, StringComparison.Ordinal);

    /// <summary>
    /// Exactly the three constants above are supported, and anything else, including null, returns
    /// false.
    /// </summary>
    public static bool IsSupported(string eventKind) =>
        string.Equals(eventKind, Provisional, StringComparison.Ordinal) || IsAuthoritative(eventKind);
}
