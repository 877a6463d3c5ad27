namespace AlveVio.SDK.Models;

/// <summary>
/// Broker order modification request. Quantities are in lots.
/// </summary>
public sealed class OrderUpdateRequest
{
    /// <summary>
    /// OrderId and AccountNumber both default to empty strings, so the caller has to set them to
    /// identify the order being changed.
    /// </summary>
    public string OrderId { get; init; } = string.Empty;
    public string AccountNumber { get; init; } = string.Empty;

    /// <summary>Optional brokerage identifier; if omitted, the account's configured brokerage is used.</summary>
    public string? BrokerId { get; init; }

    /// <summary>Current open quantity in lots. Required by the Matriks broker-order edit endpoint.</summary>
    public decimal PreviousQuantity { get; init; }

    /// <summary>Requested order quantity in lots.</summary>
    public decimal Quantity { get; init; }

    /// <summary>Requested order price. Current robot-facing orders use limit prices for price updates.</summary>
    public decimal Price { get; init; }
}
