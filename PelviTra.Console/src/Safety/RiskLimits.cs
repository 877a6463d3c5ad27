namespace PelviTra.Console.Safety
{
    /// <summary>
    /// Enterprise risk envelope enforced before strategy intents are routed to execution.
    /// </summary>
    public sealed class RiskLimits
    {
        /// <summary>
        /// Maximum permitted day loss expressed as a normalized percentage (0-1).
        /// </summary>
        public decimal MaxDailyLossPercent { get; set; }

        /// <summary>
        /// Maximum permitted drawdown expressed as a normalized percentage (0-1).
        /// </summary>
        public decimal MaxDrawdownPercent { get; set; }

        /// <summary>
        /// Maximum number of concurrently open positions.
        /// </summary>
        public int MaxOpenPositions { get; set; }

        /// <summary>
        /// Maximum number of new trades permitted per trading day.
        /// </summary>
        public int MaxTradesPerDay { get; set; }
    }
}
