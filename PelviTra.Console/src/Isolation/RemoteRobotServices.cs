/*
 * Serves one robot that runs inside a worker process: it checks and normalizes arguments locally,
 * records subscriptions in the robot's own Subscriptions set, and forwards each request by
 * operation name to the parent over WorkerRpcClient. Subscription methods send only entries not
 * already recorded, and undo the local record if the RPC throws, so the worker's view and the
 * parent's stay aligned. Market data, order, account, symbol-list and license calls pass straight
 * through; order calls use a 90-second timeout and history a four-minute one. Schedules go to the
 * in-process JobSchedulerService, and each firing calls dispatchSchedule with this robot and the
 * job name.
 */
using System.Collections.Concurrent;
using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Internal;
using AlveVio.SDK.Models;
using PelviTra.Contracts.Realtime;
using PelviTra.Console.MarketData;
using PelviTra.Console.Robots;
using PelviTra.Console.Scheduler;
using PelviTra.Console.Services;
using System.Collections.Generic;
using System.Linq;

namespace PelviTra.Console.Isolation;

internal sealed class RemoteRobotServices : IRobotServices
{
    /// <summary>
    /// Makes the local add/remove and the matching RPC of account subscribe and unsubscribe one
    /// step, so two threads cannot interleave them on the same instance.
    /// </summary>
    private readonly object _accountSubscriptionGate = new();
    /// <summary>
    /// Does the same for tick subscriptions; bar and price subscriptions in Subscribe take no lock.
    /// </summary>
    private readonly object _tickSubscriptionGate = new();
    private WorkerRpcClient rpc;
    private readonly JobSchedulerService scheduler;
    private readonly LoadedRobot robot;
    private readonly Action<LoadedRobot, string> dispatchSchedule;
    /// <summary>
    /// Shared by send, both cancel overloads and update.
    /// </summary>
    private static readonly TimeSpan OrderTimeout = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Used only by getHistoricalData; the symbol-list calls pass no timeout at all.
    /// </summary>
    private static readonly TimeSpan HistoryTimeout = TimeSpan.FromMinutes(4);

    public RemoteRobotServices(WorkerRpcClient rpc, JobSchedulerService scheduler, LoadedRobot robot, Action<LoadedRobot, string> dispatchSchedule)
    {
        this.rpc = rpc;
        this.scheduler = scheduler;
        this.robot = robot;
        this.dispatchSchedule = dispatchSchedule;
    }

    /// <summary>
    /// Every symbol is normalized and every period checked before anything is registered, so an
    /// invalid input throws with the subscription state unchanged.
    /// </summary>
    public void Subscribe(Robot caller, IReadOnlyList<string> symbols, IReadOnlyList<BarPeriod> periods)
    {
        EnsureOwnRobot(caller);
        ArgumentNullException.ThrowIfNull(symbols);
        ArgumentNullException.ThrowIfNull(periods);
        var normalized = new List<string>(symbols.Count);
        foreach (var symbol in symbols)
            normalized.Add(SymbolPolicy.Normalize(symbol));
        var periodList = new List<BarPeriod>(periods.Count);
        // Distinct means a repeated period is validated and paired with symbols once.
        foreach (var period in periods.Distinct())
        {
            if (!SymbolPolicy.IsDefined(period)) throw new ArgumentOutOfRangeException(nameof(periods), period, "Geçersiz bar periyodu.");
            // Only live periods can be streamed; other periods are rejected here but still
            // accepted by GetHistoricalDataAsync.
            if (!SymbolPolicy.IsLive(period))
                throw new ArgumentException(
                    $"{period} periyodu canlı akışta yok; bu periyodun verisi için GetHistoricalDataAsync kullanın.", nameof(periods));
            periodList.Add(period);
        }

        var priceTargets = new List<string>();
        var barPeriods = new HashSet<BarPeriod>();
        // Ordinal matching agrees with the Distinct and Union calls below, so symbols differing
        // only in case stay separate.
        var barTargets = new HashSet<string>(StringComparer.Ordinal);
        var addedBars = new List<(string Symbol, BarPeriod Period)>();
        // Example: if X already has a price entry but no (X, P1) bar, priceTargets stays empty,
        // barTargets becomes {X}, and the request carries [X] with [P1].
        foreach (var symbol in normalized.Distinct(StringComparer.Ordinal))
        {
            if (robot.Subscriptions.AddPrice(symbol)) priceTargets.Add(symbol);
            foreach (var period in periodList)
                if (robot.Subscriptions.AddBar(symbol, period))
                {
                    barPeriods.Add(period);
                    barTargets.Add(symbol);
                    addedBars.Add((symbol, period));
                }
        }

        // Everything requested is already recorded, so no RPC is made.
        if (priceTargets.Count == 0 && barPeriods.Count == 0)
            return; // her şey zaten kayıtlı

        // The request carries only a symbol set and a period set, not the exact pairs held in
        // addedBars.
        var payloadSymbols = priceTargets.Union(barTargets, StringComparer.Ordinal).ToArray();

        try
        {
            // The returned bool is not inspected; only an exception triggers the rollback below.
            rpc.Call<bool>("subscribe", new SubscribeRequest(payloadSymbols, barPeriods.ToArray()));
        }
        catch
        {
            // Roll back only what this call added, as SubscribeTicks does, so a retry sends these
            // entries to the parent again instead of finding them already registered.
            foreach (var symbol in priceTargets) robot.Subscriptions.RemovePrice(symbol);
            foreach (var (symbol, period) in addedBars) robot.Subscriptions.RemoveBar(symbol, period);
            throw;
        }
    }

    public void SubscribeTicks(Robot caller, IReadOnlyList<string> symbols)
    {
        EnsureOwnRobot(caller);
        var normalized = RobotServices.NormalizeSubscriptionSymbols(symbols);
        lock (_tickSubscriptionGate)
        {
            // ToArray runs AddTick for each symbol inside the lock, so the symbols are recorded
            // before the RPC and missing holds only the ones newly added.
            var missing = normalized.Where(robot.Subscriptions.AddTick).ToArray();
            if (missing.Length == 0) return;
            try
            {
                rpc.Call<bool>("subscribeTicks", new SubscribeTicksRequest(missing));
            }
            catch
            {
                foreach (var symbol in missing) robot.Subscriptions.RemoveTick(symbol);
                throw;
            }
        }
    }

    /// <summary>
    /// Symbol is normalized locally; the parent supplies the price.
    /// </summary>
    public decimal GetPrice(string symbol) =>
        rpc.Call<decimal>("getPrice", new SymbolRequest(SymbolPolicy.Normalize(symbol)));

    public decimal GetLastPrice(string symbol) =>
        rpc.Call<decimal>("getLastPrice", new SymbolRequest(SymbolPolicy.Normalize(symbol)));

    /// <summary>
    /// Records a live bar locally through TrackBarUsage but sends no subscribe request; the parent
    /// may answer with null.
    /// </summary>
    public Bar? GetCurrentBar(string symbol, BarPeriod period)
    {
        var normalized = TrackBarUsage(symbol, period);
        return rpc.CallNullable<Bar>("getCurrentBar", new BarRequest(normalized, period));
    }

    public IReadOnlyList<Bar> GetBars(string symbol, BarPeriod period, int count)
    {
        var normalized = TrackBarUsage(symbol, period);
        // count is passed to the parent without a local check.
        return rpc.Call<List<Bar>>("getBars", new BarsRequest(normalized, period, count));
    }

    public async Task<IReadOnlyList<Bar>> GetHistoricalDataAsync(string symbol, BarPeriod period, int count, CancellationToken cancellationToken = default)
    {
        // Unlike Subscribe, any defined period is allowed here, and nothing is recorded in
        // Subscriptions.
        if (!SymbolPolicy.IsDefined(period))
            throw new ArgumentOutOfRangeException(nameof(period), period, "Geçersiz bar periyodu.");
        return await rpc.CallAsync<List<Bar>>("getHistoricalData", new BarsRequest(SymbolPolicy.Normalize(symbol), period, count), cancellationToken, HistoryTimeout).ConfigureAwait(false);
    }

    /// <summary>
    /// Canlı emir akışı; burası yalnız aktarımdır.
    /// </summary>
    public async Task<OrderResult> SendOrderAsync(OrderRequest order, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(order);
        // The order is forwarded unchanged, with the caller's token and the 90-second timeout.
        return await rpc.CallAsync<OrderResult>("sendOrder", order, cancellationToken, OrderTimeout).ConfigureAwait(false);
    }

    public async Task<OrderResult> CancelOrderAsync(string orderId, CancellationToken cancellationToken = default)
    {
        // This overload sends null symbol and account number, leaving the parent to identify the
        // order from its id.
        return await rpc.CallAsync<OrderResult>(
            "cancelOrder",
            new CancelOrderRequest(orderId, null, null),
            cancellationToken,
            OrderTimeout).ConfigureAwait(false);
    }

    public Task<OrderResult> UpdateOrderAsync(OrderUpdateRequest order, CancellationToken cancellationToken = default)
    {
        // The method is not async, so a null order throws directly to the caller, while
        // SendOrderAsync reports the same error through its returned task.
        ArgumentNullException.ThrowIfNull(order);
        return rpc.CallAsync<OrderResult>("updateOrder", order, cancellationToken, OrderTimeout);
    }

    /// <inheritdoc />
    public async Task<OrderResult> CancelOrderAsync(
        string orderId,
        string symbol,
        string accountNumber,
        CancellationToken cancellationToken = default)
    {
        return await rpc.CallAsync<OrderResult>(
            "cancelOrder",
            new CancelOrderRequest(orderId, symbol, accountNumber),
            cancellationToken,
            OrderTimeout).ConfigureAwait(false);
    }
    public IReadOnlyList<BrokerageAccount> GetMyAccounts() =>
        rpc.Call<List<BrokerageAccount>>("getMyAccounts");

    /// <summary>
    /// Aracı kurum + hesap portföy/emir geri çağrısına abone olur.
    /// </summary>
    public void SubscribeToAccount(Robot caller, string brokerageCode, string accountNumber)
    {
        // Identifiers are normalized before the lock; invalid ones throw before any state changes.
        EnsureOwnRobot(caller);
        var payload = NormalizeAccount(brokerageCode, accountNumber);
        lock (_accountSubscriptionGate)
        {
            // A false result means the account is already subscribed, so no RPC is sent.
            if (!robot.Subscriptions.AddAccount(payload.BrokerageCode, payload.AccountNumber)) return;
            try
            {
                rpc.Call<bool>("subscribeToAccount", payload);
            }
            catch
            {
                robot.Subscriptions.RemoveAccount(payload.BrokerageCode, payload.AccountNumber);
                throw;
            }
        }
    }

    public void UnsubscribeFromAccount(Robot caller, string brokerageCode, string accountNumber)
    {
        // Mirrors SubscribeToAccount: the local entry is removed first and restored if the RPC
        // throws.
        EnsureOwnRobot(caller);
        var payload = NormalizeAccount(brokerageCode, accountNumber);
        lock (_accountSubscriptionGate)
        {
            // Nothing was recorded for this account, so the parent is not contacted.
            if (!robot.Subscriptions.RemoveAccount(payload.BrokerageCode, payload.AccountNumber)) return;
            try
            {
                rpc.Call<bool>("unsubscribeFromAccount", payload);
            }
            catch
            {
                robot.Subscriptions.AddAccount(payload.BrokerageCode, payload.AccountNumber);
                throw;
            }
        }
    }

    /// <inheritdoc />
    public Task<SymbolList> CreateSymbolListAsync(string name, IReadOnlyList<string> symbolCodes, CancellationToken cancellationToken = default)
        => rpc.CallAsync<SymbolList>("createSymbolList", new CreateSymbolListRequest(name, symbolCodes), cancellationToken);

    /// <inheritdoc />
    public Task<SymbolList> UpdateSymbolListAsync(int id, string name, IReadOnlyList<string> symbolCodes, CancellationToken cancellationToken = default)
        => rpc.CallAsync<SymbolList>("updateSymbolList", new UpdateSymbolListRequest(id, name, symbolCodes), cancellationToken);

    /// <inheritdoc />
    public Task DeleteSymbolListAsync(int id, CancellationToken cancellationToken = default)
        => rpc.CallAsync<bool>("deleteSymbolList", new DeleteSymbolListRequest(id), cancellationToken);

    /// <inheritdoc />
    public UserLicense GetUserLicense() => rpc.Call<UserLicense>("getUserLicense");

    /// <inheritdoc />
    public UserPlanInfo? GetMyPlan() => rpc.CallNullable<UserPlanInfo>("getMyPlan");

    /// <inheritdoc />
    public IReadOnlyList<UserLicenseInfo> GetMyLicenses() => rpc.Call<List<UserLicenseInfo>>("getMyLicenses");

    /// <summary>
    /// Sabit aralıklı iş kaydı.
    /// </summary>
    public void RegisterSchedule(Robot caller, TimeSpan interval, string jobName)
    {
        // The closure captures this robot and the trimmed name, so each firing goes through the
        // engine's dispatcher rather than into the robot directly; interval is not checked here.
        EnsureOwnRobot(caller);
        var name = RequireJobName(jobName);
        scheduler.ScheduleEvery(interval, () => dispatchSchedule(robot, name));
    }

    /// <inheritdoc />
    public void RegisterDailySchedule(Robot caller, string time, string jobName)
    {
        EnsureOwnRobot(caller);
        var name = RequireJobName(jobName);
        // The time string is handed to the scheduler without local parsing.
        scheduler.ScheduleDaily(time, () => dispatchSchedule(robot, name));
    }

    /// <summary>
    /// Validates the period, normalizes the symbol, and records the bar locally only for live
    /// periods; the AddBar result is ignored and no RPC is made.
    /// </summary>
    private string TrackBarUsage(string symbol, BarPeriod period)
    {
        if (!SymbolPolicy.IsDefined(period)) throw new ArgumentOutOfRangeException(nameof(period), period, "Geçersiz bar periyodu.");
        var normalized = SymbolPolicy.Normalize(symbol);
        if (SymbolPolicy.IsLive(period)) robot.Subscriptions.AddBar(normalized, period);
        return normalized;
    }

    private void EnsureOwnRobot(Robot caller)
    {
        // Reference equality means a robot cannot subscribe or schedule through services built for
        // another robot, even one that compares equal.
        if (!ReferenceEquals(caller, robot.Instance))
            throw new InvalidOperationException("Bir robot yalnız kendi adına abonelik/zamanlama yapabilir.");
    }

    /// <summary>
    /// The brokerage code is checked first, so when both identifiers are invalid the error names
    /// brokerageCode.
    /// </summary>
    private static AccountSubscriptionRequest NormalizeAccount(string brokerageCode, string accountNumber)
    {
        if (!ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier(brokerageCode, out var normalizedBrokerage))
            throw new ArgumentException("Aracı kurum kodu geçersiz.", nameof(brokerageCode));
        if (!ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier(accountNumber, out var normalizedAccount))
            throw new ArgumentException("Hesap numarası geçersiz.", nameof(accountNumber));
        return new AccountSubscriptionRequest(normalizedBrokerage, normalizedAccount);
    }

    private static string RequireJobName(string jobName)
    {
        // Example: "  nightly  " becomes "nightly"; null or whitespace fails, and so does a name
        // longer than 100 characters after trimming.
        var normalized = jobName?.Trim();
        if (string.IsNullOrEmpty(normalized) || normalized.Length > 100)
            throw new ArgumentException("İş adı (jobName) 1-100 karakter olmalıdır.", nameof(jobName));
        return normalized;
    }
}
