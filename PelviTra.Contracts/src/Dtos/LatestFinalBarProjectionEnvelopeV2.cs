/*
 * Version-2 counterparts of the bootstrap and partition markers. Both add a Generation number, the
 * partition marker also records HighestSourceSequence, and the V2 bootstrap marker has no
 * calendar-version list.
 */
namespace PelviTra.Contracts.Dtos;

public sealed record LatestFinalBarBootstrapMarkerV2
{
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Default value of Source on the V2 bootstrap marker, replacing the V1 default of
    /// "market_bars".
    /// </summary>
    public const string RedisOutboxSource = "redis-outbox";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string ProjectionId { get; init; } = string.Empty;

    public long Generation { get; init; }

    public DateTimeOffset SourceSnapshotAtUtc { get; init; }

    public DateTimeOffset ProjectedAtUtc { get; init; }

    public int BarCount { get; init; }

    public string Source { get; init; } = RedisOutboxSource;

    public int PartitionCount { get; init; }

    public IReadOnlyList<string> Timeframes { get; init; } = Array.Empty<string>();
}

public sealed record LatestFinalBarPartitionMarkerV2
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public int SourcePartition { get; init; }

    public string ProjectionId { get; init; } = string.Empty;

    public long Generation { get; init; }

    public long HighestSourceSequence { get; init; }

    public DateTimeOffset ProjectedAtUtc { get; init; }
}
