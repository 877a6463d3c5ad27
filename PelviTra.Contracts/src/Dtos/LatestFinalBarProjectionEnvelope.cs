/*
 * Record types describing a "latest final bar" projection: a per-partition marker, a per-partition
 * snapshot envelope wrapping one MarketBar, and a bootstrap marker summarising a whole projection.
 * Each one stamps a schema version by default.
 */
namespace PelviTra.Contracts.Dtos;

public sealed record LatestFinalBarPartitionMarker
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public int SourcePartition { get; init; }

    public string ProjectionId { get; init; } = string.Empty;

    public DateTimeOffset ProjectedAtUtc { get; init; }
}

public sealed record LatestFinalBarSnapshotEnvelope
{
    /// <summary>
    /// Reuses the partition marker's constant, so changing
    /// LatestFinalBarPartitionMarker.CurrentSchemaVersion also changes the default version on
    /// snapshot envelopes.
    /// </summary>
    public int SchemaVersion { get; init; } = LatestFinalBarPartitionMarker.CurrentSchemaVersion;

    public int SourcePartition { get; init; }

    public string ProjectionId { get; init; } = string.Empty;

    public DateTimeOffset ProjectedAtUtc { get; init; }

    /// <summary>
    /// Defaults to a newly constructed MarketBar rather than null.
    /// </summary>
    public MarketBar Bar { get; init; } = new();
}

public sealed record LatestFinalBarBootstrapMarker
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string ProjectionId { get; init; } = string.Empty;

    public DateTimeOffset SourceSnapshotAtUtc { get; init; }

    public DateTimeOffset ProjectedAtUtc { get; init; }

    public int BarCount { get; init; }

    public string Source { get; init; } = "market_bars";

    public int PartitionCount { get; init; }

    /// <summary>
    /// Both lists default to empty arrays, so unset values read as zero entries rather than null.
    /// </summary>
    public IReadOnlyList<string> CalendarVersions { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Timeframes { get; init; } = Array.Empty<string>();
}
