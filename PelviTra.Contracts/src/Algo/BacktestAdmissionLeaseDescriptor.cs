namespace PelviTra.Contracts.Algo;

/// <summary>
/// Exact durable admission identity attached to a "queued" webhook while no Job exists yet.
/// WorkUnits binds the admitted CPU/bar cost to the later Job creation boundary.
/// </summary>
public sealed record BacktestAdmissionLeaseDescriptor
{
    public const int CurrentSchemaVersion = 1;
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string ReservationId { get; init; } = string.Empty;
    public string TenantHash { get; init; } = string.Empty;
    public string RequestHash { get; init; } = string.Empty;
    /// <summary>
    /// No range check here, so zero and negative values can be represented.
    /// </summary>
    public int WorkUnits { get; init; }
    /// <summary>
    /// Defaults to empty, and this record does not enforce any value.
    /// </summary>
    public string JobId { get; init; } = string.Empty;
}
