/*
 * Carries a batch of broker order snapshots for one brokerage code and account number. Each
 * OrderChange pairs the order's current status with its previous status, the kind of change and
 * the time it happened, along with quantities and any execution price and date.
 */
using System.Collections.Generic;

namespace AlveVio.SDK.Models;

/// <summary>Order-change batch for non-paper broker accounts.</summary>
public sealed record OrderChangesUpdate
{
    public string BrokerageCode { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to an empty list rather than null, so a batch with no changes can be enumerated
    /// directly.
    /// </summary>
    public IReadOnlyList<OrderChange> Changes { get; init; } = [];
}

/// <summary>One queryable broker order snapshot.</summary>
public sealed record OrderChange
{
    public string OrderId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    /// <summary>BUY or SELL.</summary>
    public string Side { get; init; } = string.Empty;
    public int Quantity { get; init; }
    public int RemainingQuantity { get; init; }
    public int VisibleQuantity { get; init; }
    public int OrderType { get; init; }
    public string Status { get; init; } = string.Empty;
    public string StatusDescription { get; init; } = string.Empty;
    /// <summary>
    /// Nullable, so a snapshot without an execution needs no placeholder price or date.
    /// </summary>
    public decimal? ExecutedPrice { get; init; }
    public System.DateTime? ExecutedDate { get; init; }
    public string ChangeType { get; init; } = string.Empty;
    public string PreviousStatus { get; init; } = string.Empty;
    public System.DateTime ChangedAt { get; init; }
}
