/*
 * Immutable record describing one trade criterion for a catalog, with required identity and
 * display text.
 */
using System.Collections.Generic;

namespace PelviTra.Contracts.Algo;

public sealed record TradeCriterionCatalogDescriptor
{
    public required string Key { get; init; }
    public required int Version { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required string Icon { get; init; }
    /// <summary>
    /// The empty collection expressions keep both lists non-null when an initializer omits them.
    /// </summary>
    public IReadOnlyList<string> SupportedTimeframes { get; init; } = [];
    public IReadOnlyList<TradeCriterionParameterDescriptor> Parameters { get; init; } = [];
}
