/*
 * Collects log records in memory, one formatted line each, so tests can poll for an expected line.
 * Only level, category and message are kept; properties, exceptions and metrics are dropped.
 */
using System.Collections.Concurrent;
using PelviTra.Console.Observability;

namespace PelviTra.Tests.Support;

/// <summary>Keeps every record as "LEVEL [category] message" so a test can wait for the one it expects.</summary>
public sealed class RecordingLogger : IExecutionLogger
{
    /// <summary>
    /// A concurrent queue, since records can be added on other threads while a test reads or waits
    /// on them.
    /// </summary>
    private readonly ConcurrentQueue<string> _lines = new();

    public IReadOnlyList<string> Lines => _lines.ToArray();

    public void LogInfo(string category, string message, params (string Key, object? Value)[] properties) => Add("INFO", category, message);
    public void LogWarning(string category, string message, params (string Key, object? Value)[] properties) => Add("WARN", category, message);
    public void LogError(string category, string message, Exception? exception = null, params (string Key, object? Value)[] properties) => Add("ERROR", category, message);
    public void LogSignal(string category, string message, params (string Key, object? Value)[] properties) => Add("SIGNAL", category, message);
    public void LogMetric(string name, double value, params (string Key, string? Value)[] tags) { }

    private void Add(string level, string category, string message) => _lines.Enqueue($"{level} [{category}] {message}");

    public async Task<string> WaitForAsync(Func<string, bool> match, int seconds = 20)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < deadline)
        {
            // Scans the whole history on each poll, every 50 ms. A line logged before the wait
            // began still matches at once.
            if (_lines.FirstOrDefault(match) is { } line) return line;
            await Task.Delay(50);
        }
        // On timeout, the message lists every recorded line to show what did arrive.
        throw new TimeoutException("Beklenen kayıt gelmedi. Kayıtlar:\n" + string.Join("\n", _lines));
    }

    public int Count(Func<string, bool> match) => _lines.Count(match);
}
