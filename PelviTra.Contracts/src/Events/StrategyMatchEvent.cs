using System;
using System.Collections.Generic;
using PelviTra.Contracts.Algo;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Events;

/// <summary>
/// Record equality compares EvaluatedValues by reference, so two events with identical maps are
/// equal only when they share the same dictionary instance.
/// </summary>
public sealed record StrategyMatchEvent
{
    /// <summary>
    /// Current schema version for the strategy match event shape.
    /// </summary>
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Explicit schema version for deterministic upgrades.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Deterministic match identifier.
    /// </summary>
    public string MatchId { get; init; } = string.Empty;

    public string CustomerId { get; init; } = string.Empty;

    public string StrategyRef { get; init; } = string.Empty;

    /// <summary>
    /// Compatibility identifier equal to StrategyRef.
    /// </summary>
    public string StrategyId { get; init; } = string.Empty;

    public int DefinitionVersion { get; init; }

    public string PlanHash { get; init; } = string.Empty;

    public MarketCode Market { get; init; }

    public string Symbol { get; init; } = string.Empty;

    public Timeframe Timeframe { get; init; }

    /// <summary>
    /// Declared nullable, but an event built without setting it carries an empty string rather than
    /// null.
    /// </summary>
    public string? BarId { get; init; } = string.Empty;

    public int BarRevision { get; init; }

    public bool IsMatch { get; init; }

    public bool PreviousIsMatch { get; init; }

    public StrategyMatchTransition Transition { get; init; }

    public StrategySignalDirection SignalDirection { get; init; }

    public MatchNotificationPolicy NotificationPolicy { get; init; }

    public bool NotificationEligible { get; init; }

    /// <summary>
    /// Versioned map of source-defined value IDs to optional values.
    /// Null means the source was unavailable for this event.
    /// </summary>
    public IReadOnlyDictionary<string, decimal?> EvaluatedValues { get; init; } =
        new Dictionary<string, decimal?>();

    /// <summary>
    /// If left unset, this holds the default DateTimeOffset (year 1, zero offset) rather than an
    /// evaluation time.
    /// </summary>
    public DateTimeOffset EvaluatedAtUtc { get; init; }

    public string RuntimeVersion { get; init; } = string.Empty;

    public string SourceEventId { get; init; } = string.Empty;

    public string? TraceParent { get; init; }

    /// <summary>
    /// Optional strategy name retained for observability and UI readability.
    /// Do not use as the strategy identity.
    /// </summary>
    public string? StrategyName { get; init; }
}
