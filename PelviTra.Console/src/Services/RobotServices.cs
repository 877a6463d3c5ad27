/*
 * Gives robot code one entry point for market data, orders, accounts and license lookups,
 * forwarding calls to the services passed into the constructor and falling back to empty or failed
 * results when an optional broker service is null. Public lookups normalize the symbol before
 * touching the tick cache, bar engine or history client. Events from the bar engine and tick cache
 * drive live subscriptions and bar reconciliation: a first request for a symbol opens its tick
 * stream, and a first request for a symbol and period opens its bar stream and schedules a
 * reconciliation. Reconciliation runs at most once at a time per symbol and period, with a shared
 * cap of eight passes at once, and history failures are logged once per distinct problem.
 */
using System.Net;
using System.Collections.Concurrent;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.Trading;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace PelviTra.Console.Services;

internal sealed partial class RobotServices
{
    /// <summary>
    /// Minimum gap between background last-price fetches for one symbol; GetLastPrice stores now
    /// plus this value as the next allowed attempt.
    /// </summary>
    private static readonly TimeSpan LastPriceRetryInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Upper bound on closed bars GetBars returns; a request for 800 bars is cut to 500.
    /// </summary>
    internal const int RingBackfillBars = 500;
    /// <summary>
    /// GetHistoricalDataAsync waits out a rate limit at most this many times, so one call makes at
    /// most three requests before the rate-limit exception reaches the caller.
    /// </summary>
    private const int MaxDirectHistoryRateLimitWaits = 2;
    private const int MaxRateLimitWaitsPerReconciliation = 10;
    private static readonly TimeSpan[] BarReconciliationRetryDelays =
    {
        TimeSpan.FromMilliseconds(250),
        TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15)
    };
    private readonly TickCache _tickCache;
    private readonly BarEngine _barEngine;
    private readonly HistoricalBarsClient _history;
    private readonly MarketDataSubscriptionManager? _subscriptions;
    private readonly AccountDirectory? _accounts;
    private readonly OrderGateway? _orders;
    internal PortfolioStreamClient? AccountStream { get; }
    internal SymbolListClient? SymbolLists { get; }
    private readonly IExecutionLogger _logger;
    private readonly Func<UserLicense?> _getLicense;
    private readonly Func<UserPlanInfo?> _getPlan;
    private readonly Func<IReadOnlyList<UserLicenseInfo>> _getLicenses;
    /// <summary>
    /// Next UTC time a background last-price fetch may start, keyed by normalized symbol.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _lastPriceNextAttemptUtc =
        new(StringComparer.Ordinal);
    /// <summary>
    /// One state object per symbol:period key, created on the first reconciliation request and
    /// reused afterwards, so its Dirty and Running flags carry across passes.
    /// </summary>
    private readonly ConcurrentDictionary<string, BarReconciliationState> _barReconciliations =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Only the keys matter here; the dictionary works as a concurrent set that lets each history
    /// problem be logged once.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _reportedHistoryProblems =
        new(StringComparer.Ordinal);
    /// <summary>
    /// Shared by all keys: at most eight reconciliation passes hold a slot at once, and the rest
    /// wait in WaitAsync.
    /// </summary>
    private readonly SemaphoreSlim _barReconciliationConcurrency = new(8, 8);

    private sealed class BarReconciliationState
    {
        public BarReconciliationState(string symbol, BarPeriod period)
        {
            Symbol = symbol;
            Period = period;
        }

        public string Symbol { get; }
        public BarPeriod Period { get; }
        /// <summary>
        /// Dirty and Running are plain int fields rather than properties because Interlocked and
        /// Volatile need a ref to them; Dirty at 1 means another pass is wanted, Running at 1 means
        /// a runner task owns this state.
        /// </summary>
        public int Dirty;
        public int Running;
    }

    public RobotServices(
        TickCache tickCache,
        BarEngine barEngine,
        HistoricalBarsClient history,
        MarketDataSubscriptionManager? subscriptions,
        AccountDirectory? accounts,
        OrderGateway? orders,
        IExecutionLogger logger,
        Func<UserLicense?> getLicense,
        Func<UserPlanInfo?> getPlan,
        Func<IReadOnlyList<UserLicenseInfo>> getLicenses,
        PortfolioStreamClient? accountStream = null,
        SymbolListClient? symbolLists = null)
    {
        // The optional services may be null, which the order, account and subscription methods
        // treat as dev mode.
        _tickCache = tickCache;
        _barEngine = barEngine;
        _history = history;
        _subscriptions = subscriptions;
        _accounts = accounts;
        _orders = orders;
        _logger = logger;
        _getLicense = getLicense;
        _getPlan = getPlan;
        _getLicenses = getLicenses;
        AccountStream = accountStream;
        SymbolLists = symbolLists;

        // Handlers are attached at construction, so engine and cache events can reach this
        // instance as soon as it exists.
        _barEngine.ReconciliationRequired += OnBarReconciliationRequired;
        _barEngine.CombinationFirstRequested += OnCombinationFirstRequested;
        _tickCache.SymbolFirstRequested += OnSymbolFirstRequested;
    }

    /// <summary>Veri aboneliklerini kurar: sembollerin tick akışı açılır ve her (sembol, periyot)
    /// çifti bar motoruna kaydedilir. Canlı akışta olmayan periyot reddedilir.</summary>
    public void Subscribe(IReadOnlyList<string> symbols, IReadOnlyList<BarPeriod> periods)
    {
        ArgumentNullException.ThrowIfNull(periods);
        // Normalized and de-duplicated ordinally; a null list throws here.
        string[] normalizedSymbols = NormalizeSubscriptionSymbols(symbols);
        foreach (BarPeriod period in periods)
        {
            // Every period is checked before any subscription work, so one bad period throws
            // without opening tick streams or registering any pair.
            if (!SymbolPolicy.IsDefined(period) || !SymbolPolicy.IsLive(period))
                throw new ArgumentOutOfRangeException(nameof(periods), period, "Bu periyot canlı akışta yok.");
        }
        // An empty symbol list skips the tick request, and the loop below then registers nothing.
        if (normalizedSymbols.Length > 0) RequestTicks(normalizedSymbols);
        // Distinct keeps a repeated period from registering the same pairs twice.
        foreach (BarPeriod period in periods.Distinct())
        {
            foreach (string symbol in normalizedSymbols) _barEngine.Register(symbol, period);
        }
    }

    internal static string[] NormalizeSubscriptionSymbols(IReadOnlyList<string> symbols)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        return symbols.Select(SymbolPolicy.Normalize).Distinct(StringComparer.Ordinal).ToArray();
    }

    /// <summary>Sessiz tick aboneliği: bar akışı kurmadan bir sembolün fiyatına erişim açar.
    /// DEV modunda (çevrimdışı) no-op.</summary>
    internal void RequestTicks(IReadOnlyList<string> symbols)
    {
        _subscriptions?.RequestTicks(symbols);
    }

    private void OnCombinationFirstRequested(string symbol, BarPeriod period)
    {
        // A new pair gets its live bar stream requested and then goes through the same
        // reconciliation path as an engine-raised request.
        _subscriptions?.RequestBars(new[] { symbol }, period);
        OnBarReconciliationRequired(symbol, period);
    }

    private void OnSymbolFirstRequested(string symbol)
        => _subscriptions?.RequestTicks(new[] { symbol });

    /// <summary>Önbellekteki son tick fiyatı; veri yoksa 0.</summary>
    public decimal GetPrice(string symbol) => _tickCache.GetPrice(SymbolPolicy.Normalize(symbol));

    /// <summary>Son fiyat: tick önbelleğinde yoksa arka planda son 1 dakikalık bar çekilir ve kapanışı
    /// önbelleğe yazılır (en fazla 30 sn'de bir deneme). Dönüş o anki önbellek değeridir; yoksa 0.</summary>
    public decimal GetLastPrice(string symbol)
    {
        string normalized = SymbolPolicy.Normalize(symbol);
        decimal cached = _tickCache.GetPrice(normalized);
        // A positive cached price is returned at once and no fetch is attempted.
        if (cached > 0m) return cached;
        DateTime now = DateTime.UtcNow;
        // Inside the retry window the cached value is returned without fetching; a miss at
        // 10:00:00 stores 10:00:30, so a call at 10:00:10 just returns the cache.
        if (_lastPriceNextAttemptUtc.TryGetValue(normalized, out DateTime nextAttemptUtc)
            && now < nextAttemptUtc) return cached;
        // Claims the next slot atomically: TryAdd wins for a new symbol, TryUpdate wins only if
        // the stored time still equals the one read above, so when threads race just one starts a
        // fetch and the others return.
        if (!_lastPriceNextAttemptUtc.TryAdd(normalized, now.Add(LastPriceRetryInterval))
            && !_lastPriceNextAttemptUtc.TryUpdate(
                normalized, now.Add(LastPriceRetryInterval), nextAttemptUtc)) return cached;

        // Fire-and-forget: this call returns the current cached value, and the fetched one-minute
        // close only shows up on later calls after TrySeedPrice writes it.
        _ = Task.Run(async () =>
        {
            try
            {
                Bar? last = (await _history.GetAsync(normalized, BarPeriod.Min1, 1).ConfigureAwait(false))
                    .Bars.LastOrDefault();
                if (last is not null) _tickCache.TrySeedPrice(normalized, last.Close);
            }
            catch (Exception ex)
            {
                // A null period selects the last-price wording and key in the report.
                ReportHistoryProblem(normalized, null, ex);
            }
        });
        return cached;
    }

    /// <summary>Periyodun açık barı; veri yoksa null.</summary>
    public Bar? GetCurrentBar(string symbol, BarPeriod period)
        => _barEngine.GetCurrentBar(SymbolPolicy.Normalize(symbol), period);

    /// <summary>En yeni count kapalı bar (en fazla RingBackfillBars); veri yoksa boş.</summary>
    public IReadOnlyList<Bar> GetBars(string symbol, BarPeriod period, int count)
        => count > 0
            ? _barEngine.GetBars(SymbolPolicy.Normalize(symbol), period,
                Math.Min(count, RingBackfillBars))
            : Array.Empty<Bar>();

    /// <summary>Robotun broker geçmiş isteği: dönen barlar bar motoruna tohumlanır, kısmi yanıt
    /// uyarı olarak raporlanır; hız sınırında en fazla iki kez bekleyip yineler.</summary>
    public async Task<IReadOnlyList<Bar>> GetHistoricalDataAsync(
        string symbol,
        BarPeriod period,
        int count,
        CancellationToken cancellationToken = default)
    {
        string normalized = SymbolPolicy.Normalize(symbol);
        // A non-positive count returns an empty list without any request.
        if (count <= 0) return Array.Empty<Bar>();
        int rateLimitWaits = 0;
        while (true)
        {
            try
            {
                HistoricalBarsPage page =
                    await _history.GetAsync(normalized, period, count, cancellationToken)
                        .ConfigureAwait(false);
                // A partial page is still seeded and returned; its warning is logged once per
                // symbol and period.
                if (page.IsPartial) ReportPartial(normalized, period);
                if (page.Bars.Count > 0)
                    _barEngine.SeedHistoricalBars(normalized, period, page.Bars);
                return page.Bars;
            }
            catch (HistoricalBarsRateLimitedException ex)
                when (rateLimitWaits < MaxDirectHistoryRateLimitWaits)
            {
                // Waits the server's RetryAfter; cancellation during the wait throws out of the
                // loop.
                await Task.Delay(ex.RetryAfter, cancellationToken).ConfigureAwait(false);
            }
            // Reached only after a wait, since success returns; once the count hits two the filter
            // stops matching and the third rate-limit exception propagates.
            rateLimitWaits++;
        }
    }

    private void OnBarReconciliationRequired(string symbol, BarPeriod period)
    {
        // Key and stored symbol are upper-cased, so symbols differing only in case share one
        // state.
        string key = symbol.ToUpperInvariant() + ":" + period;
        var state = _barReconciliations.GetOrAdd(
            key, _ => new BarReconciliationState(symbol.ToUpperInvariant(), period));
        // Dirty is set before the start attempt, so a runner already in progress will see it and
        // loop again.
        Interlocked.Exchange(ref state.Dirty, 1);
        TryStartBarReconciliation(state);
    }

    private void TryStartBarReconciliation(BarReconciliationState state)
    {
        // Only the caller that flips Running from 0 to 1 starts a task; the others rely on that
        // runner picking up Dirty.
        if (Interlocked.CompareExchange(ref state.Running, 1, 0) != 0) return;
        _ = Task.Run(() => RunBarReconciliationAsync(state));
    }

    private async Task RunBarReconciliationAsync(BarReconciliationState state)
    {
        try
        {
            do
            {
                // Dirty is cleared before the pass, so a request arriving during the pass sets it
                // again and causes one more pass instead of being lost.
                Interlocked.Exchange(ref state.Dirty, 0);
                // The slot is taken per pass, not per runner, so a busy key gives its slot back
                // between passes.
                await _barReconciliationConcurrency.WaitAsync().ConfigureAwait(false);
                try
                {
                    await ReconcileBarsWithRetryAsync(state.Symbol, state.Period).ConfigureAwait(false);
                }
                finally
                {
                    _barReconciliationConcurrency.Release();
                }
            } while (Volatile.Read(ref state.Dirty) == 1);
        }
        finally
        {
            // Running is released before Dirty is read again: a request that came after the loop's
            // last check, while Running was still 1, would otherwise be stranded, so this re-check
            // starts a new runner for it. The finally also runs when a pass throws, so a failure
            // does not leave the key marked as running.
            Volatile.Write(ref state.Running, 0);
            if (Volatile.Read(ref state.Dirty) == 1) TryStartBarReconciliation(state);
        }
    }

    /// <summary>
    /// Bad request, not found, forbidden and unauthorized count as permanent; any other status, or
    /// null, does not.
    /// </summary>
    private static bool IsPermanent(HttpStatusCode? status)
        => status is HttpStatusCode.BadRequest or HttpStatusCode.NotFound
            or HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized;

    private void ReportHistoryProblem(string symbol, BarPeriod? period, Exception ex)
    {
        string scope = period is null ? "son fiyat" : $"{period} geçmiş bar";
        // The exception type is part of the key, so a new kind of failure for the same symbol and
        // scope is still logged once.
        string key = $"{symbol}|{scope}|{ex.GetType().Name}";
        // TryAdd fails for a key already seen, which keeps repeated failures from flooding the
        // log.
        if (!_reportedHistoryProblems.TryAdd(key, 0)) return;
        _logger.LogWarning("MarketData", $"{symbol} {scope} alınamadı: {ex.Message}");
    }

    private void ReportPartial(string symbol, BarPeriod period)
    {
        // The partial suffix keeps this key apart from exception keys for the same symbol.
        string key = $"{symbol}|{period}|partial";
        if (!_reportedHistoryProblems.TryAdd(key, 0)) return;
        _logger.LogWarning("MarketData", $"{symbol} {period} geçmişi şu an eksik döndü " +
            "(veri arşivinin bir kısmına ulaşılamadı); eldeki barlar kullanılıyor, " +
            "bağlantı yenilendiğinde tekrar yüklenecek.");
    }

    /// <summary>Emri broker yoluyla gönderir. DEV modunda broker bağlı değildir; emir gönderilmez
    /// ve başarısız bir sonuç döner.</summary>
    public Task<OrderResult> SendOrderAsync(OrderRequest order, CancellationToken cancellationToken = default)
        => _orders?.SendAsync(order, cancellationToken) ?? Task.FromResult(DevModeOrderResult());

    /// <summary>
    /// As with SendOrderAsync, a null gateway yields the dev-mode failure result rather than
    /// throwing.
    /// </summary>
    public Task<OrderResult> UpdateOrderAsync(OrderUpdateRequest order, CancellationToken cancellationToken = default)
        => _orders?.UpdateAsync(order, cancellationToken) ?? Task.FromResult(DevModeOrderResult());

    public Task<OrderResult> CancelOrderAsync(
        string orderId,
        string? symbol,
        string? accountNumber,
        CancellationToken cancellationToken = default)
        => _orders?.CancelAsync(orderId, symbol, accountNumber, cancellationToken)
            ?? Task.FromResult(DevModeOrderResult());

    /// <summary>Hesap bilgisi: DEV modunda boş liste.</summary>
    public async Task<IReadOnlyList<BrokerageAccount>> GetMyAccountsAsync(CancellationToken cancellationToken = default)
        => _accounts == null
            ? Array.Empty<BrokerageAccount>()
            : await _accounts.GetAsync(cancellationToken: cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Result returned by every order call when no gateway exists: IsSuccess false, status
    /// Cancelled and error code dev_mode.
    /// </summary>
    private static OrderResult DevModeOrderResult() => new()
    {
        IsSuccess = false,
        Status = OrderStatus.Cancelled,
        ErrorCode = "dev_mode",
        ErrorMessage = "DEV modunda emir gönderilmez."
    };

    /// <summary>Kullanıcı lisansı: DEV modunda null.</summary>
    public UserLicense? GetUserLicense() => _getLicense();

    /// <summary>Plan/kota bilgisi: DEV modunda null.</summary>
    public UserPlanInfo? GetMyPlan() => _getPlan();

    /// <summary>Kullanıcının tüm lisansları; DEV/çevrimdışı modda boş liste.</summary>
    public IReadOnlyList<UserLicenseInfo> GetMyLicenses() => _getLicenses();
}
