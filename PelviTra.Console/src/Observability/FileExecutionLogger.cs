/*
 * Appends plain-text log records to one file per logger instance, and that file is chosen once in
 * the constructor. The constructor tries candidate directories in order and keeps the first one
 * where a probe file can be created and deleted. If none works, LogFilePath is null and every
 * write does nothing. Records go out one line per append, and multi-line records are written under
 * a per-instance lock. LogMetric calls WriteLine directly, without that lock and without a
 * timestamp. Write failures are swallowed, so logging never throws into the caller.
 */
namespace PelviTra.Console.Observability;

/// <summary>
/// File-based logger that writes structured logs to a dated file.
/// Format: alvevio-{yyyy-MM-dd}.log (date taken when the logger is created)
/// </summary>
public class FileExecutionLogger : IExecutionLogger
{
    private readonly string? _logFilePath;
    private readonly bool _includeTimestamp;
    private readonly bool _includeProperties;
    private readonly object _lock = new();

    public FileExecutionLogger(string? logDirectory = null, bool includeTimestamp = true, bool includeProperties = true)
    {
        _includeTimestamp = includeTimestamp;
        _includeProperties = includeProperties;

        // Candidates: explicit directory when given; otherwise beside the binaries, then the
        // per-user Logs folder. No writable candidate disables file logging instead of throwing.
        string? directory = logDirectory is not null
            ? FirstWritableDirectory([logDirectory])
            : FirstWritableDirectory(DefaultDirectories());

        // The date is read once here in local time, so a process that runs past midnight keeps
        // appending to the file named for its start day.
        _logFilePath = directory is null
            ? null
            : Path.Combine(directory, $"alvevio-{DateTime.Now:yyyy-MM-dd}.log");
    }

    /// <summary>The resolved log file, or null when no candidate directory was writable.</summary>
    public string? LogFilePath => _logFilePath;

    private static IEnumerable<string> DefaultDirectories()
    {
        // The Logs folder under the application base directory is tried before the per-user one.
        yield return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");

        string? userLogs = null;
        // The lookup is done outside any yield, because C# does not allow yield return inside a
        // try block that has a catch clause. If it throws, only the second candidate is skipped.
        try
        {
            userLogs = Storage.ConsolePaths.PathOf("Logs");
        }
        catch (InvalidOperationException)
        {
            // User profile unresolvable.
        }

        if (userLogs is not null)
            yield return userLogs;
    }

    internal static string? FirstWritableDirectory(IEnumerable<string> candidates)
    {
        foreach (string candidate in candidates)
        {
            try
            {
                Directory.CreateDirectory(candidate);
                // The process ID in the probe name keeps two processes that check the same
                // directory at once from touching each other's probe file.
                string probe = Path.Combine(candidate, $".write-test-{Environment.ProcessId}");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                // Only IOException and UnauthorizedAccessException move on to the next candidate;
                // any other exception type propagates out of the constructor.
                return candidate;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Not writable here - try the next candidate.
            }
        }

        return null;
    }

    public void LogInfo(string category, string message, params (string Key, object? Value)[] properties)
    {
        WriteToFile("INFO", category, message, exception: null, properties);
    }

    public void LogWarning(string category, string message, params (string Key, object? Value)[] properties)
    {
        WriteToFile("WARN", category, message, exception: null, properties);
    }

    public void LogError(string category, string message, Exception? exception = null,
        params (string Key, object? Value)[] properties)
    {
        WriteToFile("ERROR", category, message, exception, properties);
    }

    public void LogSignal(string category, string message, params (string Key, object? Value)[] properties)
    {
        WriteToFile("SIGNAL", category, message, exception: null, properties);
    }

    public void LogMetric(string name, double value, params (string Key, string? Value)[] tags)
    {
        var tagStr = tags.Length > 0
            ? " | " + string.Join(", ", tags.Select(t => $"{t.Key}={t.Value}"))
            : "";
        WriteLine($"[METRIC] {name} = {value:F2}{tagStr}");
    }

    private void WriteToFile(string level, string category, string message,
        Exception? exception, (string Key, object? Value)[] properties)
    {
        lock (_lock)
        {
            // Unlike the console logger, the timestamp here includes the date, e.g. "[2000-01-31
            // 14:03:07.125] ".
            var ts = _includeTimestamp ? $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] " : "";
            WriteLine($"{ts}[{level}] [{category}] {message}");

            if (exception != null)
                WriteLine($"  Exception: {exception.GetType().Name}: {exception.Message}");

            if (_includeProperties && properties.Length > 0)
                foreach (var (key, value) in properties)
                    WriteLine($"    {key}: {value}");
        }
    }

    private void WriteLine(string line)
    {
        if (_logFilePath is null)
            return;

        try
        {
            // Each line opens, appends to and closes the file. The bare catch swallows every
            // exception type, so a line that fails to write is simply dropped.
            File.AppendAllText(_logFilePath, line + Environment.NewLine);
        }
        catch
        {
            // File logging failure is silent to not disrupt trading
        }
    }
}
