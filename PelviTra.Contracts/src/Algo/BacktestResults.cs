/*
 * Immutable records describing a backtest's outcome: per-symbol results with data provenance and
 * nullable performance figures, the symbol universe captured for the run with its source
 * reference, and totals across symbols. The records only carry data and do no computation or
 * validation.
 */
using System.Collections.Immutable;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public sealed record BacktestSymbolResult
{
    /// <summary>
    /// Because the property is required, an object initializer must assign it, so the empty-string
    /// default is overwritten whenever the record is built normally.
    /// </summary>
    public required string Symbol { get; init; } = string.Empty;
    public required BacktestSymbolStatus Status { get; init; }
    public required int EvaluatedBarCount { get; init; }
    public required string? DataContentSha256 { get; init; }
    public required string? CandleDatasetVersion { get; init; }
    public required string? MarketCalendarVersion { get; init; }
    /// <summary>
    /// These figures are required yet nullable: every initializer must assign each one explicitly,
    /// and null is an accepted value.
    /// </summary>
    public required decimal? InitialCapital { get; init; }
    public required decimal? FinalEquity { get; init; }
    public required decimal? ReturnPercent { get; init; }
    public required decimal? MaximumDrawdownPercent { get; init; }
    public required decimal? RealizedProfitLoss { get; init; }
    public required decimal? UnrealizedProfitLoss { get; init; }
    public required bool HasOpenPosition { get; init; }
    public required bool HasUnfilledIntent { get; init; }
    public required int TradeCount { get; init; }
    public ArtifactReference? Trades { get; init; }
    public string? ErrorCode { get; init; }
    public string? ErrorMessage { get; init; }
    public required DateTimeOffset CompletedAtUtc { get; init; }
}

public sealed record UniverseSnapshot
{
    public required string SnapshotId { get; init; } = string.Empty;
    /// <summary>
    /// As a required member, this Bist default is replaced by whatever the initializer sets.
    /// </summary>
    public required MarketCode Market { get; init; } = MarketCode.Bist;
    public required UniverseKind SourceKind { get; init; }
    public required string SourceReferenceId { get; init; } = string.Empty;
    public required string? SourceReferenceVersion { get; init; }
    public required IReadOnlyList<string> Symbols { get; init; } = [];
    public required DateTimeOffset CapturedAtUtc { get; init; }
}

public sealed record BacktestSummary
{
    public required int SymbolCount { get; init; }
    public required int SucceededSymbolCount { get; init; }
    public required int FailedSymbolCount { get; init; }
    public required int ProfitableSymbolCount { get; init; }
    public required decimal AverageReturnPercent { get; init; }
    public required decimal MedianReturnPercent { get; init; }
    public required decimal AverageMaximumDrawdownPercent { get; init; }
    /// <summary>
    /// This uses long while each symbol's TradeCount is int, so adding up many symbols' counts can
    /// go past the int range without overflowing.
    /// </summary>
    public required long TotalTradeCount { get; init; }
}
