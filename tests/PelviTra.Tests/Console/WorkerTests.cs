using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Tests.Support;

namespace PelviTra.Tests.Console;

/// <summary>
/// One production-mode worker running Alpha (continuous loop, schedule, 1-minute THYAO bars),
/// Beta (5-minute GARAN bars) and Slow (every callback past the limit), shared by the tests below.
/// </summary>
public sealed class ProductionWorker : IAsyncLifetime
{
    public StandIn Backend { get; private set; } = null!;
    internal WorkerRun Run { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Backend = await StandIn.StartAsync();
        Run = WorkerRun.Start(Backend.BaseUrl, development: false, ["Alpha", "Beta", "Slow"]);
        await Run.Host.Ready.Task.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async Task DisposeAsync()
    {
        await Run.DisposeAsync();
        await Backend.DisposeAsync();
    }
}

public class WorkerTests(ProductionWorker worker) : IClassFixture<ProductionWorker>
{
    private RecordingLogger Log => worker.Run.Logger;

    [Fact]
    public async Task Robots_initialize_subscribe_through_the_parent_and_stop()
    {
        await using var backend = await StandIn.StartAsync();
        await using var run = WorkerRun.Start(backend.BaseUrl, development: true, ["Alpha"]);

        // "alpha subscribed" is printed only after the parent answered the subscribe call.
        await run.Logger.WaitForAsync(l => l.EndsWith("alpha subscribed"));
        Assert.Contains(run.Logger.Lines, l => l.EndsWith("alpha init"));
        Assert.Contains(("THYAO", BarPeriod.Min1), run.BarEngine.GetRegisteredCombinations());
        Assert.Equal(1, run.Metrics.GetSnapshot().Counters.Single(c => c.Name == "rpc.subscribe").Value);

        Assert.Equal(0, await run.StopAsync());
        Assert.Contains(run.Logger.Lines, l => l.EndsWith("alpha stop"));
    }

    [Fact]
    public async Task Continuous_loop_robot_ticks_repeatedly()
    {
        await Log.WaitForAsync(_ => Log.Count(l => l.EndsWith("alpha tick")) >= 3);
    }

    [Fact]
    public async Task ScheduleEvery_fires_OnSchedule()
    {
        await Log.WaitForAsync(l => l.EndsWith("alpha schedule job"));
    }

    [Fact]
    public async Task Closed_bar_reaches_only_the_robot_subscribed_to_it()
    {
        var bar = new Bar { Symbol = "THYAO", Period = BarPeriod.Min1, OpenTime = new DateTime(2026, 12, 14, 9, 0, 0, DateTimeKind.Utc), Open = 1, High = 2, Low = 1, Close = 1.5m };
        worker.Run.BarEngine.PublishBarClosed("THYAO", BarPeriod.Min1, bar);
        worker.Run.BarEngine.PublishBarClosed("GARAN", BarPeriod.Min5, new Bar { Symbol = "GARAN", Period = BarPeriod.Min5, Open = 1, High = 1, Low = 1, Close = 1 });

        await Log.WaitForAsync(l => l.EndsWith("alpha bar THYAO Min1 1.5"));
        await Log.WaitForAsync(l => l.EndsWith("beta bar GARAN Min5"));
        Assert.DoesNotContain(Log.Lines, l => l.Contains("beta bar THYAO") || l.Contains("alpha bar GARAN"));
    }

    [Fact]
    public async Task Robot_that_keeps_timing_out_is_disabled_while_another_goes_on()
    {
        await Log.WaitForAsync(l => l.Contains("[Slow.TW] Robot sürekli zaman aşımına uğradı"), seconds: 60);
        var ticksBefore = Log.Count(l => l.EndsWith("alpha tick"));
        await Log.WaitForAsync(_ => Log.Count(l => l.EndsWith("alpha tick")) > ticksBefore + 2);
        Assert.Equal(3, Log.Count(l => l.EndsWith("slow job")));
    }
}
