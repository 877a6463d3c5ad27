/*
 * Immutable record of order statistics: unique counts, average order size, counts by order state,
 * top symbol and system with counts, and status and system lists.
 */
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderReportStatistics(
    int UniqueSymbols,
    int UniqueSystems,
    decimal AverageOrderSize,
    int SentOrders,
    int WaitingOrders,
    int ProcessedOrders,
    int UnprocessedOrders,
    string TopSymbol,
    int TopSymbolCount,
    string TopSystem,
    int TopSystemCount,
    IReadOnlyList<string> Statuses,
    IReadOnlyList<string> Systems);
