/*
 * Immutable message records for a saved-scan catch-up request. The command wraps one target
 * snapshot and one market bar, each initialised to a new default instance, so neither is null
 * after plain construction unless an initialiser sets it so.
 */
using System.Text.Json.Serialization;
using PelviTra.Contracts.Dtos;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public sealed record SavedScanTargetSnapshotV1
{
    public string ScopeId { get; init; } = string.Empty;
    public string OwnerId { get; init; } = string.Empty;
    public string StrategyRef { get; init; } = string.Empty;
    public string StrategyId { get; init; } = string.Empty;
    public int DefinitionVersion { get; init; }
    public string PlanHash { get; init; } = string.Empty;
    public MarketCode Market { get; init; }
    public Timeframe Timeframe { get; init; }
    public UniverseKind UniverseKind { get; init; }
    /// <summary>
    /// Unlike the other strings, which default to empty, these two universe reference fields may be
    /// null.
    /// </summary>
    public string? UniverseReferenceId { get; init; }
    public string? UniverseReferenceVersion { get; init; }
    public IReadOnlyList<string> Symbols { get; init; } = [];
    public DateTimeOffset EffectiveFromUtc { get; init; }
}

/// <summary>
/// Command carrying both the effective target projection and its source bar.
/// </summary>
public sealed record SavedScanCatchUpRequestedV1
{
    public const int CurrentSchemaVersion = 1;
    /// <summary>
    /// Holds CurrentSchemaVersion (1) unless an initialiser overrides it, so a newly built command
    /// carries version 1.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string CommandId { get; init; } = string.Empty;
    public string RunId { get; init; } = string.Empty;
    public SavedScanTargetSnapshotV1 Target { get; init; } = new();
    public MarketBar Bar { get; init; } = new();
    public string? TraceParent { get; init; }
}
