/*
 * Sealed, immutable request records that bundle the inputs for bar queries, symbol and tick
 * subscriptions, account subscriptions, symbol-list changes and order cancellation.
 */
using AlveVio.SDK.Enums;

namespace PelviTra.Console.Isolation;

internal sealed record BarRequest(string Symbol, BarPeriod Period);
internal sealed record BarsRequest(string Symbol, BarPeriod Period, int Count);
/// <summary>
/// Record equality compares these lists by reference, not by their contents.
/// </summary>
internal sealed record SubscribeRequest(IReadOnlyList<string> Symbols, IReadOnlyList<BarPeriod> Periods);
internal sealed record SubscribeTicksRequest(IReadOnlyList<string> Symbols);
internal sealed record AccountSubscriptionRequest(string BrokerageCode, string AccountNumber);
internal sealed record CreateSymbolListRequest(string Name, IReadOnlyList<string> SymbolCodes);
internal sealed record UpdateSymbolListRequest(int Id, string Name, IReadOnlyList<string> SymbolCodes);
internal sealed record DeleteSymbolListRequest(int Id);
/// <summary>
/// Symbol and account number default to null, so a caller can give only the order ID.
/// </summary>
internal sealed record CancelOrderRequest(string OrderId, string? Symbol = null, string? AccountNumber = null);
internal sealed record SymbolRequest(string Symbol);
