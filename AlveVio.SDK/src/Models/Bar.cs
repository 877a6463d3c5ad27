/*
 * Holds one open-high-low-close-volume bar for a symbol and period, and IsClosed marks whether the
 * bar has finished.
 */
using AlveVio.SDK.Enums;

namespace AlveVio.SDK.Models;

/// <summary>OHLCV candle/bar data.</summary>
public class Bar
{
    public string Symbol { get; set; } = string.Empty;
    public BarPeriod Period { get; set; }
    public DateTime OpenTime { get; set; }
    public DateTime CloseTime { get; set; }
    public decimal Open { get; set; }
    public decimal High { get; set; }
    public decimal Low { get; set; }
    public decimal Close { get; set; }
    public long Volume { get; set; }
    public bool IsClosed { get; set; }

    /// <summary>
    /// Only the hour and minute of OpenTime are printed, so bars from different days can show the
    /// same time.
    /// </summary>
    public override string ToString()
        => $"{Symbol} [{Period}] {OpenTime:HH:mm} O:{Open} H:{High} L:{Low} C:{Close} V:{Volume}";
}
