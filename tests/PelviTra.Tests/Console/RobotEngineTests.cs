/*
 * Drives RobotEngine directly with Recorder robots that record each callback in a locked list. The
 * tests check routing by subscription, refusal of a duplicate robot, what a robot receives around
 * its own stop, and disabling of a loop robot that keeps crashing. Engine builds each engine with
 * two crash retries, no retry delay and a 10 ms tick interval under the development safety policy.
 */
using AlveVio.SDK;
using AlveVio.SDK.Models;
using PelviTra.Console.MarketData;
using PelviTra.Console.Robots;
using PelviTra.Console.Safety;
using PelviTra.Console.Scheduler;
using PelviTra.Tests.Support;

namespace PelviTra.Tests.Console;

public class RobotEngineTests
{
    /// <summary>
    /// Calls is locked on every write because the engine may invoke callbacks from its own threads
    /// while the test reads. Crash makes the parameterless OnTick throw after recording, and
    /// StopTakes delays OnStop.
    /// </summary>
    private sealed class Recorder : Robot
    {
        public List<string> Calls { get; } = [];
        public bool Crash { get; init; }

        public override void OnTick()
        {
            lock (Calls) Calls.Add("tick");
            if (Crash) throw new InvalidOperationException("boom");
        }

        public override void OnTick(Tick tick) { lock (Calls) Calls.Add("tick " + tick.Symbol); }
        public override void OnPortfolio(PortfolioUpdate portfolio) { lock (Calls) Calls.Add("portfolio " + portfolio.AccountNumber); }
        public override void OnSchedule(string jobName) { lock (Calls) Calls.Add("schedule " + jobName); }

        public override void OnStop()
        {
            Thread.Sleep(StopTakes);
            lock (Calls) Calls.Add("stop");
        }

        public TimeSpan StopTakes { get; init; }
    }

    private static RobotEngine Engine(RecordingLogger logger, params LoadedRobot[] robots)
        => new(robots, new BarEngine(), new JobSchedulerService(CancellationToken.None), logger,
            new RobotRuntimeConfig { MaxRobotCrashRetries = 2, CrashRetryDelaySeconds = 0, TickIntervalMilliseconds = 10 },
            SafetyPolicy.Development);

    /// <summary>
    /// B.TW subscribes to THYAO ticks and A.TW to account DEMO 100200; a third robot, a.tw, clashes
    /// with A.TW and is refused and never called. Robots are listed ordered by Name and the GARAN
    /// tick reaches nobody. The portfolio update with padded codes still reaches A.TW with its
    /// account number unchanged.
    /// </summary>
    [Fact]
    public async Task Events_reach_only_subscribed_robots_and_a_second_robot_of_one_name_is_refused()
    {
        var logger = new RecordingLogger();
        Recorder a = new(), b = new(), twin = new();
        var robotA = new LoadedRobot(a, "B.TW", "B", RobotRunMode.None);
        var robotB = new LoadedRobot(b, "A.TW", "A", RobotRunMode.None);
        robotA.Subscriptions.AddTick("THYAO");
        robotB.Subscriptions.AddAccount("DEMO", "100200");
        await using var engine = Engine(logger, robotA, robotB, new LoadedRobot(twin, "a.tw", "A", RobotRunMode.None));
        Assert.Equal(["A.TW", "B.TW"], engine.Robots.Select(r => r.Name));
        Assert.Contains(logger.Lines, l => l.Contains("a.tw çalıştırılmadı"));

        await engine.StartAsync(CancellationToken.None);
        engine.DispatchTick(new Tick { Symbol = "THYAO" });
        engine.DispatchTick(new Tick { Symbol = "GARAN" });
        engine.DispatchPortfolio(new PortfolioUpdate { BrokerageCode = " DEMO ", AccountNumber = "100200 " });
        await engine.StopAllAsync();

        Assert.Equal(["tick THYAO", "stop"], a.Calls);
        Assert.Equal(["portfolio 100200 ", "stop"], b.Calls);
        Assert.Empty(twin.Calls);
    }

    /// <summary>
    /// While Slow's OnStop sleeps for a second, the test keeps dispatching schedules and ticks to
    /// the loop robot. The loop robot's last call must still be stop, and no ERROR line may be
    /// logged.
    /// </summary>
    [Fact]
    public async Task Robot_gets_nothing_after_its_own_OnStop_and_a_schedule_due_at_stop_logs_no_error()
    {
        var logger = new RecordingLogger();
        Recorder slow = new() { StopTakes = TimeSpan.FromSeconds(1) }, looping = new();
        var loopRobot = new LoadedRobot(looping, "Loop.TW", "Loop", RobotRunMode.ContinuousLoop);
        loopRobot.Subscriptions.AddTick("THYAO");
        await using var engine = Engine(logger, new LoadedRobot(slow, "Slow.TW", "Slow", RobotRunMode.None), loopRobot);
        await engine.StartAsync(CancellationToken.None);

        // While the slow robot's OnStop runs, the loop robot's schedule keeps coming due and ticks arrive.
        var stopping = engine.StopAllAsync();
        while (!stopping.IsCompleted)
        {
            engine.DispatchSchedule(loopRobot, "every-second");
            engine.DispatchTick(new Tick { Symbol = "THYAO" });
            await Task.Delay(10);
        }
        await stopping;

        Assert.Equal("stop", slow.Calls[^1]);
        // Read under the same lock Recorder writes with.
        lock (looping.Calls) Assert.Equal("stop", looping.Calls[^1]);
        Assert.DoesNotContain(logger.Lines, l => l.StartsWith("ERROR"));
    }

    /// <summary>
    /// MaxRobotCrashRetries of 2 allows two retries after the first crash, so three failing OnTick
    /// calls mark the robot Failed. The 100 ms wait then checks that no fourth call arrives.
    /// </summary>
    [Fact]
    public async Task Loop_robot_that_keeps_crashing_is_disabled_after_its_retries()
    {
        var logger = new RecordingLogger();
        var crashing = new Recorder { Crash = true };
        await using var engine = Engine(logger, new LoadedRobot(crashing, "Crash.TW", "Crash", RobotRunMode.ContinuousLoop));
        await engine.StartAsync(CancellationToken.None);

        await logger.WaitForAsync(l => l.Contains("OnTick 3 kez üst üste hata verdi"), seconds: 10);
        var supervisor = Assert.IsType<RobotSupervisor>(Assert.Single(engine.Robots));
        Assert.Equal(RobotState.Failed, supervisor.State);
        Assert.Equal(3, supervisor.CrashCount);
        await Task.Delay(100);
        Assert.Equal(3, crashing.Calls.Count);
    }
}
