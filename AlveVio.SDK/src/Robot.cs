using AlveVio.SDK.Enums;
using AlveVio.SDK.Internal;
using AlveVio.SDK.Models;

namespace AlveVio.SDK;

/// <summary>
/// Base class for AlveVio desktop robots.
/// Extend this class and implement the desired event callbacks.
/// </summary>
public abstract class Robot
{
    /// <summary>
    /// Null until the console runtime attaches services. Every protected helper reads it through
    /// RequireServices, so any helper call before attach or after detach throws.
    /// </summary>
    private IRobotServices? _services;

    /// <summary>
    /// Attaching happens once per binding. A second attach without DetachRuntime in between throws,
    /// so one robot instance is never bound to two runtimes at the same time.
    /// </summary>
    internal void AttachRuntime(IRobotServices services)
    {
        // This runs before the null check, so re-attaching an already attached robot reports the
        // already-attached error even when services is null.
        if (_services is not null)
            throw new InvalidOperationException("This robot is already attached to a AlveVio Console runtime.");

        // The field is assigned only for a non-null argument. A null argument throws and leaves
        // the robot unattached, so a later valid attach can still succeed.
        _services = services ?? throw new ArgumentNullException(nameof(services));
    }

    /// <summary>
    /// This clears the binding without any check. Calling it on an unattached robot changes
    /// nothing. Afterwards the helpers throw again, and AttachRuntime is accepted again.
    /// </summary>
    internal void DetachRuntime()
        => _services = null;

    /// <summary>
    /// This is the single gate for all helpers. AttachRuntime is internal, so a robot created
    /// outside the console runtime never gets services and reaches this error.
    /// </summary>
    private IRobotServices RequireServices()
        => _services ?? throw new InvalidOperationException(
            "AlveVio Console context not found. This robot must be deployed inside AlveVio Console's 'Plugins' directory. Standalone execution is not supported.");

    /// <summary>Called once when the robot starts. Use this for initial setup such as subscribing to symbols.</summary>
    public virtual void Initialize() { }

    /// <summary>Called on every tick received from the data feed.</summary>
    public virtual void OnTick() { }

    /// <summary>Called with detailed tick information (price, volume, bid/ask).</summary>
    public virtual void OnTick(Tick tick) { }

    /// <summary>Called when a candle/bar closes for any subscribed symbol and period.</summary>
    public virtual void OnBarClose(string symbol, BarPeriod period, Bar bar) { }

    /// <summary>Called when portfolio data is refreshed (e.g. balance change, new open position).</summary>
    public virtual void OnPortfolio(PortfolioUpdate portfolio) { }

    /// <summary>Called when orders belonging to a non-paper brokerage account change.</summary>
    public virtual void OnOrderChanges(OrderChangesUpdate update) { }

    /// <summary>Called when a scheduled job fires. Only fires when the robot is active.</summary>
    public virtual void OnSchedule(string jobName) { }

    /// <summary>Called when the robot is stopped (e.g. user stops AlveVio Console application manually).</summary>
    public virtual void OnStop() { }

    // ---------------------------------------------------------------
    // Protected helpers
    // ---------------------------------------------------------------

    /// <summary>Subscribe to a symbol's price feed.</summary>
    protected void Subscribe(string symbol, params BarPeriod[] periods)
        => RequireServices().Subscribe(this, [symbol], periods ?? []);

    /// <summary>Subscribe to the same bar periods for multiple symbols.</summary>
    protected void Subscribe(IEnumerable<string> symbols, params BarPeriod[] periods)
    {
        // The single-symbol overload cannot pass a null collection, so only this overload checks
        // for one. Without the check, ToArray would fail with a less clear exception.
        ArgumentNullException.ThrowIfNull(symbols);
        // ToArray takes a snapshot, so later changes to the caller's sequence do not reach the
        // runtime, and a lazy sequence is enumerated only once. Periods is null only when the
        // caller passes null explicitly, and it is normalised to an empty array so the runtime
        // never receives null.
        RequireServices().Subscribe(this, symbols.ToArray(), periods ?? []);
    }

    /// <summary>Subscribe to tick-by-tick feed for a symbol.</summary>
    protected void SubscribeTicks(string symbol)
        => RequireServices().SubscribeTicks(this, [symbol]);

    /// <summary>Subscribe to tick-by-tick feed for one or more symbols.</summary>
    protected void SubscribeTicks(IEnumerable<string> symbols)
    {
        // This guards the collection before ToArray enumerates it, the same as in the
        // bar-subscription overload.
        ArgumentNullException.ThrowIfNull(symbols);
        // The sequence is copied once here, so a deferred or later-mutated sequence cannot change
        // what the runtime subscribes to.
        RequireServices().SubscribeTicks(this, symbols.ToArray());
    }

    /// <summary>
    /// Gets the current price for a symbol.
    /// Not every connected data source supplies a live spot price; the returned value may be zero.
    /// </summary>
    protected decimal GetPrice(string symbol)
        => RequireServices().GetPrice(symbol);

    /// <summary>
    /// Gets the latest price for a symbol.
    /// The returned value may be zero depending on the connected data source.
    /// </summary>
    protected decimal GetLastPrice(string symbol)
        => RequireServices().GetLastPrice(symbol);

    /// <summary>
    /// Gets the current, still open bar for a symbol and period.
    /// Completed bars are delivered to <see cref="OnBarClose"/>.
    /// </summary>
    protected Bar? GetCurrentBar(string symbol, BarPeriod period)
        => RequireServices().GetCurrentBar(symbol, period);

    /// <summary>
    /// Retrieves bars for a symbol and period.
    /// The latest bar may still be open while historical bars are closed.
    /// </summary>
    protected IReadOnlyList<Bar> GetBars(string symbol, BarPeriod period, int count)
        => RequireServices().GetBars(symbol, period, count);

    /// <summary>
    /// Fetches bars directly from the configured historical data provider.
    /// </summary>
    protected Task<IReadOnlyList<Bar>> GetHistoricalDataAsync(
        string symbol, BarPeriod period, int count,
        CancellationToken cancellationToken = default)
        => RequireServices().GetHistoricalDataAsync(symbol, period, count, cancellationToken);

    // ---------------------------------------------------------------
    // Order management
    // ---------------------------------------------------------------

    /// <summary>
    /// Places a broker order only after the user has accepted the conviction prompt.
    /// If the user declines, the returned result is <c>OrderStatus.Cancelled</c> and no order is sent.
    /// </summary>
    protected Task<OrderResult> SendOrderAsync(
        OrderRequest order, CancellationToken cancellationToken = default)
        => RequireServices().SendOrderAsync(order, cancellationToken);

    /// <summary>
    /// Updates an existing broker order after the user has accepted the same conviction prompt.
    /// </summary>
    protected Task<OrderResult> UpdateOrderAsync(
        OrderUpdateRequest order, CancellationToken cancellationToken = default)
        => RequireServices().UpdateOrderAsync(order, cancellationToken);

    /// <summary>
    /// Cancels an existing broker order after the user has accepted the same conviction prompt.
    /// </summary>
    protected Task<OrderResult> CancelOrderAsync(
        string orderId, CancellationToken cancellationToken = default)
        => RequireServices().CancelOrderAsync(orderId, cancellationToken: cancellationToken);

    /// <summary>
    /// Cancels an existing broker order using its complete brokerage identity and remaining quantity.
    /// </summary>
    protected Task<OrderResult> CancelOrderAsync(
        string orderId, string symbol,
        string? accountNumber = null,
        CancellationToken cancellationToken = default)
        => RequireServices().CancelOrderAsync(orderId, symbol, accountNumber: accountNumber, cancellationToken: cancellationToken);

    /// <summary>
    /// Returns the user's own broker accounts only. Authorized system/aggregation accounts are excluded.
    /// Session status is exposed and may be unknown, uninitialized, preparing, active, passive, or dead.
    /// </summary>
    protected IReadOnlyList<BrokerageAccount> GetMyAccounts()
        => RequireServices().GetMyAccounts();

    /// <summary>
    /// Subscribes this robot to broker order-change updates for one non-paper account.
    /// Unknown accounts are ignored safely.
    /// </summary>
    protected void SubscribeToAccount(string brokerageCode, string accountNumber)
        => RequireServices().SubscribeToAccount(this, brokerageCode, accountNumber);

    /// <summary>Removes an account-level broker order-update subscription.</summary>
    protected void UnsubscribeFromAccount(string brokerageCode, string accountNumber)
        => RequireServices().UnsubscribeFromAccount(this, brokerageCode, accountNumber);

    /// <summary>
    /// Creates a user-owned symbol list and refreshes the synchronized runtime cache.
    /// Symbol codes are normalized atomically. The backend remains authoritative for validation and ownership limits.
    /// </summary>
    protected Task<SymbolList> CreateSymbolListAsync(
        string name,
        IReadOnlyList<string> symbolCodes,
        CancellationToken cancellationToken = default)
        => RequireServices().CreateSymbolListAsync(name, symbolCodes, cancellationToken);

    /// <summary>
    /// Updates the owned list metadata and, when supplied, atomically replaces its constituent symbols.
    /// Omit <paramref name="symbolCodes"/> to preserve the current membership.
    /// </summary>
    protected Task<SymbolList> UpdateSymbolListAsync(
        int id,
        string name,
        IReadOnlyList<string>? symbolCodes = null,
        CancellationToken cancellationToken = default)
        => RequireServices().UpdateSymbolListAsync(id, name, symbolCodes, cancellationToken);

    /// <summary>Deletes an owned symbol list and removes it from the synchronized runtime cache.</summary>
    protected Task DeleteSymbolListAsync(int id, CancellationToken cancellationToken = default)
        => RequireServices().DeleteSymbolListAsync(id, cancellationToken);

    // ---------------------------------------------------------------
    // License
    // ---------------------------------------------------------------

    /// <summary>
    /// Returns the user's license for this robot based on the product code configured
    /// on BIST Desktop. Local product codes are mapped to BIST Desktop robot codes.
    /// The returned object includes the active subscription plan
    /// name and start/expiry dates.
    /// </summary>
    protected UserLicense GetUserLicense()
        => RequireServices().GetUserLicense();

    /// <summary>
    /// Returns the user's currently active global BIST Desktop subscription plan.
    /// </summary>
    protected UserPlanInfo GetMyPlan()
        => RequireServices().GetMyPlan();

    /// <summary>
    /// Returns the user's active BIST Desktop licenses mapped to local product codes.
    /// </summary>
    protected IReadOnlyList<UserLicenseInfo> GetMyLicenses()
        => RequireServices().GetMyLicenses();

    // ---------------------------------------------------------------
    // Scheduler
    // ---------------------------------------------------------------

    /// <summary>Schedule <see cref="OnSchedule"/> to be called at a recurring interval.</summary>
    protected void ScheduleEvery(TimeSpan interval, string jobName)
        => RequireServices().RegisterSchedule(this, interval, jobName);

    /// <summary>Schedule <see cref="OnSchedule"/> to be called every day at the given time (HH:mm, local time).</summary>
    protected void ScheduleDaily(string time, string jobName)
        => RequireServices().RegisterDailySchedule(this, time, jobName);
}
