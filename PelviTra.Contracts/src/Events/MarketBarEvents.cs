/*
 * Defines immutable message records for a market bar being updated, closed or corrected. Each
 * record carries one MarketBar with an event id, emit time, shard position and trace header. The
 * correction record also holds the prior revision number and a reason.
 */
using System;
using PelviTra.Contracts.Dtos;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Events;

public sealed record MarketBarUpdatedEvent
{
    /// <summary>
    /// SchemaVersion takes this value unless an initializer sets another.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string EventId { get; init; } = string.Empty;
    public MarketBar Bar { get; init; } = new();
    /// <summary>
    /// Has no initializer, so an unset value stays default(DateTimeOffset), the minimum time at
    /// zero offset.
    /// </summary>
    public DateTimeOffset EmittedAtUtc { get; init; }
    public int ShardIndex { get; init; }
    public int ShardCount { get; init; }
    public string TraceParent { get; init; } = string.Empty;
}

public sealed record MarketBarClosedEvent
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string EventId { get; init; } = string.Empty;
    public MarketBar Bar { get; init; } = new();
    public DateTimeOffset EmittedAtUtc { get; init; }
    public int ShardIndex { get; init; }
    public int ShardCount { get; init; }
    public string TraceParent { get; init; } = string.Empty;
}

public sealed record MarketBarCorrectedEvent
{
    public const int CurrentSchemaVersion = 2;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string EventId { get; init; } = string.Empty;
    public MarketBar Bar { get; init; } = new();
    /// <summary>
    /// Defaults to 0 when not set, as do the shard fields.
    /// </summary>
    public int PreviousRevision { get; init; }
    public BarCorrectionReason Reason { get; init; }
    public string ReasonDetail { get; init; } = string.Empty;
    public DateTimeOffset EmittedAtUtc { get; init; }
    public int ShardIndex { get; init; }
    public int ShardCount { get; init; }
    public string TraceParent { get; init; } = string.Empty;
}
