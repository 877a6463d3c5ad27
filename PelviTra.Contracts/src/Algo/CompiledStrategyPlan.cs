/*
 * Immutable record holding a compiled strategy: its root expression, the indicator dependencies it
 * needs, lookback and cost estimates, and version stamps for schema, compiler and runtime
 * compatibility.
 */
using System;
using System.Collections.Generic;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public sealed record CompiledStrategyPlan
{
    public const int CurrentSchemaVersion = 2;
    /// <summary>
    /// Defaults to CurrentSchemaVersion, so a plan created without setting it is stamped 2; any
    /// init value, such as one read back from storage, overrides it.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string PlanHash { get; init; } = string.Empty;
    public string StrategyId { get; init; } = string.Empty;
    public int DefinitionVersion { get; init; }
    public Timeframe Timeframe { get; init; }
    public StrategyExpression RootExpression { get; init; } = new();
    public IReadOnlyList<IndicatorDependency> Dependencies { get; init; } = Array.Empty<IndicatorDependency>();
    public int RequiredLookbackBars { get; init; }
    public long EstimatedOperationsPerSymbol { get; init; }
    public string CompilerVersion { get; init; } = string.Empty;
    public string RuntimeCompatibilityVersion { get; init; } = string.Empty;
    public DateTimeOffset CompiledAtUtc { get; init; }
}
