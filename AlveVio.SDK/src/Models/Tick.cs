/*
 * A single market-data update for a symbol, with last, bid and ask prices and volumes. ToString
 * shows the symbol, last price and time to the millisecond.
 */
namespace AlveVio.SDK.Models;

public class Tick
{
    public string Symbol { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public decimal LastPrice { get; set; }
    public decimal BidPrice { get; set; }
    public decimal AskPrice { get; set; }
    public long Volume { get; set; }
    public long DailyVolume { get; set; }

    public override string ToString() =>
        $"{Symbol} @ {LastPrice} ({Timestamp:HH:mm:ss.fff})";
}
