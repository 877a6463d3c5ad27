/*
 * Keeps three in-memory metric tables keyed by name plus tag list. Counters add the given amounts,
 * gauges keep the last value set, and histograms keep every recorded value to give count, sum,
 * min, max, average and a 95th percentile. Callers on any thread record through the three
 * recording methods. GetSnapshot copies the current entry lists, and PrintSummary writes every
 * entry to the console sorted by name. Reset empties all three tables.
 */
using System.Collections.Concurrent;

namespace PelviTra.Console.Observability;

/// <summary>
/// Collects runtime metrics from across the application.
/// Supports counters (monotonically increasing), gauges (point-in-time values),
/// and histograms (distribution tracking).
/// </summary>
public class MetricsCollector
{
    /// <summary>
    /// Each table is separate, so one key can exist as a counter, a gauge and a histogram at the
    /// same time without conflict.
    /// </summary>
    private readonly ConcurrentDictionary<string, MetricEntry> _counters = new();
    private readonly ConcurrentDictionary<string, MetricEntry> _gauges = new();
    private readonly ConcurrentDictionary<string, HistogramEntry> _histograms = new();

    /// <summary>Increment a counter by a value (default 1).</summary>
    public void IncrementCounter(string name, double amount = 1, params (string key, string value)[] tags)
    {
        // Tag order is part of the key: (a,1),(b,2) and (b,2),(a,1) are counted separately. Only
        // the first call's tags array is kept on the entry. AddOrUpdate may run the update on
        // several threads at once for one entry, so the increment is locked to lose none.
        var key = BuildKey(name, tags);
        _counters.AddOrUpdate(key,
            _ => new MetricEntry { Name = name, Value = amount, Tags = tags },
            (_, existing) => { lock (existing) existing.Value += amount; return existing; });
    }

    /// <summary>Set a gauge to a specific value.</summary>
    public void SetGauge(string name, double value, params (string key, string value)[] tags)
    {
        var key = BuildKey(name, tags);
        // The gauge update is a plain assignment, so when threads set the same gauge at once, the
        // last assignment to run is the value kept.
        _gauges.AddOrUpdate(key,
            _ => new MetricEntry { Name = name, Value = value, Tags = tags },
            (_, existing) => { existing.Value = value; return existing; });
    }

    /// <summary>Record a value into a histogram.</summary>
    public void RecordHistogram(string name, double value, params (string key, string value)[] tags)
    {
        var key = BuildKey(name, tags);
        // If two threads create the first entry at once, AddOrUpdate throws away the losing new
        // entry and retries through the update path. That value is then recorded on the stored
        // entry, and Record's lock covers the concurrent updates.
        _histograms.AddOrUpdate(key,
            _ =>
            {
                var entry = new HistogramEntry { Name = name, Tags = tags };
                entry.Record(value);
                return entry;
            },
            (_, existing) => { existing.Record(value); return existing; });
    }

    /// <summary>Get a snapshot of all current metrics.</summary>
    public MetricsSnapshot GetSnapshot()
    {
        // Each list is copied now, so later keys do not appear in it. The entries are the same
        // objects as in the tables, though, so their values can keep changing after the snapshot
        // is taken.
        return new MetricsSnapshot
        {
            Counters = _counters.Values.ToList().AsReadOnly(),
            Gauges = _gauges.Values.ToList().AsReadOnly(),
            Histograms = _histograms.Values.ToList().AsReadOnly(),
            Timestamp = DateTime.UtcNow
        };
    }

    /// <summary>Print a summary of all metrics to the console.</summary>
    public void PrintSummary()
    {
        System.Console.ForegroundColor = ConsoleColor.DarkCyan;
        System.Console.WriteLine("\n" + new string('─', 60));
        System.Console.WriteLine("  📊 METRICS SUMMARY");
        System.Console.WriteLine(new string('─', 60));
        System.Console.ResetColor();

        // Each section prints only when its table has entries, so an empty collector prints just
        // the title between the two rules.
        if (_counters.Count > 0)
        {
            System.Console.WriteLine("\n  Counters:");
            // Counters print with no decimals, so a counter at 2.6 shows as 3; gauges and
            // histogram statistics use two decimals.
            foreach (var c in _counters.Values.OrderBy(c => c.Name))
                System.Console.WriteLine($"    {c.Name}: {c.Value:F0}");
        }

        if (_gauges.Count > 0)
        {
            System.Console.WriteLine("\n  Gauges:");
            foreach (var g in _gauges.Values.OrderBy(g => g.Name))
                System.Console.WriteLine($"    {g.Name}: {g.Value:F2}");
        }

        if (_histograms.Count > 0)
        {
            System.Console.WriteLine("\n  Histograms:");
            // Only the name is printed, not the tags, so entries that share a name but differ in
            // tags show as separate lines with the same label.
            foreach (var h in _histograms.Values.OrderBy(h => h.Name))
                System.Console.WriteLine($"    {h.Name}: " +
                    $"count={h.Count}, min={h.Min:F2}, max={h.Max:F2}, " +
                    $"avg={h.Average:F2}, p95={h.Percentile95:F2}");
        }

        System.Console.ForegroundColor = ConsoleColor.DarkCyan;
        System.Console.WriteLine(new string('─', 60));
        System.Console.ResetColor();
    }

    /// <summary>Reset all metrics.</summary>
    public void Reset()
    {
        // The tables are cleared one after another, not as one step, so a value recorded while
        // Reset runs can survive in a table that was already cleared.
        _counters.Clear();
        _gauges.Clear();
        _histograms.Clear();
    }

    private static string BuildKey(string name, (string key, string value)[] tags)
    {
        // With no tags the key is just the name; otherwise name "orders" with tags
        // (side,buy),(sym,X) gives "orders|side=buy,sym=X".
        if (tags.Length == 0) return name;
        var tagStr = string.Join(",", tags.Select(t => $"{t.key}={t.value}"));
        return $"{name}|{tagStr}";
    }
}

public class MetricEntry
{
    public string Name { get; init; } = string.Empty;
    /// <summary>
    /// Counters add to this under a lock on the entry, while gauges assign it directly.
    /// </summary>
    public double Value { get; set; }
    public (string key, string value)[] Tags { get; init; } = [];
}

public class HistogramEntry
{
    public string Name { get; init; } = string.Empty;
    public (string key, string value)[] Tags { get; init; } = [];

    private readonly List<double> _values = [];
    private readonly object _lock = new();

    public int Count { get; private set; }
    public double Sum { get; private set; }
    /// <summary>
    /// These start at the extreme doubles so the first recorded value replaces both; an entry with
    /// no values keeps the extremes.
    /// </summary>
    public double Min { get; private set; } = double.MaxValue;
    public double Max { get; private set; } = double.MinValue;
    public double Average => Count > 0 ? Sum / Count : 0;
    public double Percentile95
    {
        get
        {
            lock (_lock)
            {
                if (_values.Count == 0) return 0;
                // Every read sorts a copy of all recorded values, which are kept for as long as
                // the entry exists.
                var sorted = _values.OrderBy(v => v).ToList();
                // Nearest rank: with 10 values, ceil(9.5) - 1 = 9, the largest; with 1 value,
                // ceil(0.95) - 1 = 0. The clamp keeps the index inside the list.
                var idx = (int)Math.Ceiling(sorted.Count * 0.95) - 1;
                return sorted[Math.Max(0, Math.Min(idx, sorted.Count - 1))];
            }
        }
    }

    public void Record(double value)
    {
        lock (_lock)
        {
            // Count, Sum, Min and Max change together under the same lock that Percentile95 reads
            // under.
            _values.Add(value);
            Count++;
            Sum += value;
            if (value < Min) Min = value;
            if (value > Max) Max = value;
        }
    }
}

public class MetricsSnapshot
{
    public DateTime Timestamp { get; init; }
    public IReadOnlyList<MetricEntry> Counters { get; init; } = [];
    public IReadOnlyList<MetricEntry> Gauges { get; init; } = [];
    public IReadOnlyList<HistogramEntry> Histograms { get; init; } = [];
}
