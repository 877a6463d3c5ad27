/*
 * Fixed upper bounds for backtest requests: symbol count, bars per symbol, and date span in days.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

public static class BacktestPolicyDefaults
{
    public const int MaximumSymbols = 1_000;
    public const int MaximumBarsPerSymbol = 100_000;
    public const int MaximumDateRangeDays = 31;
    /// <summary>
    /// A second date-span ceiling of 36,500 days, far above MaximumDateRangeDays.
    /// </summary>
    public const int AbsoluteMaximumDateRangeDays = 36_500;
}
