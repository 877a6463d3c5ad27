/*
 * Runs the console's online composition against a StandIn server as one shared class fixture.
 * Through the Delta and Echo robots' log lines, it checks that ticks, bars, orders, account
 * streams, symbol lists and licence data flow between backend and robots. OnlineConsole builds
 * OnlineServices once and starts a worker with both robots. Every test then reads or waits on the
 * shared RecordingLogger, so most assertions rest on what Delta already logged during startup.
 */
using PelviTra.Console.Hosting;
using PelviTra.Console.Trading;
using PelviTra.Tests.Support;

namespace PelviTra.Tests.Console;

/// <summary>
/// The program's own online composition against the stand-in. The stand-in never grants a lease,
/// so the test begins behind it: it puts a lease of its own into the provider. The Delta robot
/// uses every online service from its Initialize; the prompt accepts its first order, declines
/// the second and accepts the rest. The Echo robot holds Delta's account until its first tick.
/// </summary>
public sealed class OnlineConsole : IAsyncLifetime
{
    /// <summary>
    /// Null until ConnectAsync returns, which is why DisposeAsync checks it.
    /// </summary>
    private OnlineServices? _online;
    public StandIn Backend { get; private set; } = null!;
    internal WorkerRun Run { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Backend = await StandIn.StartAsync();
        var (session, api, leases) = await Backend.SignInWithTestLeaseAsync();
        var logger = new RecordingLogger();
        var ticks = new PelviTra.Console.MarketData.TickCache();
        var bars = new PelviTra.Console.MarketData.BarEngine();
        _online = await OnlineServices.ConnectAsync(new ConsoleSettings(Backend.BaseUrl, Backend.BaseUrl), api, session, leases, null,
            ticks, bars, logger, new ConvictionPrompt(new StringReader("e\nh\ne\ne\ne\ne\n"), TextWriter.Null), CancellationToken.None);
        // The worker gets the already connected services from a factory that ignores its three
        // arguments. It shares the same TickCache and BarEngine, so data arriving from the hub
        // reaches the robots.
        Run = WorkerRun.Start(Backend.BaseUrl, development: false, ["Delta", "Echo"], (_, _, _) => _online.Services, logger, ticks, bars);
        // Tests start only after Delta logs its limit line, allowing up to 40 seconds.
        await Run.Logger.WaitForAsync(l => l.Contains("delta limit"), seconds: 40);
    }

    /// <summary>
    /// Disposes in reverse order of creation: worker, online services, then the server both talk
    /// to.
    /// </summary>
    public async Task DisposeAsync()
    {
        await Run.DisposeAsync();
        if (_online is not null) await _online.DisposeAsync();
        await Backend.DisposeAsync();
    }
}

public class OnlineTests(OnlineConsole console) : IClassFixture<OnlineConsole>
{
    private RecordingLogger Log => console.Run.Logger;

    /// <summary>
    /// Re-posts the tick every half second, for up to 30 seconds, until Delta logs the 1-minute
    /// bar; the bar line and the tick line must both appear.
    /// </summary>
    [Fact]
    public async Task Ticks_fed_to_the_hub_reach_the_robot_as_ticks_and_closed_bars()
    {
        // A tick of a minute that has ended: the hub sends it, then the bar it closes.
        var minuteAgo = DateTimeOffset.UtcNow.AddMinutes(-2);
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Log.Count(l => l.EndsWith("delta bar THYAO Min1 320.5")) == 0 && DateTime.UtcNow < deadline)
        {
            await console.Backend.PostTickAsync("THYAO", 320.5m, minuteAgo);
            await Task.Delay(500);
        }
        await Log.WaitForAsync(l => l.EndsWith("delta bar THYAO Min1 320.5"), seconds: 1);
        await Log.WaitForAsync(l => l.EndsWith("delta tick THYAO 320.5"), seconds: 1);
    }

    /// <summary>
    /// The order Delta logs as 3 fills as ORD-1, while the one logged as 4 is cancelled with an
    /// empty id. Only ORD-1 produces an order-change, and the 300 ms pause gives any change for 4
    /// time to appear.
    /// </summary>
    [Fact]
    public async Task Accepted_order_reaches_the_broker_and_its_change_the_subscribed_robot_while_a_declined_one_is_not_sent()
    {
        Assert.Contains(Log.Lines, l => l.Contains("delta order 3 Filled ORD-1"));
        Assert.Contains(Log.Lines, l => l.EndsWith("delta order 4 Cancelled "));
        await Log.WaitForAsync(l => l.EndsWith("delta order-change ORD-1:Filled:3"));
        await Task.Delay(300);
        Assert.DoesNotContain(Log.Lines, l => l.Contains("order-change") && l.Contains(":4"));
    }

    /// <summary>
    /// Delta logs ORD-2 as Pending, Pending, Cancelled, and its order-change stream must report
    /// both the pending and the cancelled state.
    /// </summary>
    [Fact]
    public async Task Pending_order_is_updated_and_cancelled_by_its_id_alone()
    {
        Assert.Contains(Log.Lines, l => l.EndsWith("delta limit ORD-2 Pending Pending Cancelled"));
        await Log.WaitForAsync(l => l.EndsWith("delta order-change ORD-2:Cancelled:6"));
        Assert.Contains(Log.Lines, l => l.EndsWith("delta order-change ORD-2:Pending:6"));
    }

    /// <summary>
    /// Echo holds account 100200; GARAN ticks are posted until it logs leaving. The last word of
    /// that line is an order id, and Delta must still see that order filled through its own account
    /// stream.
    /// </summary>
    [Fact]
    public async Task Robot_keeps_its_account_stream_when_another_robot_leaves_the_account()
    {
        await Log.WaitForAsync(l => l.EndsWith("echo holds 100200"));
        var deadline = DateTime.UtcNow.AddSeconds(30);
        while (Log.Count(l => l.Contains("echo left 100200")) == 0 && DateTime.UtcNow < deadline)
        {
            await console.Backend.PostTickAsync("GARAN", 101m, DateTimeOffset.UtcNow);
            await Task.Delay(500);
        }
        var order = (await Log.WaitForAsync(l => l.Contains("echo left 100200"), seconds: 1)).Split(' ')[^1];
        await Log.WaitForAsync(l => l.EndsWith($"delta order-change {order}:Filled:7"));
    }

    /// <summary>
    /// These three tests read lines Delta logged during fixture startup, so they do not wait.
    /// </summary>
    [Fact]
    public void Robot_lists_only_its_own_accounts()
        => Assert.Contains(Log.Lines, l => l.EndsWith("delta accounts 100200,100201"));

    [Fact]
    public void Symbol_list_is_created_renamed_and_deleted()
        => Assert.Contains(Log.Lines, l => l.EndsWith("delta list izleme THYAO,GARAN -> izleme-2 THYAO,GARAN deleted"));

    [Fact]
    public void Licence_plan_and_licences_come_from_the_backend()
        => Assert.Contains(Log.Lines, l => l.EndsWith("delta licence PRO plan PRO licences TW"));
}
