namespace PelviTra.Console.Observability;

/// <summary>
/// Formats and parses the single-line records a Robot run worker writes to its stdout so the parent
/// process can tell relayed log records apart from other output.
///
/// Format: {Prefix}{Separator}{level}{Separator}{category}{Separator}{message}.
/// </summary>
internal static class WorkerLogRelay
{
    /// <summary>The field separator. ASCII unit separator.</summary>
    private const char Separator = '\u001F';

    /// <summary>The relay prefix, starting with the <see cref="Separator"/> character.</summary>
    private const string Prefix = "\u001Ftw";

    /// <summary>One in-process record as a single parent-bound stdout line.</summary>
    public static string Format(string level, string category, string message)
    {
        // Prefix already begins with Separator, so the line begins with separator, "tw",
        // separator. Splitting it gives an empty field, the tag, level, category and message. Only
        // the fifth split part can hold further separators. Level is not sanitized, so only fixed
        // level words are passed.
        return string.Join(Separator, [Prefix, level, Sanitize(category), Sanitize(message)]);
    }

    /// <summary>
    /// Parses a relayed line; any other stdout line passes through untouched as Robot output.
    /// </summary>
    public static (string Level, string Category, string Message) Parse(string line) =>
        line.StartsWith($"{Prefix}{Separator}", StringComparison.Ordinal)
            && line.Split(Separator, 5) is [_, _, var level, var category, var message]
            ? (level, category, message)
            : ("output", "Robot", line);

    // Strip the separator and line breaks so a message containing them still parses (and stays one line).
    private static string Sanitize(string value) =>
        value.Replace(Separator, ' ').Replace('\r', ' ').Replace('\n', ' ');
}

/// <summary>
/// The Robot run worker's logger: every call except metrics is relayed to the parent process as a
/// WorkerLogRelay line on stdout.
/// </summary>
internal sealed class WorkerRelayLogger : IExecutionLogger
{
    /// <summary>
    /// Properties are dropped by every relayed method. Only level, category and message reach the
    /// parent.
    /// </summary>
    public void LogInfo(string category, string message, params (string Key, object? Value)[] properties)
        => Write("info", category, message);

    public void LogWarning(string category, string message, params (string Key, object? Value)[] properties)
        => Write("warning", category, message);

    /// <summary>
    /// The exception is folded into the message text, type and message only, because the record has
    /// no field of its own for it.
    /// </summary>
    public void LogError(string category, string message, Exception? exception = null,
        params (string Key, object? Value)[] properties)
        => Write("error", category, exception is null ? message : $"{message} ({exception.GetType().Name}: {exception.Message})");

    // Signals are relayed at info level.
    public void LogSignal(string category, string message, params (string Key, object? Value)[] properties)
        => Write("info", category, message);

    // Metrics are not relayed.
    public void LogMetric(string name, double value, params (string Key, string? Value)[] tags)
    {
    }

    /// <summary>
    /// Each record must be exactly one line. The parent parses stdout line by line, and Format
    /// strips line breaks for that reason.
    /// </summary>
    private static void Write(string level, string category, string message)
        => System.Console.Out.WriteLine(WorkerLogRelay.Format(level, category, message));
}
