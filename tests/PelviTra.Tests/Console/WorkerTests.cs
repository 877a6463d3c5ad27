/*
 * Tests the robot worker: a shared production worker runs Alpha, Beta and Slow, while single tests
 * start their own development worker or act as the parent end of a named pipe. Robots report
 * through log lines. Tests wait on the RecordingLogger, or read metrics and the parent-side
 * BarEngine, to see that subscriptions, ticks, schedules, closed bars and timeouts passed between
 * worker and parent as expected.
 */
using System.IO.Pipes;
using System.Text.Json;
using AlveVio.SDK;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Console.Isolation;
using PelviTra.Console.Robots;
using PelviTra.Console.Scheduler;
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
        // Tests start only after the host signals Ready, within 30 seconds.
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

    /// <summary>
    /// Uses its own development-mode worker, so the rpc.subscribe counter starts from zero. Alpha
    /// must initialise, register THYAO 1-minute bars on the parent's BarEngine and count exactly
    /// one subscribe call. It must then stop with exit code 0 and log its stop.
    /// </summary>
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

    private sealed class Idle : Robot;

    /// <summary>
    /// The test plays the parent over an in-process named pipe pair. The first subscribe answer
    /// carries an error text, which must surface as InvalidOperationException. The retry must send
    /// the same symbols and periods and leave the bar subscription recorded on the robot.
    /// </summary>
    [Fact]
    public async Task Subscribe_the_parent_failed_is_sent_again_when_the_robot_retries()
    {
        // The test is the parent: it fails the first subscribe call and answers the second.
        var name = "pelvitra-test-" + Guid.NewGuid().ToString("N");
        using var parent = new NamedPipeServerStream(name, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
        using var pipe = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        // Both ends connect concurrently because each waits for the other.
        await Task.WhenAll(parent.WaitForConnectionAsync(), pipe.ConnectAsync());
        await using var rpc = new WorkerRpcClient(pipe);
        var robot = new LoadedRobot(new Idle(), "Idle", "Idle", RobotRunMode.BarClose);
        var services = new RemoteRobotServices(rpc, new JobSchedulerService(CancellationToken.None), robot, (_, _) => { });
        var requests = new List<SubscribeRequest>();
        // Reads one JSON request per line and answers with the same id; call 1 gets an error text
        // and call 2 none.
        var answering = Task.Run(async () =>
        {
            using var reader = new StreamReader(parent, leaveOpen: true);
            using var writer = new StreamWriter(parent, leaveOpen: true) { AutoFlush = true };
            for (var call = 1; call <= 2; call++)
            {
                var request = JsonSerializer.Deserialize<RpcRequest>((await reader.ReadLineAsync())!, IpcJson.Options)!;
                requests.Add(IpcJson.Value<SubscribeRequest>(request.Payload));
                await writer.WriteLineAsync(JsonSerializer.Serialize(
                    new RpcResponse(request.Id, IpcJson.Element(true), call == 1 ? "zaman aşımı" : null), IpcJson.Options));
            }
        });

        Assert.Throws<InvalidOperationException>(() => services.Subscribe(robot.Instance, ["THYAO"], [BarPeriod.Min1]));
        services.Subscribe(robot.Instance, ["THYAO"], [BarPeriod.Min1]);

        await answering.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(["THYAO"], requests[1].Symbols);
        Assert.Equal([BarPeriod.Min1], requests[1].Periods);
        Assert.True(robot.Subscriptions.HasBar("THYAO", BarPeriod.Min1));
    }

    /// <summary>
    /// Alpha's continuous loop must log at least three ticks.
    /// </summary>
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

    /// <summary>
    /// Publishes closed bars on the parent's BarEngine for THYAO 1m and GARAN 5m; each must reach
    /// only the robot subscribed to that pair.
    /// </summary>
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

    /// <summary>
    /// Slow exceeds its limit on every callback until the worker disables it. Alpha must tick at
    /// least three more times afterwards, and Slow's job must have run exactly three times.
    /// </summary>
    [Fact]
    public async Task Robot_that_keeps_timing_out_is_disabled_while_another_goes_on()
    {
        await Log.WaitForAsync(l => l.Contains("[Slow.TW] Robot sürekli zaman aşımına uğradı"), seconds: 60);
        var ticksBefore = Log.Count(l => l.EndsWith("alpha tick"));
        await Log.WaitForAsync(_ => Log.Count(l => l.EndsWith("alpha tick")) > ticksBefore + 2);
        Assert.Equal(3, Log.Count(l => l.EndsWith("slow job")));
    }
}
