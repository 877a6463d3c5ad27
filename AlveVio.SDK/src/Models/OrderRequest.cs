using AlveVio.SDK.Enums;

namespace AlveVio.SDK.Models;

/// <summary>
/// SendOrderAsync sends this only after the user accepts the conviction prompt. If the user
/// declines, the result is Cancelled and nothing is sent.
/// </summary>
public class OrderRequest
{
    public string Symbol { get; set; } = string.Empty;
    public OrderSide Side { get; set; }
    public OrderType Type { get; set; }
    public decimal Quantity { get; set; }
    public decimal? Price { get; set; }
    public decimal? StopPrice { get; set; }
    public string? ClientOrderId { get; set; }

    /// <summary>Required for a broker-backed order; ignored by the internal paper session.</summary>
    public string? AccountNumber { get; set; }

    /// <summary>Optional brokerage id; when omitted, the account's configured brokerage is used.</summary>
    public string? BrokerId { get; set; }
}
