/*
 * Structured logging contract where each call takes a category or metric name, a message and
 * key/value pairs that are written as structured fields.
 */
namespace PelviTra.Console.Observability
{
    /// <summary>
    /// Structured logger for execution lifecycle, metrics, and signal audit logs.
    /// </summary>
    public interface IExecutionLogger
    {
        void LogInfo(string category, string message, params (string Key, object? Value)[] properties);
        void LogWarning(string category, string message, params (string Key, object? Value)[] properties);
        void LogError(string category, string message, Exception? exception = null, params (string Key, object? Value)[] properties);
        void LogSignal(string category, string message, params (string Key, object? Value)[] properties);
        /// <summary>
        /// Metric tags hold only string values, while the other methods accept object values.
        /// </summary>
        void LogMetric(string name, double value, params (string Key, string? Value)[] tags);
    }
}
