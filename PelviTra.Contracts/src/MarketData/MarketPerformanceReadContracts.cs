/*
 * Read-side response shapes for market performance: eight fixed look-back periods, each with its
 * label, the anchor it was measured against, and a nullable return percentage beside a nullable
 * missing reason.
 */
namespace PelviTra.Contracts.MarketData;

public sealed record MarketPerformancePeriodsResponseV1(
    MarketPerformancePeriodResponseV1 OneWeek,
    MarketPerformancePeriodResponseV1 OneMonth,
    MarketPerformancePeriodResponseV1 ThreeMonths,
    MarketPerformancePeriodResponseV1 SixMonths,
    MarketPerformancePeriodResponseV1 YearToDate,
    MarketPerformancePeriodResponseV1 OneYear,
    MarketPerformancePeriodResponseV1 ThreeYears,
    MarketPerformancePeriodResponseV1 FiveYears);

public sealed record MarketPerformancePeriodResponseV1(
    string Period,
    MarketPerformanceAnchorResponseV1 Anchor,
    decimal? ReturnPercent,
    string? MissingReason);

/// <summary>
/// Only the target date is required; every baseline and source field may be null.
/// </summary>
public sealed record MarketPerformanceAnchorResponseV1(
    DateOnly TargetTradingDate,
    DateOnly? BaselineTradingDate,
    decimal? BaselineClose,
    string? SourceBarId,
    int? SourceRevision,
    DateTime? SourceUpdatedAtUtc);
