/*
 * Test robot that logs its lifecycle to standard output. It sets up a subscription and a
 * one-second schedule in Initialize, then prints lines for ticks, closed bars, scheduled jobs and
 * stop.
 */
using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace Alpha;

public class TW : Robot
{
    private DateTime _lastTick;

    public override void Initialize()
    {
        Console.WriteLine("alpha init");
        Subscribe("thyao", BarPeriod.Min1);
        Console.WriteLine("alpha subscribed");
        ScheduleEvery(TimeSpan.FromSeconds(1), "job");
    }

    public override void OnTick()
    {
        // Ticks less than 250 ms after the last printed one are skipped, so the output stays
        // small.
        if (DateTime.UtcNow - _lastTick < TimeSpan.FromMilliseconds(250)) return;
        _lastTick = DateTime.UtcNow;
        Console.WriteLine("alpha tick");
    }

    public override void OnBarClose(string symbol, BarPeriod period, Bar bar) => Console.WriteLine($"alpha bar {symbol} {period} {bar.Close}");

    public override void OnSchedule(string jobName) => Console.WriteLine($"alpha schedule {jobName}");

    public override void OnStop() => Console.WriteLine("alpha stop");
}
