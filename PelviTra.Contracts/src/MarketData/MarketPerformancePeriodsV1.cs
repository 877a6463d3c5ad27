/*
 * String codes for market performance periods, from one week to five years, plus year-to-date.
 */
namespace PelviTra.Contracts.MarketData;

public static class MarketPerformancePeriodsV1
{
    public const string OneWeek = "1W";
    public const string OneMonth = "1M";
    public const string ThreeMonths = "3M";
    public const string SixMonths = "6M";
    public const string YearToDate = "YTD";
    public const string OneYear = "1Y";
    public const string ThreeYears = "3Y";
    public const string FiveYears = "5Y";
}
