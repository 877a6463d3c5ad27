using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace Echo;

/// <summary>Holds the account Delta holds; on its first tick it leaves the account and sends an order on it.</summary>
public class TW : Robot
{
    private bool _left;

    public override void Initialize()
    {
        SubscribeToAccount("DEMO", "100200");
        SubscribeTicks("GARAN");
        Console.WriteLine("echo holds 100200");
    }

    public override void OnTick(Tick tick)
    {
        if (_left) return;
        _left = true;
        UnsubscribeFromAccount("DEMO", "100200");
        var order = SendOrderAsync(new OrderRequest { Symbol = "GARAN", Side = OrderSide.Buy, Type = OrderType.Market, Quantity = 7, AccountNumber = "100200" })
            .GetAwaiter().GetResult();
        Console.WriteLine($"echo left 100200 and sent {order.OrderId}");
    }
}
