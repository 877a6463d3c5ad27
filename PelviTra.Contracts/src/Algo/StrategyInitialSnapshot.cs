/*
 * Holds the outcome of a strategy's first evaluation over a set of symbols, with one result per
 * symbol and the values evaluated for it.
 */
using System;
using System.Collections.Generic;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public sealed record StrategyInitialSnapshot
{
    public string RunId { get; init; } = string.Empty;
    public string PlanHash { get; init; } = string.Empty;
    public Timeframe Timeframe { get; init; }
    public DateTimeOffset CapturedAtUtc { get; init; }
    public DateTimeOffset ReferenceBarCloseUtc { get; init; }
    /// <summary>
    /// Stored apart from Results; nothing here ties it to the number of results.
    /// </summary>
    public int RequestedSymbols { get; init; }
    public IReadOnlyList<StrategyInitialSnapshotResult> Results { get; init; }
        = Array.Empty<StrategyInitialSnapshotResult>();
}

public sealed record StrategyInitialSnapshotResult
{
    public string Symbol { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a result can exist without a match verdict.
    /// </summary>
    public bool? IsMatch { get; init; }
    public DateTimeOffset? BarCloseTimeUtc { get; init; }
    public IReadOnlyDictionary<string, decimal?> EvaluatedValues { get; init; }
        = new Dictionary<string, decimal?>();
}
