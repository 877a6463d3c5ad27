/*
 * Records every tick symbol, and per bar period every bar symbol, ever requested, and passes the
 * transport only what each call newly adds. The sets never shrink, so ResubscribeAll and
 * ResubscribeBars can replay everything after a reconnect, at once or after a delay. Each send
 * runs on the thread pool and is skipped while no connected transport is attached.
 */
using AlveVio.SDK.Enums;
using PelviTra.Console.Observability;

namespace PelviTra.Console.MarketData;

/// <summary>
/// Keeps every tick symbol and (symbol, period) bar pair that was ever requested, sends new ones
/// through the hub when it is connected, and all of them again after a reconnect.
/// </summary>
internal sealed class MarketDataSubscriptionManager(IExecutionLogger logger)
{
    private readonly object _gate = new();
    private readonly HashSet<string> _ticks = new(StringComparer.Ordinal);
    private readonly Dictionary<BarPeriod, HashSet<string>> _bars = new();
    private IMarketDataSubscriptionTransport? _transport;

    /// <summary>
    /// Replaced without locking; Send reads it once into a local so one send uses one transport.
    /// </summary>
    public void Attach(IMarketDataSubscriptionTransport transport) => _transport = transport;

    public void RequestTicks(IReadOnlyList<string> symbols)
    {
        string[] added;
        // HashSet.Add returns false for a duplicate, so only new symbols pass, and ToArray runs
        // the filter inside the lock. Example: holding A, a request for A and B sends only B; a
        // repeat sends nothing.
        lock (_gate) added = symbols.Where(_ticks.Add).ToArray();
        if (added.Length > 0) SendTicks(added);
    }

    public void RequestBars(IReadOnlyList<string> symbols, BarPeriod period)
    {
        string[] added;
        lock (_gate)
        {
            if (!_bars.TryGetValue(period, out var set)) _bars[period] = set = new HashSet<string>(StringComparer.Ordinal);
            added = symbols.Where(set.Add).ToArray();
        }
        if (added.Length > 0) SendBars(added, period);
    }

    public void ResubscribeAll()
    {
        string[] ticks;
        lock (_gate) ticks = _ticks.ToArray();
        if (ticks.Length > 0) SendTicks(ticks);
        ResubscribeBars();
    }

    /// <summary>
    /// The caller does not wait; the replay runs on the thread pool once the delay ends.
    /// </summary>
    public void ResubscribeAllLater(TimeSpan delay) => _ = Task.Delay(delay).ContinueWith(_ => ResubscribeAll(), TaskScheduler.Default);

    public void ResubscribeBarsLater(TimeSpan delay) => _ = Task.Delay(delay).ContinueWith(_ => ResubscribeBars(), TaskScheduler.Default);

    public void ReportRejected(IReadOnlyList<string>? rejected, string? timeframe)
    {
        // Null or empty means nothing was rejected; a null timeframe marks the tick feed.
        if (rejected is not { Count: > 0 }) return;
        var feed = timeframe is null ? "tick" : $"{timeframe} bar";
        logger.LogWarning("MarketData", $"MarketDataHub {feed} aboneliğini reddetti: {string.Join(", ", rejected)}");
    }

    private void ResubscribeBars()
    {
        KeyValuePair<BarPeriod, string[]>[] bars;
        // Copied under the lock so sending happens outside it; one call goes out per period
        // carrying all its symbols.
        lock (_gate) bars = _bars.Select(p => KeyValuePair.Create(p.Key, p.Value.ToArray())).ToArray();
        foreach (var (period, symbols) in bars)
            if (symbols.Length > 0) SendBars(symbols, period);
    }

    private void SendTicks(string[] symbols)
        => Send(t => t.SubscribeTicksAsync(symbols, CancellationToken.None), "tick");

    private void SendBars(string[] symbols, BarPeriod period)
        => Send(t => t.SubscribeBarsAsync(symbols, SymbolPolicy.ToHubTimeframe(period), CancellationToken.None), $"{period} bar");

    /// <summary>
    /// While the hub is down nothing is sent: the set is kept, and the next connect sends it all.
    /// </summary>
    private void Send(Func<IMarketDataSubscriptionTransport, Task> send, string feed)
    {
        var transport = _transport;
        if (transport is not { IsConnected: true }) return;
        _ = Task.Run(async () =>
        {
            // A failed send is only logged; its symbols stay recorded and go out again with the
            // next resubscribe.
            try { await send(transport).ConfigureAwait(false); }
            catch (Exception ex) { logger.LogWarning("MarketData", $"{feed} aboneliği gönderilemedi: {ex.Message}"); }
        });
    }
}
