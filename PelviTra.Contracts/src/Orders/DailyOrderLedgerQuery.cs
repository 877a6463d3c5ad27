/*
 * Carries the filter, sort, paging and cache-mode options for one daily order ledger page, each
 * with a default. IsValid reports whether every field is within its allowed range or set, since
 * the record itself accepts any values when it is built.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderLedgerQuery(
    int Page = 1,
    int PageSize = 50,
    string? Search = null,
    string Side = "all",
    string Status = "all",
    bool ShowCompleted = true,
    string SortBy = "orderTime",
    string SortDir = "desc",
    string? StatusText = null,
    string? System = null,
    string CacheMode = DailyOrderLedgerQuery.CacheModeNone)
{
    /// <summary>
    /// Upper bound for PageSize, and also the length cap for Search.
    /// </summary>
    public const int MaximumPageSize = 100;
    public const string CacheModeNone = "none";
    public const string CacheModePrefer = "prefer";
    public const string CacheModeRefresh = "refresh";

    public bool IsValid()
    {
        // String matches are exact and case-sensitive, so "Buy" fails, and a null text field
        // counts as length zero.
        return Page is >= 1 and <= 1_000_000
            && PageSize is >= 1 and <= MaximumPageSize
            && (Search?.Length ?? 0) <= MaximumPageSize
            && Side is "all" or "buy" or "sell"
            && Status is "all" or "actionable" or "completed" or "cancelled" or "rejected"
            && SortBy is "orderTime" or "symbol" or "volume" or "status" or "side"
                or "quantity" or "price" or "executedPrice"
            && SortDir is "asc" or "desc"
            && (StatusText?.Length ?? 0) <= 64
            && (System?.Length ?? 0) <= 200
            && CacheMode is CacheModeNone or CacheModePrefer or CacheModeRefresh;
    }
}
