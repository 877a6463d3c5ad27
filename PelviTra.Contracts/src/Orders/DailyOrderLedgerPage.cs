/*
 * Immutable page of ledger rows with a summary, total count and paging values; Report and
 * SnapshotId stay null unless set at creation.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderLedgerPage(
    DailyOrderLedgerSummary Summary,
    IReadOnlyList<DailyOrderLedgerRow> Orders,
    int TotalCount,
    int Page,
    int PageSize,
    bool EnrichmentUnavailable)
{
    public DailyOrderReportStatistics? Report { get; init; }

    public string? SnapshotId { get; init; }
}
