/*
 * Immutable records carry reconciliation data: single executions, adjustments, and an evidence set
 * that lists executions for a date range with a HasMore flag.
 */
using PelviTra.Contracts.Orders;

namespace PelviTra.Contracts.Reports;

/// <summary>
/// Bot type, system id and time may be null here, unlike in adjustments.
/// </summary>
public sealed record ReconciliationExecution(
    int? BotType,
    int? SystemId,
    string Symbol,
    decimal SignedQuantity,
    string OrderNumber,
    OrderSourceChannel Source,
    OrderOriginatedAtKind OriginKind,
    DateTimeOffset? OccurredAtUtc);

/// <summary>
/// SignedQuantity's sign gives the direction of the change.
/// </summary>
public sealed record ReconciliationAdjustment(
    int BotType,
    int SystemId,
    string Symbol,
    decimal SignedQuantity,
    string Reason);

public sealed record PortfolioArchiveReconciliationEvidence(
    DateOnly FromDate,
    DateOnly ThroughDate,
    bool HasMore,
    IReadOnlyList<ReconciliationExecution> Items);
