using AlveVio.SDK.Enums;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Console.MarketData;

/// <summary>
/// One spelling per symbol and one hub timeframe per bar period, shared by the worker, the parent
/// and the hub client so that their keys meet.
/// </summary>
internal static class SymbolPolicy
{
    /// <summary>
    /// Trimmed and upper-cased; 1 to 64 ASCII letters, digits, '-', '.' or '_', the same rule the
    /// history API applies, so a symbol accepted here is never refused there for its spelling.
    /// </summary>
    public static string Normalize(string symbol)
        => TryNormalize(symbol, out var normalized)
            ? normalized
            : throw new ArgumentException($"Geçersiz sembol: '{symbol}'.", nameof(symbol));

    public static bool TryNormalize(string? symbol, out string normalized)
    {
        normalized = (symbol ?? string.Empty).Trim().ToUpperInvariant();
        if (normalized.Length is >= 1 and <= 64
            && normalized.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_'))
            return true;
        normalized = string.Empty;
        return false;
    }

    public static bool IsDefined(BarPeriod period) => Enum.IsDefined(period);

    /// <summary>
    /// The hub streams intraday bars only; daily and weekly bars come from history.
    /// </summary>
    public static bool IsLive(BarPeriod period) => IsDefined(period) && period < BarPeriod.Daily;

    /// <summary>The period's length: each BarPeriod value is its number of minutes.</summary>
    public static TimeSpan Duration(BarPeriod period) => TimeSpan.FromMinutes((int)period);

    /// <summary>The contracts' Timeframe code the hub and the history API use ("1m" … "240m", "1D", "1W").</summary>
    public static string ToHubTimeframe(BarPeriod period) => period switch
    {
        BarPeriod.Daily => Timeframe.OneDay.Code,
        BarPeriod.Weekly => Timeframe.OneWeek.Code,
        _ when IsDefined(period) => Timeframe.Parse($"{(int)period}m").Code,
        _ => throw new ArgumentOutOfRangeException(nameof(period), period, "Geçersiz bar periyodu.")
    };

    /// <summary>Null for a timeframe that no BarPeriod stands for (e.g. "3m" or "1M").</summary>
    public static BarPeriod? FromHubTimeframe(string? resolution)
    {
        if (resolution is null || !Timeframe.TryParse(resolution, out var timeframe))
            return null;
        if (timeframe == Timeframe.OneDay) return BarPeriod.Daily;
        if (timeframe == Timeframe.OneWeek) return BarPeriod.Weekly;
        return timeframe.Minutes is { } minutes && minutes < (int)BarPeriod.Daily && IsDefined((BarPeriod)minutes)
            ? (BarPeriod)minutes
            : null;
    }
}
