/*
 * Writes each log call to standard output as one header line, optionally prefixed with the local
 * time to the millisecond and colored by level, followed by indented property lines. LogInfo,
 * LogWarning and LogSignal share WriteLog, while LogError and LogMetric build their own output.
 * All five take the same per-instance lock, so records from concurrent callers do not interleave
 * and one record's color is not changed partway through by another. Color changes go through
 * guards that swallow IOException, so text is still written when there is no usable console.
 */
namespace PelviTra.Console.Observability;

/// <summary>
/// Console logger that writes colored, optionally timestamped log lines and their properties to stdout.
/// </summary>
public class ConsoleExecutionLogger : IExecutionLogger
{
    private readonly bool _includeTimestamp;
    private readonly bool _includeProperties;
    /// <summary>
    /// Covers every write and color change of this instance only; two logger instances have
    /// separate locks and can still interleave on the shared console.
    /// </summary>
    private readonly object _lock = new();

    public ConsoleExecutionLogger(bool includeTimestamp = true, bool includeProperties = true)
    {
        _includeTimestamp = includeTimestamp;
        _includeProperties = includeProperties;
    }

    public void LogInfo(string category, string message, params (string Key, object? Value)[] properties)
    {
        WriteLog(ConsoleColor.Gray, "INFO", category, message, properties);
    }

    public void LogWarning(string category, string message, params (string Key, object? Value)[] properties)
    {
        WriteLog(ConsoleColor.Yellow, "WARN", category, message, properties);
    }

    public void LogError(string category, string message, Exception? exception = null,
        params (string Key, object? Value)[] properties)
    {
        lock (_lock)
        {
            // Local wall-clock time with no date part, e.g. "[14:03:07.125] ", or nothing when
            // timestamps are off.
            var ts = _includeTimestamp ? $"[{DateTime.Now:HH:mm:ss.fff}] " : "";
            SafeSetColor(ConsoleColor.Red);
            System.Console.WriteLine($"{ts}[ERROR] [{category}] {message}");
            if (exception != null)
            {
                SafeSetColor(ConsoleColor.DarkRed);
                // Only the exception's type name and message are printed; the stack trace and
                // inner exceptions are not.
                System.Console.WriteLine($"  Exception: {exception.GetType().Name}: {exception.Message}");
            }
            WriteProperties(properties);
            SafeResetColor();
        }
    }

    public void LogSignal(string category, string message, params (string Key, object? Value)[] properties)
    {
        WriteLog(ConsoleColor.Magenta, "SIGNAL", category, message, properties);
    }

    public void LogMetric(string name, double value, params (string Key, string? Value)[] tags)
    {
        lock (_lock)
        {
            var ts = _includeTimestamp ? $"[{DateTime.Now:HH:mm:ss.fff}] " : "";
            SafeSetColor(ConsoleColor.DarkCyan);
            // The value is printed with two decimals (3.14159 shows as "3.14") and the tags go on
            // the same line, e.g. "[METRIC] latency = 12.50 | sym=X".
            System.Console.Write($"{ts}[METRIC] {name} = {value:F2}");
            if (tags.Length > 0)
            {
                // Tags are written whatever includeProperties says; a null tag value prints as
                // nothing after '='.
                var tagStr = string.Join(", ", tags.Select(t => $"{t.Key}={t.Value}"));
                System.Console.Write($" | {tagStr}");
            }
            System.Console.WriteLine();
            SafeResetColor();
        }
    }

    private void WriteLog(ConsoleColor color, string level, string category, string message,
        (string Key, object? Value)[] properties)
    {
        lock (_lock)
        {
            var ts = _includeTimestamp ? $"[{DateTime.Now:HH:mm:ss.fff}] " : "";
            SafeSetColor(color);
            System.Console.WriteLine($"{ts}[{level}] [{category}] {message}");
            WriteProperties(properties);
            SafeResetColor();
        }
    }

    /// <summary>
    /// Color writes go through these guards because <see cref="System.Console"/> throws
    /// <see cref="IOException"/> when the process has no usable console handle; the log line
    /// itself is still written.
    /// </summary>
    private static void SafeSetColor(ConsoleColor color)
    {
        try { System.Console.ForegroundColor = color; } catch (IOException) { }
    }

    private static void SafeResetColor()
    {
        try { System.Console.ResetColor(); } catch (IOException) { }
    }

    private void WriteProperties((string Key, object? Value)[] properties)
    {
        // Each property is written on its own line, indented four spaces, and a null value prints
        // as empty; the caller resets the color afterwards.
        if (!_includeProperties || properties.Length == 0) return;
        foreach (var (key, value) in properties)
        {
            SafeSetColor(ConsoleColor.DarkGray);
            System.Console.WriteLine($"    {key}: {value}");
        }
    }
}
