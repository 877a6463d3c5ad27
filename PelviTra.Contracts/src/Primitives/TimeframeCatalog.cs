/*
 * Lists fixed sets of timeframes built once, when the class is first used: every supported bar
 * interval, the intervals for initial saved screens, and a separate one-minute list named as
 * capacity gated.
 */
namespace PelviTra.Contracts.Primitives;

public static class TimeframeCatalog
{
    /// <summary>
    /// Ordered from the shortest intraday interval up to the calendar codes for day, week and
    /// month.
    /// </summary>
    public static readonly IReadOnlyList<Timeframe> SupportedBars =
    [
        Timeframe.OneMinute,
        Timeframe.Parse("3m"),
        Timeframe.FiveMinutes,
        Timeframe.FifteenMinutes,
        Timeframe.Parse("30m"),
        Timeframe.OneHour,
        Timeframe.FourHours,
        Timeframe.OneDay,
        Timeframe.OneWeek,
        Timeframe.OneMonth,
    ];

    public static readonly IReadOnlyList<Timeframe> InitialSavedScreens =
    [
        Timeframe.FiveMinutes,
        Timeframe.FifteenMinutes,
        Timeframe.OneHour,
        Timeframe.FourHours,
        Timeframe.OneDay,
    ];

    public static readonly IReadOnlyList<Timeframe> CapacityGatedSavedScreens =
    [
        Timeframe.OneMinute,
    ];
}
