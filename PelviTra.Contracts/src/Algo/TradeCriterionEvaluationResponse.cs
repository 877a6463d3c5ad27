/*
 * Carries one evaluation of trade criteria for a symbol and side at a UTC instant, with partial
 * flags and per-criterion results.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

public sealed record TradeCriterionEvaluationResponse
{
    public required string Symbol { get; init; }

    public required string Side { get; init; }

    public required DateTimeOffset EvaluatedAtUtc { get; init; }

    public bool IsPartial { get; init; }

    /// <summary>
    /// Defaults to an empty array, so it is non-null when an initializer omits it.
    /// </summary>
    public IReadOnlyList<string> PartialReasons { get; init; }
        = Array.Empty<string>();

    public IReadOnlyList<TradeCriterionEvaluationResult> Results { get; init; }
        = Array.Empty<TradeCriterionEvaluationResult>();
}
