namespace PelviTra.Console.Safety
{
    /// <summary>
    /// Defines whether a safety rule warns or blocks execution.
    /// </summary>
    public enum ViolationLevel
    {
        /// <summary>
        /// Warning is zero, the enum default; RiskViolation defaults to Blocked instead.
        /// </summary>
        Warning = 0,
        Blocked = 1
    }
}
