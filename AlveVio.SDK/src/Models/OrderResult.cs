/*
 * Reports the outcome of an order call: a success flag, the order identifiers, the status and any
 * error details.
 */
using AlveVio.SDK.Enums;

namespace AlveVio.SDK.Models;

public class OrderResult
{
    public bool IsSuccess { get; set; }
    public string? OrderId { get; set; }
    public string? ClientOrderId { get; set; }
    public OrderStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public string? ErrorCode { get; set; }
    /// <summary>
    /// Set to the current UTC time when the result is created, unless a caller overrides it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
