/*
 * Defines the daily order ledger's aggregate summary for a report date and its per-order rows,
 * both as immutable records.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderLedgerSummary(
    int TotalOrders,
    int BuyOrders,
    int SellOrders,
    decimal TotalVolume,
    int CompletedOrders,
    int PendingOrders,
    int CancelledOrders,
    int RejectedOrders,
    int ActionableOrders,
    DateTime ReportDate,
    decimal BuyVolume,
    decimal SellVolume,
    decimal CompletedVolume,
    decimal PendingVolume);

public sealed record DailyOrderLedgerRow(
    string OrderNo,
    string Symbol,
    int BuySell,
    int Quantity,
    decimal Price,
    decimal ExecutedPrice,
    decimal Volume,
    DateTime? OrderTime,
    DateTime? OrderEntryDate,
    DateTime? OrderCompleteDate,
    string? SystemUsed,
    string Status,
    string OrderType,
    bool CanCancel,
    int PartCount)
{
    /// <summary>
    /// Sits outside the positional constructor, so callers set it with an object initializer or a
    /// with-expression; otherwise it stays 0.
    /// </summary>
    public int OrderSource { get; init; }
}
