using System;
using System.Collections.Generic;

namespace PelviTra.Contracts.Events;

/// <summary>
/// Emitted after a bounded indicator computation completes for a symbol/timeframe pair.
/// Enables batch downstream consumers to avoid per-indicator fanout storms.
/// </summary>
public sealed record IndicatorComputedBatchEvent
{
    public int Version { get; init; } = 1;
    /// <summary>
    /// Each new instance gets a fresh 32-hex-digit id with no hyphens; a deserialized value
    /// replaces it.
    /// </summary>
    public string BatchId { get; init; } = Guid.NewGuid().ToString("N");
    public string Symbol { get; init; } = string.Empty;
    public string Timeframe { get; init; } = string.Empty;
    public string CustomerId { get; init; } = string.Empty;
    public string ComputedBy { get; init; } = string.Empty;
    /// <summary>
    /// Stamped in UTC at construction unless set or read from JSON.
    /// </summary>
    public DateTime CreatedAt { get; init; } = DateTime.UtcNow;
    public List<IndicatorComputedEvent> Results { get; init; } = new();
    public string TraceParent { get; init; } = string.Empty;
}
