/*
 * Immutable record types that carry a position reconciliation snapshot: a capture holds an
 * optional date and a list of days, and each day groups per-system positions, portfolio
 * quantities, executions, adjustments and issue strings, each set marked by its own completeness
 * flag.
 */
using System.Diagnostics.CodeAnalysis;

namespace PelviTra.Contracts.Reports;

/// <summary>
/// HistoryTruncated defaults to false and AvailableDates to null, so callers may omit both.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed record PositionReconciliationCapture(
    DateOnly? Date,
    IReadOnlyList<ReconciliationDay> Days,
    bool HistoryTruncated = false,
    IReadOnlyList<DateOnly>? AvailableDates = null);

/// <summary>
/// SystemsComplete is the only completeness flag with a default, true, so constructors that leave
/// it out report the systems as complete.
/// </summary>
[ExcludeFromCodeCoverage]
public sealed record ReconciliationDay(
    DateOnly Date,
    DateOnly? PreviousTradingDate,
    DateTimeOffset CapturedAtUtc,
    bool PortfolioComplete,
    bool ExecutionsComplete,
    IReadOnlyList<ReconciliationSystem> Systems,
    IReadOnlyList<ReconciliationQuantity> Portfolio,
    IReadOnlyList<ReconciliationExecution> Executions,
    IReadOnlyList<ReconciliationAdjustment> Adjustments,
    IReadOnlyList<string> Issues,
    bool SystemsComplete = true);

[ExcludeFromCodeCoverage]
public sealed record ReconciliationSystem(
    int BotType,
    int SystemId,
    string Name,
    bool PositionsComplete,
    IReadOnlyList<ReconciliationQuantity> Positions);

[ExcludeFromCodeCoverage]
public sealed record ReconciliationQuantity(string Symbol, decimal Quantity);
