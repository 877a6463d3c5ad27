/*
 * Immutable record that pairs a source partition and checkpoint offset with a projection timestamp
 * and calendar and bar engine version strings.
 */
using System;

namespace PelviTra.Contracts.Dtos;

public sealed record ActiveMarketBarCheckpointMarker
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Defaults to CurrentSchemaVersion, which is 1, unless an initializer sets it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public int SourcePartition { get; init; }

    public long SourceCheckpointOffset { get; init; }

    public DateTimeOffset ProjectedAtUtc { get; init; }

    public string CalendarVersion { get; init; } = string.Empty;

    public string BarEngineVersion { get; init; } = string.Empty;
}
