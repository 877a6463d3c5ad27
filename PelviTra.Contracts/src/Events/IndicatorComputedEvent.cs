using System;
using System.Collections.Generic;
namespace PelviTra.Contracts.Events;

/// <summary>
/// Published whenever an indicator computation finishes.
/// </summary>
public sealed record IndicatorComputedEvent
{
    /// <summary>Schema version for forward compatibility (current: 1).</summary>
    public int Version { get; init; } = 1;

    /// <summary>Ticker symbol (e.g. "AAPL", "BTC-USD").</summary>
    public string Symbol { get; init; } = string.Empty;

    /// <summary>Timeframe code free-text.</summary>
    public string Timeframe { get; init; } = string.Empty;

    /// <summary>Indicator name: "RSI", "MACD", "BollingerBands".</summary>
    public string Indicator { get; init; } = string.Empty;

    /// <summary>
    /// Stringified parameter set describing which instance of the
    /// indicator was computed (e.g. "period=14;source=close").
    /// </summary>
    public string Parameter { get; init; } = string.Empty;

    /// <summary>Numeric output of the indicator.</summary>
    public decimal Value { get; init; }

    /// <summary>Bar timestamp the indicator refers to (UTC).</summary>
    public DateTime BarTimestamp { get; init; } = DateTime.UtcNow;

    /// <summary>UTC timestamp when the computation finished.</summary>
    public DateTime ComputedAt { get; init; } = DateTime.UtcNow;

    /// <summary>Tenant ID (customer). Empty means global/default.</summary>
    public string CustomerId { get; init; } = string.Empty;

    /// <summary>Identifier (user/service) that triggered the computation.</summary>
    public string ComputedBy { get; init; } = string.Empty;

    /// <summary>
    /// Optional supplementary outputs for multi-value indicators. The primary
    /// output lives in <see cref="Value"/>.
    /// </summary>
    public Dictionary<string, object> AdditionalOutputs { get; init; } = new();

    /// <summary>Trace context.</summary>
    public string TraceParent { get; init; } = string.Empty;
}
