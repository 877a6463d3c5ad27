/*
 * Holds one criterion's outcome: status and reason code strings, a message, an optional data
 * timestamp, partial flags and named observations.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Algo;

public sealed record TradeCriterionEvaluationResult
{
    public required string CriterionId { get; init; }

    public required string Status { get; init; }

    public required string ReasonCode { get; init; }

    public required string Message { get; init; }

    public DateTimeOffset? DataAsOfUtc { get; init; }

    public bool IsPartial { get; init; }

    public IReadOnlyList<string> PartialReasons { get; init; }
        = Array.Empty<string>();

    /// <summary>
    /// Each instance gets its own new empty Dictionary; values are typed object? and may be null.
    /// </summary>
    public IReadOnlyDictionary<string, object?> Observations { get; init; }
        = new Dictionary<string, object?>();
}
