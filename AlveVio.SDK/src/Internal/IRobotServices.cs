/*
 * Internal contract through which the SDK reaches the hosting console for market data, orders,
 * accounts, symbol lists, licenses and scheduling. Calls that register something for a strategy
 * take the Robot as their first argument: bar and tick subscriptions, account subscriptions and
 * schedules. Price reads, order operations and list or license queries do not take it.
 */
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace AlveVio.SDK.Internal;

/// <summary>
/// SDK → Console köprüsü.
/// </summary>
internal interface IRobotServices
{
    /// <summary>
    /// Symbols and periods come as two separate lists, not as pairs.
    /// </summary>
    void Subscribe(Robot robot, IReadOnlyList<string> symbols, IReadOnlyList<BarPeriod> periods);
    void SubscribeTicks(Robot robot, IReadOnlyList<string> symbols);
    decimal GetPrice(string symbol);
    decimal GetLastPrice(string symbol);
    Bar GetCurrentBar(string symbol, BarPeriod period);
    IReadOnlyList<Bar> GetBars(string symbol, BarPeriod period, int count);
    /// <summary>
    /// Unlike GetBars, this fetch is asynchronous and can be cancelled through the token.
    /// </summary>
    Task<IReadOnlyList<Bar>> GetHistoricalDataAsync(string symbol, BarPeriod period, int count, CancellationToken cancellationToken = default);
    Task<OrderResult> SendOrderAsync(OrderRequest order, CancellationToken cancellationToken = default);
    Task<OrderResult> UpdateOrderAsync(OrderUpdateRequest order, CancellationToken cancellationToken = default);
    Task<OrderResult> CancelOrderAsync(string orderId, CancellationToken cancellationToken = default);
    /// <summary>
    /// This overload also carries the symbol and account number along with the order id.
    /// </summary>
    Task<OrderResult> CancelOrderAsync(string orderId, string symbol, string accountNumber, CancellationToken cancellationToken = default);
    IReadOnlyList<BrokerageAccount> GetMyAccounts();
    void SubscribeToAccount(Robot robot, string brokerageCode, string accountNumber);
    void UnsubscribeFromAccount(Robot robot, string brokerageCode, string accountNumber);
    Task<SymbolList> CreateSymbolListAsync(string name, IReadOnlyList<string> symbolCodes, CancellationToken cancellationToken = default);
    Task<SymbolList> UpdateSymbolListAsync(int id, string name, IReadOnlyList<string> symbolCodes, CancellationToken cancellationToken = default);
    Task DeleteSymbolListAsync(int id, CancellationToken cancellationToken = default);
    UserLicense GetUserLicense();
    UserPlanInfo GetMyPlan();
    IReadOnlyList<UserLicenseInfo> GetMyLicenses();
    void RegisterSchedule(Robot robot, TimeSpan interval, string jobName);
    /// <summary>
    /// The daily time is passed as a string, and the interface imposes no format on it.
    /// </summary>
    void RegisterDailySchedule(Robot robot, string time, string jobName);
}
