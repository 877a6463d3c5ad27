/*
 * Forwards each logging call unchanged to a fixed set of IExecutionLogger instances, one after
 * another in the order they were passed to the constructor.
 */
namespace PelviTra.Console.Observability;

/// <summary>
/// Birden fazla logger'a aynı anda yazar.
/// </summary>
public class CompositeExecutionLogger : IExecutionLogger
{
    /// <summary>
    /// Fixed at construction; calls are delivered to these loggers in array order.
    /// </summary>
    private readonly IExecutionLogger[] _loggers;

    /// <summary>
    /// Calling with no arguments gives an empty array, so every log call does nothing; only a null
    /// array is rejected, and null elements are not checked.
    /// </summary>
    public CompositeExecutionLogger(params IExecutionLogger[] loggers)
    {
        _loggers = loggers ?? throw new ArgumentNullException(nameof(loggers));
    }

    public void LogInfo(string category, string message, params (string Key, object? Value)[] properties)
    {
        // An exception from one logger ends the loop, so loggers later in the array miss that
        // entry.
        foreach (var logger in _loggers)
        {
            logger.LogInfo(category, message, properties);
        }
    }

    public void LogWarning(string category, string message, params (string Key, object? Value)[] properties)
    {
        foreach (var logger in _loggers)
        {
            logger.LogWarning(category, message, properties);
        }
    }

    public void LogError(string category, string message, Exception? exception = null, params (string Key, object? Value)[] properties)
    {
        foreach (var logger in _loggers)
        {
            logger.LogError(category, message, exception, properties);
        }
    }

    public void LogSignal(string category, string message, params (string Key, object? Value)[] properties)
    {
        foreach (var logger in _loggers)
        {
            logger.LogSignal(category, message, properties);
        }
    }

    public void LogMetric(string name, double value, params (string Key, string? Value)[] tags)
    {
        foreach (var logger in _loggers)
        {
            logger.LogMetric(name, value, tags);
        }
    }
}
