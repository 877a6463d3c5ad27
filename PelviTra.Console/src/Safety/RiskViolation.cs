namespace PelviTra.Console.Safety
{
    /// <summary>
    /// Represents a policy breach raised by the pre-trade safety gate.
    /// </summary>
    public sealed class RiskViolation
    {
        /// <summary>
        /// Stable machine-readable violation rule code.
        /// </summary>
        public string Rule { get; set; } = string.Empty;

        /// <summary>
        /// Human-readable violation description.
        /// </summary>
        public string Description { get; set; } = string.Empty;

        /// <summary>
        /// Violation severity used for operator messaging.
        /// </summary>
        public ViolationLevel Level { get; set; } = ViolationLevel.Blocked;
    }
}
