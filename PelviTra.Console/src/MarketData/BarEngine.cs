using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Contracts.MarketData;

namespace PelviTra.Console.MarketData;

/// <summary>
/// Bar aggregation and storage engine.
/// Maintains per-(symbol, BarPeriod) ring buffers.
/// Fires CombinationFirstRequested when a new combination is encountered.
/// Does NOT call cTrader directly.
/// </summary>
public class BarEngine
{
    /// <summary>
    /// Capacity passed to every BarBuffer created here.
    /// </summary>
    private const int RING_BUFFER_SIZE = 500;

    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, BarBuffer> _buffers = new();

    /// <summary>
    /// Registration is tracked apart from buffers. Seeding, canonical updates and bar closes can
    /// create a buffer without registering it, so such combinations are not listed by
    /// GetRegisteredCombinations.
    /// </summary>
    private readonly HashSet<string> _registered = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _regLock = new();

    /// <summary>Fires once when a new (symbol, period) combination is first requested.</summary>
    public event Action<string, BarPeriod>? CombinationFirstRequested;

    /// <summary>Fires whenever a bar closes — robots subscribe here.</summary>
    public event Action<string, BarPeriod, Bar>? BarClosed;

    /// <summary>Fires when an update is invalid, corrected or out of order and the bars need reconciliation.</summary>
    public event Action<string, BarPeriod>? ReconciliationRequired;

    /// <summary>
    /// The upper-cased symbol makes case variants share one buffer. GetRegisteredCombinations
    /// splits on the last '_', so this works only while the period's text contains no '_'.
    /// </summary>
    private static string Key(string symbol, BarPeriod period)
        => $"{symbol.ToUpperInvariant()}_{period}";

    /// <summary>Get the current forming bar for the symbol/period combination.</summary>
    public Bar? GetCurrentBar(string symbol, BarPeriod period)
    {
        // Reading registers the combination. The first read fires CombinationFirstRequested
        // synchronously on the caller's thread.
        EnsureRegistered(symbol, period);
        return _buffers.TryGetValue(Key(symbol, period), out var buf) ? buf.Current : null;
    }

    /// <summary>Get the last N finalized bars.</summary>
    public IReadOnlyList<Bar> GetBars(string symbol, BarPeriod period, int count)
    {
        EnsureRegistered(symbol, period);
        if (!_buffers.TryGetValue(Key(symbol, period), out var buf))
            return Array.Empty<Bar>();
        return buf.GetLast(count);
    }

    /// <summary>
    /// Peek finalized bars WITHOUT registering the combination. GetBars() registers and
    /// publishes CombinationFirstRequested, which drives subscription and reconciliation.
    /// </summary>
    internal IReadOnlyList<Bar> PeekBars(string symbol, BarPeriod period, int count)
    {
        return _buffers.TryGetValue(Key(symbol, period), out var buf)
            ? buf.GetLast(count)
            : Array.Empty<Bar>();
    }

    /// <summary>
    /// Seed the engine with historical finalized bars downloaded at run-create time.
    /// Does NOT trigger CombinationFirstRequested.
    /// </summary>
    public void SeedHistoricalBars(string symbol, BarPeriod period, IEnumerable<Bar> bars)
    {
        var key = Key(symbol, period);
        // Creates the buffer without registering it, so a later GetBars still fires
        // CombinationFirstRequested.
        var buf = _buffers.GetOrAdd(key, _ => new BarBuffer(RING_BUFFER_SIZE));
        buf.Seed(bars);
    }

    /// <summary>
    /// Apply one durable canonical cache/Live bar event. The numeric period remains a compatibility
    /// wrapper around BarPeriod; BarId is the canonical ownership key.
    /// </summary>
    public CanonicalBarApplyResult ApplyCanonicalBarUpdate(
        MarketBarUpdateV2 update,
        BarPeriod period,
        bool isSnapshot = false)
    {
        ArgumentNullException.ThrowIfNull(update);

        // An invalid update is not stored, but reconciliation is still requested for its symbol
        // and period.
        if (!IsValid(update))
        {
            ReconciliationRequired?.Invoke(update.Symbol, period);
            return CanonicalBarApplyResult.RejectedInvalid;
        }

        var key = Key(update.Symbol, period);
        var buffer = _buffers.GetOrAdd(key, _ => new BarBuffer(RING_BUFFER_SIZE));
        var result = buffer.ApplyCanonical(update, period, isSnapshot);

        // Snapshot updates never fire BarClosed. The closed bar is fetched by BarId and open time,
        // and nothing fires if the buffer has no such bar.
        if (result == CanonicalBarApplyResult.AppliedClosed && !isSnapshot)
        {
            var finalBar = buffer.GetFinalByIdentity(update.BarId, update.OpenTimeUtc.UtcDateTime);
            if (finalBar != null)
                BarClosed?.Invoke(update.Symbol, period, finalBar);
        }

        // Corrections and updates buffered for a missing prerequisite or gap leave the stored bars
        // unsettled, so reconciliation is requested. The result is still returned to the caller.
        if (result is CanonicalBarApplyResult.AppliedCorrection
            or CanonicalBarApplyResult.BufferedMissingPrerequisite
            or CanonicalBarApplyResult.BufferedGap)
        {
            ReconciliationRequired?.Invoke(update.Symbol, period);
        }

        return result;
    }

    public void RequestReconciliation(string symbol, BarPeriod period)
    {
        ReconciliationRequired?.Invoke(symbol, period);
    }

    /// <summary>Returns all registered (symbol, barPeriod) combinations.</summary>
    public IReadOnlyList<(string Symbol, BarPeriod Period)> GetRegisteredCombinations()
    {
        lock (_regLock)
        {
            return _registered.Select(key =>
            {
                var i = key.LastIndexOf('_');
                // The text after the last '_' must parse back to a BarPeriod name. Otherwise
                // Enum.Parse throws.
                return (key[..i], Enum.Parse<BarPeriod>(key[(i + 1)..]));
            }).ToArray();
        }
    }

    /// <summary>Called by robot bootstrap when a bar-close event is received from cTrader.</summary>
    public void OnBarCloseReceived(string symbol, BarPeriod period, Bar bar)
    {
        var key = Key(symbol, period);
        var buf = _buffers.GetOrAdd(key, _ => new BarBuffer(RING_BUFFER_SIZE));
        // Marks the caller's Bar instance as closed; it is not copied.
        bar.IsClosed = true;
        buf.Finalize(bar);
        // Handlers run synchronously, after the bar is stored.
        BarClosed?.Invoke(symbol, period, bar);
    }

    /// <summary>
    /// Fires the bar-close event without storing the bar (cache mode, where another buffer is the store).
    /// </summary>
    public void PublishBarClosed(string symbol, BarPeriod period, Bar bar)
    {
        // Also marks the caller's Bar instance as closed.
        bar.IsClosed = true;
        BarClosed?.Invoke(symbol, period, bar);
    }

    /// <summary>Update the current forming bar with a new tick.</summary>
    public void OnTickReceived(string symbol, BarPeriod period, decimal price, long volume = 0)
    {
        var key = Key(symbol, period);
        // Ticks for a combination with no buffer are dropped. No buffer is created here.
        if (_buffers.TryGetValue(key, out var buf))
            buf.UpdateCurrent(price, volume);
    }

    private static bool IsValid(MarketBarUpdateV2 update)
    {
        // Time must equal OpenTimeUtc in Unix seconds; for example, Time 60 means 60 seconds past
        // the epoch. High must be at least max(Open, Close) and Low at most min(Open, Close).
        // Volume must be finite, non-negative and no larger than long.MaxValue.
        if (update.SchemaVersion != 2
            || string.IsNullOrWhiteSpace(update.BarId)
            || string.IsNullOrWhiteSpace(update.EventId)
            || string.IsNullOrWhiteSpace(update.Order)
            || string.IsNullOrWhiteSpace(update.Symbol)
            || string.IsNullOrWhiteSpace(update.Resolution)
            || update.Time <= 0
            || update.OpenTimeUtc == default
            || update.OpenTimeUtc.ToUnixTimeSeconds() != update.Time
            || !MarketBarEventKinds.IsSupported(update.EventKind)
            || !IsFinitePositive(update.Open)
            || !IsFinitePositive(update.High)
            || !IsFinitePositive(update.Low)
            || !IsFinitePositive(update.Close)
            || update.High < Math.Max(update.Open, update.Close)
            || update.Low > Math.Min(update.Open, update.Close)
            || !double.IsFinite(update.Volume)
            || update.Volume < 0
            || update.Volume > long.MaxValue
            || update.TickCount < 0)
        {
            return false;
        }

        // Revision rules by kind: provisional is open with revision 0, closed has revision 1 or
        // more, corrected has revision 2 or more. Any other kind is invalid.
        return update.EventKind switch
        {
            "provisional" => !update.IsClosed && update.Revision == 0,
            "closed" => update.IsClosed && update.Revision >= 1,
            "corrected" => update.IsClosed && update.Revision > 1,
            _ => false
        };
    }

    private static bool IsFinitePositive(double value)
        => double.IsFinite(value) && value > 0;

    private void EnsureRegistered(string symbol, BarPeriod period) => Register(symbol, period);

    /// <summary>
    /// Registers combination and fires CombinationFirstRequested exactly once.
    /// Idempotent — returns false if already registered.
    /// </summary>
    public bool Register(string symbol, BarPeriod period)
    {
        var key = Key(symbol, period);
        bool isNew;
        // Only the caller whose Add succeeds sees isNew, so the event fires once per key. Handlers
        // run without the registration lock held.
        lock (_regLock) { isNew = _registered.Add(key); }
        if (isNew)
        {
            // TryAdd keeps a buffer that seeding or earlier updates already filled.
            _buffers.TryAdd(key, new BarBuffer(RING_BUFFER_SIZE));
            // Handlers receive the upper-cased symbol, whatever case the caller used.
            CombinationFirstRequested?.Invoke(symbol.ToUpperInvariant(), period);
        }
        return isNew;
    }
}
