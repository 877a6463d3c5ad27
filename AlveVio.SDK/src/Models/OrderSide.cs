namespace AlveVio.SDK.Models;

/// <summary>Alım / Satım seçenekleri</summary>
public enum OrderSide
{
    /// <summary>
    /// Explicit values keep the numbers stable if members are reordered.
    /// </summary>
    Buy = 0,
    Sell = 1
}
