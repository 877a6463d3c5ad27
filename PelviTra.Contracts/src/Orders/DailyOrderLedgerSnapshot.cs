/*
 * Holds one generated daily ledger result with its summary, rows and report. Its metadata defaults
 * to a fresh id, the current UTC time and the current schema version.
 */
namespace PelviTra.Contracts.Orders;

public sealed record DailyOrderLedgerSnapshot(
    DailyOrderLedgerSummary Summary,
    IReadOnlyList<DailyOrderLedgerRow> Orders,
    DailyOrderReportStatistics Report,
    bool EnrichmentUnavailable)
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// The N format gives 32 hex digits with no hyphens.
    /// </summary>
    public string SnapshotId { get; init; } = Guid.NewGuid().ToString("N");
    public string? SourceSnapshotId { get; init; }
    public DateTime? BrokerFetchedAtUtc { get; init; }
    public DateTime GeneratedAtUtc { get; init; } = DateTime.UtcNow;
    /// <summary>
    /// Defaults to the date part of Summary.ReportDate, dropping its time of day.
    /// </summary>
    public DateTime ReportDate { get; init; } = Summary.ReportDate.Date;
    public bool IsComplete { get; init; } = true;
}
