/*
 * Immutable record naming one indicator output that a compiled plan lists in its Dependencies,
 * identified by key, code, version, parameters, output name and timeframe.
 */
using System.Collections.Generic;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public sealed record IndicatorDependency
{
    public string DependencyKey { get; init; } = string.Empty;
    public string IndicatorCode { get; init; } = string.Empty;
    public string IndicatorVersion { get; init; } = string.Empty;
    public IReadOnlyDictionary<string, string> Parameters { get; init; } = new Dictionary<string, string>();
    public string OutputName { get; init; } = string.Empty;
    public Timeframe Timeframe { get; init; }
    /// <summary>
    /// Not set explicitly, so it stays 0.
    /// </summary>
    public int WarmupBars { get; init; }
}
