/*
 * Immutable record that carries one MarketBar along with the source partition, checkpoint offset
 * and projection time it is tagged with.
 */
using System;

namespace PelviTra.Contracts.Dtos;

public sealed record ActiveMarketBarSnapshotEnvelope
{
    public int SchemaVersion { get; init; } = 1;

    public int SourcePartition { get; init; }

    public long SourceCheckpointOffset { get; init; }

    public DateTimeOffset ProjectedAtUtc { get; init; }

    /// <summary>
    /// Defaults to a new MarketBar, so Bar is filled unless an initializer assigns it.
    /// </summary>
    public MarketBar Bar { get; init; } = new();
}
