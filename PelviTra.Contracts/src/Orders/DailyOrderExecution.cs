/*
 * Immutable record of one order's execution; only OrderDate may be omitted, defaulting to null.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderExecution(
    string OrderNo,
    string Symbol,
    int BuySell,
    int Quantity,
    decimal Price,
    decimal ExecutedPrice,
    int OrderStatus,
    DateTime? OrderEntryDate,
    DateTime? OrderCompleteDate,
    DateTime? OrderDate = null);
