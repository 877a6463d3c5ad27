using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

/// <summary>The plainest robot: history at start, a heartbeat on every tick second, a scheduled job and an order.</summary>
public class TW : Robot
{
    private DateTime _lastTickLog;

    public override void Initialize()
    {
        Console.WriteLine("TW Initialize");
        ScheduleEvery(TimeSpan.FromSeconds(5), "heartbeat");
        var bars = GetHistoricalDataAsync("THYAO", BarPeriod.Min1, 10).GetAwaiter().GetResult();
        Console.WriteLine($"TW history: {bars.Count} bars, last {(bars.Count > 0 ? bars[^1].ToString() : "-")}");
    }

    public override void OnTick()
    {
        if (DateTime.UtcNow - _lastTickLog < TimeSpan.FromSeconds(2)) return;
        _lastTickLog = DateTime.UtcNow;
        Console.WriteLine("TW OnTick");
    }

    public override void OnSchedule(string jobName)
    {
        Console.WriteLine($"TW OnSchedule {jobName}");
        var result = SendOrderAsync(new OrderRequest { Symbol = "THYAO", Side = OrderSide.Buy, Type = OrderType.Market, Quantity = 1 })
            .GetAwaiter().GetResult();
        Console.WriteLine($"TW order: {result.Status} {result.ErrorCode}");
    }

    public override void OnStop() => Console.WriteLine("TW OnStop");
}
