/*
 * Test robot that calls each online service once, synchronously, inside Initialize. It prints each
 * result on a line starting with its name so tests can match it. Afterwards it prints ticks,
 * closed bars and order changes as they arrive.
 */
using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace Delta;

/// <summary>Uses every online service once from Initialize, then reports what arrives live.</summary>
public class TW : Robot
{
    public override void Initialize()
    {
        Subscribe("THYAO", BarPeriod.Min1);
        SubscribeTicks("THYAO");
        SubscribeToAccount("DEMO", "100200");
        Console.WriteLine("delta accounts " + string.Join(",", GetMyAccounts().Select(a => a.AccountNumber)));
        Console.WriteLine($"delta licence {GetUserLicense().Plan} plan {GetMyPlan().Code} licences {string.Join(",", GetMyLicenses().Select(l => l.Code))}");
        // Creates, renames and deletes one symbol list. It prints the created and renamed symbols,
        // so the output shows how the lowercase input was stored.
        var list = CreateSymbolListAsync("izleme", ["thyao", "garan"]).GetAwaiter().GetResult();
        var renamed = UpdateSymbolListAsync(list.Id, "izleme-2").GetAwaiter().GetResult();
        DeleteSymbolListAsync(list.Id).GetAwaiter().GetResult();
        Console.WriteLine($"delta list {list.Name} {string.Join(",", list.SymbolCodes)} -> {renamed.Name} {string.Join(",", renamed.SymbolCodes)} deleted");
        // Two market orders with different quantities, so each result can be told apart in the
        // output.
        foreach (var quantity in new[] { 3, 4 })
        {
            var result = SendOrderAsync(new OrderRequest { Symbol = "THYAO", Side = OrderSide.Buy, Type = OrderType.Market, Quantity = quantity, AccountNumber = "100200" })
                .GetAwaiter().GetResult();
            Console.WriteLine($"delta order {quantity} {result.Status} {result.OrderId}");
        }
        var limit = SendOrderAsync(new OrderRequest { Symbol = "THYAO", Side = OrderSide.Buy, Type = OrderType.Limit, Quantity = 5, Price = 300, AccountNumber = "100200" })
            .GetAwaiter().GetResult();
        // The update passes the original quantity alongside the new one. The limit order is then
        // cancelled, and all three statuses are printed on one line.
        var updated = UpdateOrderAsync(new OrderUpdateRequest { OrderId = limit.OrderId!, AccountNumber = "100200", PreviousQuantity = 5, Quantity = 6, Price = 301 })
            .GetAwaiter().GetResult();
        var cancelled = CancelOrderAsync(limit.OrderId!).GetAwaiter().GetResult();
        Console.WriteLine($"delta limit {limit.OrderId} {limit.Status} {updated.Status} {cancelled.Status}");
    }

    public override void OnTick(Tick tick) => Console.WriteLine($"delta tick {tick.Symbol} {tick.LastPrice}");

    public override void OnBarClose(string symbol, BarPeriod period, Bar bar) => Console.WriteLine($"delta bar {symbol} {period} {bar.Close}");

    public override void OnOrderChanges(OrderChangesUpdate update)
        => Console.WriteLine("delta order-change " + string.Join(",", update.Changes.Select(c => $"{c.OrderId}:{c.Status}:{c.Quantity}")));
}
