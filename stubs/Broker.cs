// Stand-in broker and account stream: an in-memory order book for the user's own accounts; every
// change goes to the account's stream subscribers as an order change, with a portfolio update.
using System.Collections.Concurrent;
using AlveVio.SDK.Models;
using Microsoft.AspNetCore.SignalR;

namespace PelviTra.Stub;

public sealed class Broker(BackendData data, MarketStore store, IHubContext<AccountsHub> hub)
{
    private readonly ConcurrentDictionary<string, Order> _orders = new();
    private int _nextId;

    private sealed record Order(string Id, BackendAccount Account, string Symbol, OrderSide Side, OrderType Type,
        decimal Quantity, decimal? Price, OrderStatus Status, decimal? ExecutedPrice, DateTime? ExecutedAt);

    public static string Group(string brokerageCode, string accountNumber) => $"account:{brokerageCode}:{accountNumber}";

    public BackendAccount? OwnAccount(string? brokerageCode, string? accountNumber)
        => data.Accounts.FirstOrDefault(a => a.Ownership == "own" && a.AccountNumber == accountNumber?.Trim()
            && (string.IsNullOrWhiteSpace(brokerageCode) || a.BrokerageCode == brokerageCode.Trim()));

    public static void Map(RouteGroupBuilder api)
    {
        api.MapPost("/orders", (OrderRequest order, HttpContext http, Sessions sessions, Broker broker) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : broker.Place(order));
        api.MapPut("/orders/{id}", (string id, OrderUpdateRequest update, HttpContext http, Sessions sessions, Broker broker) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : broker.Update(id, update));
        api.MapDelete("/orders/{id}", (string id, string? symbol, string? accountNumber, HttpContext http, Sessions sessions, Broker broker) =>
            sessions.UserOf(http) is null ? Results.Unauthorized() : broker.Cancel(id, symbol, accountNumber));
    }

    private IResult Place(OrderRequest request)
    {
        var account = OwnAccount(request.BrokerId, request.AccountNumber);
        var symbol = request.Symbol.Trim().ToUpperInvariant();
        if (account is null) return Rejected("Hesap bulunamadı veya kullanıcıya ait değil.");
        if (!store.IsKnown(symbol)) return Rejected($"Bilinmeyen sembol: {symbol}");
        if (request.Quantity <= 0 || (request.Type != OrderType.Market && request.Price is not > 0)) return Rejected("Miktar veya fiyat geçersiz.");
        var id = $"ORD-{Interlocked.Increment(ref _nextId)}";
        // A market order fills at once at the last price; other orders wait in the book.
        var order = request.Type == OrderType.Market
            ? new Order(id, account, symbol, request.Side, request.Type, request.Quantity, null, OrderStatus.Filled, store.LastPrice(symbol), DateTime.UtcNow)
            : new Order(id, account, symbol, request.Side, request.Type, request.Quantity, request.Price, OrderStatus.Pending, null, null);
        _orders[id] = order;
        Publish(order, "New", previousStatus: "");
        return Accepted(order, request.ClientOrderId);
    }

    private IResult Update(string id, OrderUpdateRequest update)
    {
        if (!_orders.TryGetValue(id, out var order) || order.Account.AccountNumber != update.AccountNumber.Trim())
            return Results.NotFound(Failure(OrderStatus.Rejected, "Emir bulunamadı."));
        if (order.Status != OrderStatus.Pending) return Rejected("Yalnız bekleyen emir güncellenebilir.");
        if (update.Quantity <= 0 || update.Price <= 0) return Rejected("Miktar veya fiyat geçersiz.");
        var changed = order with { Quantity = update.Quantity, Price = update.Price };
        _orders[id] = changed;
        Publish(changed, "Updated", order.Status.ToString());
        return Accepted(changed, null);
    }

    private IResult Cancel(string id, string? symbol, string? accountNumber)
    {
        if (!_orders.TryGetValue(id, out var order)
            || (symbol is not null && order.Symbol != symbol.Trim().ToUpperInvariant())
            || (accountNumber is not null && order.Account.AccountNumber != accountNumber.Trim()))
            return Results.NotFound(Failure(OrderStatus.Rejected, "Emir bulunamadı."));
        if (order.Status != OrderStatus.Pending) return Rejected("Yalnız bekleyen emir iptal edilebilir.");
        var cancelled = order with { Status = OrderStatus.Cancelled };
        _orders[id] = cancelled;
        Publish(cancelled, "Cancelled", order.Status.ToString());
        return Accepted(cancelled, null);
    }

    private void Publish(Order order, string changeType, string previousStatus)
    {
        var account = order.Account;
        var quantity = (int)order.Quantity;
        var change = new OrderChange
        {
            OrderId = order.Id,
            Symbol = order.Symbol,
            Side = order.Side == OrderSide.Buy ? "BUY" : "SELL",
            Quantity = quantity,
            RemainingQuantity = order.Status == OrderStatus.Pending ? quantity : 0,
            VisibleQuantity = quantity,
            OrderType = (int)order.Type,
            Status = order.Status.ToString(),
            StatusDescription = order.Status.ToString(),
            ExecutedPrice = order.ExecutedPrice,
            ExecutedDate = order.ExecutedAt,
            ChangeType = changeType,
            PreviousStatus = previousStatus,
            ChangedAt = DateTime.UtcNow
        };
        var group = hub.Clients.Group(Group(account.BrokerageCode, account.AccountNumber));
        _ = group.SendAsync("OrderChanges", new OrderChangesUpdate { BrokerageCode = account.BrokerageCode, AccountNumber = account.AccountNumber, Changes = [change] });
        _ = group.SendAsync("Portfolio", Portfolio(account));
    }

    /// <summary>Cash and positions of an account from its filled orders.</summary>
    private PortfolioUpdate Portfolio(BackendAccount account)
    {
        var fills = _orders.Values.Where(o => o.Account == account && o.Status == OrderStatus.Filled).ToArray();
        decimal Signed(Order o) => o.Side == OrderSide.Buy ? o.Quantity : -o.Quantity;
        var cash = account.Cash - fills.Sum(o => Signed(o) * (o.ExecutedPrice ?? 0));
        var positions = fills.GroupBy(o => o.Symbol)
            .Select(g => new PortfolioPosition { Symbol = g.Key, Lot = (int)g.Sum(Signed), Sellable = (int)g.Sum(Signed) })
            .Where(p => p.Lot != 0).ToArray();
        var stock = positions.Sum(p => p.Lot * store.LastPrice(p.Symbol));
        return new PortfolioUpdate
        {
            BrokerageCode = account.BrokerageCode,
            AccountNumber = account.AccountNumber,
            DateTime = DateTime.UtcNow,
            AccountBalance = cash + stock,
            CashAmount = cash,
            T1NetCashAmount = cash,
            T2NetCashAmount = cash,
            Overall = cash + stock,
            StockOverall = stock,
            Positions = positions
        };
    }

    private static IResult Accepted(Order order, string? clientOrderId) => Results.Ok(new OrderResult
    {
        IsSuccess = true,
        OrderId = order.Id,
        ClientOrderId = clientOrderId,
        Status = order.Status
    });

    private static IResult Rejected(string message) => Results.BadRequest(Failure(OrderStatus.Rejected, message));

    private static OrderResult Failure(OrderStatus status, string message) => new()
    {
        IsSuccess = false,
        Status = status,
        ErrorCode = "rejected",
        ErrorMessage = message
    };
}

/// <summary>Stand-in account stream hub: a stream token is required; only the user's own accounts can be followed.</summary>
public sealed class AccountsHub(Sessions sessions, Broker broker) : Hub
{
    public override Task OnConnectedAsync()
    {
        if (sessions.StreamUserOf(Context.GetHttpContext()) is null) Context.Abort();
        return Task.CompletedTask;
    }

    public async Task<bool> SubscribeToAccount(string brokerageCode, string accountNumber)
    {
        if (broker.OwnAccount(brokerageCode, accountNumber) is null) return false;
        await Groups.AddToGroupAsync(Context.ConnectionId, Broker.Group(brokerageCode.Trim(), accountNumber.Trim()));
        return true;
    }

    public async Task<bool> UnsubscribeFromAccount(string brokerageCode, string accountNumber)
    {
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, Broker.Group(brokerageCode.Trim(), accountNumber.Trim()));
        return true;
    }
}
