using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Contracts.MarketData;

namespace PelviTra.Console.MarketData;

/// <summary>
/// What a canonical bar update did to a buffer.
/// </summary>
public enum CanonicalBarApplyResult
{
    RejectedInvalid = 0,
    /// <summary>A provisional revision updated the forming bar.</summary>
    Applied = 1,
    /// <summary>The first closed revision of a bar sealed it into the ring.</summary>
    AppliedClosed = 2,
    /// <summary>The next revision of a closed bar replaced it.</summary>
    AppliedCorrection = 3,
    /// <summary>
    /// Kept, but what it builds on is missing (a correction for a bar never seen) or disagrees (a
    /// BarId that another open time owns); the history has to be reloaded.
    /// </summary>
    BufferedMissingPrerequisite = 4,
    /// <summary>Kept, but revisions were skipped in between; the history has to be reloaded.</summary>
    BufferedGap = 5,
    /// <summary>A revision or order the buffer already holds or has passed; nothing changed.</summary>
    IgnoredStale = 6
}

/// <summary>
/// The closed bars of one (symbol, period), oldest first and at most <c>capacity</c> of them,
/// plus the forming bar. Hub callbacks, robot reads and seeding reach it concurrently, so every
/// member takes the lock and readers get copies.
/// </summary>
internal sealed class BarBuffer
{
    private readonly object _lock = new();
    private readonly int _capacity;
    private readonly SortedList<DateTime, Entry> _closed = new();
    private Entry? _current;

    /// <summary>
    /// BarId and Revision are null for bars that came from history or a local close, which carry
    /// no canonical identity; any canonical revision may then take their place.
    /// </summary>
    private sealed record Entry(Bar Bar, string? BarId, int? Revision, string? Order);

    public BarBuffer(int capacity) => _capacity = Math.Max(1, capacity);

    public Bar? Current
    {
        get { lock (_lock) return _current is null ? null : Copy(_current.Bar); }
    }

    public IReadOnlyList<Bar> GetLast(int count)
    {
        lock (_lock)
        {
            var take = Math.Clamp(count, 0, _closed.Count);
            return _closed.Values.Skip(_closed.Count - take).Select(e => Copy(e.Bar)).ToArray();
        }
    }

    /// <summary>History is authoritative: each seeded bar replaces the bar of its open time.</summary>
    public void Seed(IEnumerable<Bar> bars)
    {
        lock (_lock)
        {
            foreach (var bar in bars)
            {
                var copy = Copy(bar);
                copy.IsClosed = true;
                _closed.TryGetValue(copy.OpenTime, out var held);
                Store(new Entry(copy, held?.BarId, held?.Revision, held?.Order));
            }
        }
    }

    public CanonicalBarApplyResult ApplyCanonical(MarketBarUpdateV2 update, BarPeriod period, bool isSnapshot)
    {
        if (!TryToBar(update, period, out var bar))
            return CanonicalBarApplyResult.RejectedInvalid;

        lock (_lock)
        {
            // BarId owns exactly one open time: another id at this time, or this id at another
            // time, means the two sides disagree on the bar's identity.
            if (OwnedElsewhere(update.BarId, bar.OpenTime))
                return CanonicalBarApplyResult.BufferedMissingPrerequisite;
            _closed.TryGetValue(bar.OpenTime, out var held);
            if (held?.BarId is { } heldId && heldId != update.BarId)
                return CanonicalBarApplyResult.BufferedMissingPrerequisite;

            var entry = new Entry(bar, update.BarId, update.Revision, update.Order);
            if (!update.IsClosed)
            {
                // Provisional revisions are all revision 0; Order tells which one is newer. A bar
                // that is already closed, or older than the forming one, is not reopened.
                if (held is not null
                    || (_current is not null && (bar.OpenTime < _current.Bar.OpenTime
                        || (bar.OpenTime == _current.Bar.OpenTime
                            && string.CompareOrdinal(update.Order, _current.Order) <= 0))))
                    return CanonicalBarApplyResult.IgnoredStale;
                _current = entry;
                return CanonicalBarApplyResult.Applied;
            }

            if (_current is not null && _current.Bar.OpenTime <= bar.OpenTime)
                _current = null;

            if (held is null)
            {
                Store(entry);
                // A correction builds on a closed revision this buffer never had.
                return update.EventKind == MarketBarEventKinds.Corrected && !isSnapshot
                    ? CanonicalBarApplyResult.BufferedMissingPrerequisite
                    : CanonicalBarApplyResult.AppliedClosed;
            }

            if (held.Revision is not { } heldRevision)
            {
                Store(entry);
                return update.EventKind == MarketBarEventKinds.Corrected
                    ? CanonicalBarApplyResult.AppliedCorrection
                    : CanonicalBarApplyResult.AppliedClosed;
            }

            if (update.Revision <= heldRevision)
                return CanonicalBarApplyResult.IgnoredStale;
            Store(entry);
            return update.Revision == heldRevision + 1
                ? CanonicalBarApplyResult.AppliedCorrection
                : CanonicalBarApplyResult.BufferedGap;
        }
    }

    public Bar? GetFinalByIdentity(string barId, DateTime openTimeUtc)
    {
        lock (_lock)
            return _closed.TryGetValue(openTimeUtc, out var entry) && entry.BarId == barId
                ? Copy(entry.Bar)
                : null;
    }

    /// <summary>Stores a locally closed bar (no canonical identity) and ends the forming bar of its time.</summary>
    public void Finalize(Bar bar)
    {
        lock (_lock)
        {
            Store(new Entry(Copy(bar), null, null, null));
            if (_current is not null && _current.Bar.OpenTime <= bar.OpenTime)
                _current = null;
        }
    }

    public void UpdateCurrent(decimal price, long volume)
    {
        lock (_lock)
        {
            if (_current is null || price <= 0m) return;
            var bar = _current.Bar;
            bar.High = Math.Max(bar.High, price);
            bar.Low = Math.Min(bar.Low, price);
            bar.Close = price;
            bar.Volume += Math.Max(0, volume);
        }
    }

    private bool OwnedElsewhere(string barId, DateTime openTime)
        => (_current is not null && _current.BarId == barId && _current.Bar.OpenTime != openTime)
           || _closed.Any(pair => pair.Value.BarId == barId && pair.Key != openTime);

    private void Store(Entry entry)
    {
        _closed[entry.Bar.OpenTime] = entry;
        while (_closed.Count > _capacity)
            _closed.RemoveAt(0);
    }

    private static bool TryToBar(MarketBarUpdateV2 update, BarPeriod period, out Bar bar)
    {
        bar = null!;
        var limit = (double)decimal.MaxValue;
        if (update.High >= limit || update.Volume > long.MaxValue)
            return false;
        var openTime = update.OpenTimeUtc.UtcDateTime;
        bar = new Bar
        {
            Symbol = update.Symbol,
            Period = period,
            OpenTime = openTime,
            CloseTime = openTime + SymbolPolicy.Duration(period),
            Open = (decimal)update.Open,
            High = (decimal)update.High,
            Low = (decimal)update.Low,
            Close = (decimal)update.Close,
            Volume = (long)update.Volume,
            IsClosed = update.IsClosed
        };
        return true;
    }

    private static Bar Copy(Bar bar) => new()
    {
        Symbol = bar.Symbol,
        Period = bar.Period,
        OpenTime = bar.OpenTime,
        CloseTime = bar.CloseTime,
        Open = bar.Open,
        High = bar.High,
        Low = bar.Low,
        Close = bar.Close,
        Volume = bar.Volume,
        IsClosed = bar.IsClosed
    };
}
