/*
 * Carries one page of daily order ledger parts, together with the total count, the page number and
 * the page size.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderLedgerPart(
    string Symbol,
    int Quantity,
    decimal Price,
    decimal ExecutedPrice,
    decimal Volume,
    string Status);

public sealed record DailyOrderPartsPage(
    IReadOnlyList<DailyOrderLedgerPart> Parts,
    int TotalCount,
    int Page,
    int PageSize);
