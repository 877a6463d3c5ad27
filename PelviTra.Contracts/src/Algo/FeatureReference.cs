/*
 * Immutable record for one feature input. Its nullable members leave room for either a price field
 * or an indicator's code, version, parameters and output, with an optional timeframe.
 */
using System.Collections.Generic;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public sealed record FeatureReference
{
    public FeatureSourceKind SourceKind { get; init; }
    public PriceField? PriceField { get; init; }
    public string? IndicatorCode { get; init; }
    public string? IndicatorVersion { get; init; }
    /// <summary>
    /// Starts as an empty dictionary rather than null when not set.
    /// </summary>
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
    public string? OutputName { get; init; }
    public Timeframe? Timeframe { get; init; }
}
