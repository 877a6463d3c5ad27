/*
 * Immutable record tying one market bar to named indicator values, stamped with a plan hash,
 * engine version and computation time.
 */
using PelviTra.Contracts.Dtos;

namespace PelviTra.Contracts.Algo;

public sealed record FeatureFrame
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Frames built without setting this get version 2.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string FeatureFrameId { get; init; } = string.Empty;
    public MarketBar Bar { get; init; } = new();
    public string PlanHash { get; init; } = string.Empty;
    /// <summary>
    /// Values are nullable, so a key may have no value.
    /// </summary>
    public IReadOnlyDictionary<string, decimal?> Values { get; init; } = new Dictionary<string, decimal?>();
    public string IndicatorEngineVersion { get; init; } = string.Empty;
    public DateTimeOffset ComputedAtUtc { get; init; }
}
