/*
 * Runs a worker host for a console install inside the test process and tracks its run task. Start
 * builds or takes the shared tick cache, bar engine, logger and services. The constructor starts
 * the host at once. StopAsync or DisposeAsync cancel it, then the install is disposed.
 */
using PelviTra.Console.Isolation;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.Safety;
using PelviTra.Console.Services;

namespace PelviTra.Tests.Support;

/// <summary>
/// The parent's real worker host, in the test process, running the worker of a console install:
/// the robots' requests cross the real pipes, their output comes back through the relay.
/// </summary>
internal sealed class WorkerRun : IAsyncDisposable
{
    private readonly CancellationTokenSource _stop = new();
    private readonly ConsoleInstall _install;

    private WorkerRun(ConsoleInstall install, WorkerHost host)
    {
        _install = install;
        Host = host;
        // The host begins running as soon as this object is built. Exit completes with its exit
        // code.
        Exit = host.RunAsync(_stop.Token);
    }

    public RecordingLogger Logger { get; private init; } = new();
    public MetricsCollector Metrics { get; private init; } = new();
    public TickCache TickCache { get; private init; } = new();
    public BarEngine BarEngine { get; private init; } = new();
    internal WorkerHost Host { get; }
    public Task<int> Exit { get; }

    /// <summary>With no services given, the development composition: history from <paramref name="apiBaseUrl"/>, nothing online.</summary>
    internal static WorkerRun Start(string apiBaseUrl, bool development, string[] robots,
        Func<TickCache, BarEngine, IExecutionLogger, RobotServices>? services = null, RecordingLogger? logger = null,
        TickCache? tickCache = null, BarEngine? barEngine = null)
    {
        var install = new ConsoleInstall(apiBaseUrl, robots);
        logger ??= new RecordingLogger();
        tickCache ??= new TickCache();
        barEngine ??= new BarEngine();
        var metrics = new MetricsCollector();
        // Default services: historical bars from the API base URL, with every other service null
        // or empty.
        services ??= (ticks, bars, log) => new RobotServices(ticks, bars,
            new HistoricalBarsClient(new HttpClient { BaseAddress = new Uri(apiBaseUrl) }), null, null, null, log, () => null, () => null, () => []);
        // The development flag picks both the safety policy and the host's development mode.
        var host = new WorkerHost(services(tickCache, barEngine, logger), tickCache, barEngine, logger, metrics,
            development ? SafetyPolicy.Development : SafetyPolicy.Production, development)
        {
            WorkerExecutable = install.Executable
        };
        // The initialiser replaces the default logger, metrics, cache and engine, so tests see the
        // same instances the host uses.
        return new WorkerRun(install, host) { Logger = logger, Metrics = metrics, TickCache = tickCache, BarEngine = barEngine };
    }

    public async Task<int> StopAsync()
    {
        _stop.Cancel();
        // Waits at most 30 seconds. If the host has not exited by then, WaitAsync throws a
        // TimeoutException.
        return await Exit.WaitAsync(TimeSpan.FromSeconds(30));
    }

    public async ValueTask DisposeAsync()
    {
        // Stops only if still running, and disposes the install only after the host has finished.
        if (!Exit.IsCompleted) await StopAsync();
        _install.Dispose();
    }
}
