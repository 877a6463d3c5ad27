/*
 * Holds one page of daily order executions together with the total count across all pages.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderExecutionPage(
    IReadOnlyList<DailyOrderExecution> Items,
    int TotalCount,
    int Page,
    int PageSize);
