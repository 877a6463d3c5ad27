/*
 * Immutable record wrapping one market bar with source partition, projection, generation and
 * sequence metadata.
 */
namespace PelviTra.Contracts.Dtos;

public sealed record LatestFinalBarSnapshotEnvelopeV2
{
    public int SchemaVersion { get; init; } = 2;
    public int SourcePartition { get; init; }
    public string ProjectionId { get; init; } = string.Empty;
    public long Generation { get; init; }
    public long SourceSequence { get; init; }
    public DateTimeOffset ProjectedAtUtc { get; init; }
    /// <summary>
    /// Defaults to an empty bar, so it is not null when left unset.
    /// </summary>
    public MarketBar Bar { get; init; } = new();
}
