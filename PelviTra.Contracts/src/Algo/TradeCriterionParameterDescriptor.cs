using System.Collections.Generic;

namespace PelviTra.Contracts.Algo;

public sealed record TradeCriterionParameterDescriptor
{
    /// <summary>
    /// Key, Name and Type identify a parameter in the catalogue; the rest is optional.
    /// </summary>
    public required string Key { get; init; }
    public required string Name { get; init; }
    public required string Type { get; init; }
    public string? Description { get; init; }
    public bool Required { get; init; }
    public string? DefaultValue { get; init; }
    public IReadOnlyList<string> AllowedValues { get; init; } = [];
}
