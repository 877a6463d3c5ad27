/*
 * Enums that describe a strategy and how it is backtested. A strategy is an expression tree of
 * groups that join comparisons with All or Any. Each comparison sets constant or feature operands
 * against each other, with a comparator that includes crossing tests. Further enums set fill
 * timing, position sizing, notification policy and price adjustment.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

public enum StrategyExpressionKind { Group = 1, Comparison = 2 }
public enum LogicalOperator { All = 1, Any = 2 }
public enum StrategyOperandKind { Constant = 1, Feature = 2 }
public enum ComparisonOperator { GreaterThan = 1, GreaterThanOrEqual = 2, LessThan = 3, LessThanOrEqual = 4, Equal = 5, NotEqual = 6, CrossesAbove = 7, CrossesBelow = 8 }
public enum FeatureSourceKind { PriceField = 1, IndicatorOutput = 2 }
public enum PriceField { Open = 1, High = 2, Low = 3, Close = 4, Volume = 5 }
public enum EvaluationTrigger { OnBarClose = 1 }
/// <summary>
/// Neutral is 0, so a default StrategySignalDirection is Neutral; every other enum in this file
/// starts at 1, so its default 0 names no member.
/// </summary>
public enum StrategySignalDirection { Neutral = 0, Buy = 1, Sell = 2, Exit = 3 }

public enum OrderFillTiming
{
    NextBarOpen = 1,
    SameBarClose = 2
}

public enum PositionSizingMode
{
    PercentOfEquity = 1,
    FixedNotional = 2
}

public enum MatchNotificationPolicy
{
    OnEnter = 1,
    EveryMatchingBar = 2,
    OnExit = 3,
    OnEnterAndExit = 4
}

public enum BacktestPriceAdjustmentMode
{
    Unadjusted = 1,
    SplitAdjusted = 2,
    TotalReturnAdjusted = 3
}
