/*
 * Acts as the entry point of a worker process: it connects to two parent-owned named pipes, one
 * for RPC in both directions and one read-only command pipe, loads robots from the plugin
 * directory, and attaches to each a RemoteRobotServices that shares the one RPC client and
 * scheduler. After the engine starts it reports the names of the robots the engine runs, then
 * reads newline-delimited JSON commands and routes ticks, closed bars, portfolio and order-change
 * updates into the engine or bar engine. A "stop" command, end of stream or cancellation leads to
 * stopping robots, cancelling the shared token, detaching runtimes and disposing the engine.
 */
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Contracts.Realtime;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.PluginLoader;
using PelviTra.Console.Robots;
using PelviTra.Console.Safety;
using PelviTra.Console.Scheduler;

namespace PelviTra.Console.Isolation;

internal static class WorkerProcess
{
    /// <summary>
    /// The flag may appear anywhere in args, in any letter case.
    /// </summary>
    public static bool IsWorker(string[] args) => args.Contains("--worker", StringComparer.OrdinalIgnoreCase);

    public static async Task<int> RunAsync(string[] args)
    {
        using var ignoreTermination = ProcessSignals.IgnoreTermination();
        // A missing pipe name throws here, before any connection is attempted.
        var rpcPipeName = RequiredOption(args, "--rpc-pipe");
        var commandPipeName = RequiredOption(args, "--command-pipe");
        var pluginDirectory = PluginBoundary.Directory;
        // Ebeveyn geliştirme modundaysa worker de aynı politikayla açılır.
        var development = args.Contains("--development", StringComparer.OrdinalIgnoreCase);
        // Bloklayan (sync-over-async) uygulamalar her robot ve zamanlanmış iş için havuzdan
        // bir thread ayırır; varsayılan minimum (CPU sayısı) çok robotlu portföyde thread
        // enjeksiyon gecikmesi yaratır.
        ThreadPool.GetMinThreads(out var existingWorkerThreads, out var existingCompletionThreads);
        // Raises the worker minimum to at least 64 and keeps a higher existing value: 8 becomes
        // 64, 128 stays 128; the completion-port minimum is left unchanged.
        ThreadPool.SetMinThreads(Math.Max(existingWorkerThreads, 64), existingCompletionThreads);
        // A console that cannot change encoding is tolerated and UTF-8 output is skipped.
        try { System.Console.OutputEncoding = Encoding.UTF8; }
        catch (Exception error) when (error is IOException or PlatformNotSupportedException) { }

        using var cts = new CancellationTokenSource();
        await using var rpcPipe = new NamedPipeClientStream(".", rpcPipeName, PipeDirection.InOut,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await using var commandPipe = new NamedPipeClientStream(".", commandPipeName, PipeDirection.In,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        // Both connections are attempted at once, each with a 20-second limit; if either fails,
        // the exception ends the worker.
        await Task.WhenAll(rpcPipe.ConnectAsync(20_000, cts.Token), commandPipe.ConnectAsync(20_000, cts.Token));
        await using var rpc = new WorkerRpcClient(rpcPipe);
        // leaveOpen keeps the reader from disposing commandPipe, which its own using statement
        // disposes.
        using var commandReader = new StreamReader(commandPipe, leaveOpen: true);

        var scheduler = new JobSchedulerService(cts.Token);
        var barEngine = new BarEngine();
        var policy = development ? SafetyPolicy.Development : SafetyPolicy.Production;
        IExecutionLogger logger = new WorkerRelayLogger();
        using var plugins = new PluginManager(pluginDirectory, policy, logger);
        var robots = await plugins.LoadRobotsAsync(cts.Token);
        var runtimeConfig = new RobotRuntimeConfig { MaxRobotCrashRetries = 5, CrashRetryDelaySeconds = 3, TickIntervalMilliseconds = 100 };
        var engine = new RobotEngine(robots, barEngine, scheduler, logger, runtimeConfig, policy);
        try
        {
            foreach (var robot in robots)
                robot.Instance.AttachRuntime(new RemoteRobotServices(rpc, scheduler, robot, engine.DispatchSchedule));
            await engine.StartAsync(cts.Token);
            // "ready" is sent only after the engine has started, and it lists the robots the
            // engine runs (a loaded robot it refused is not among them).
            await rpc.CallAsync<bool>("ready", new WorkerReadyInfo(engine.Robots.Select(x => x.Name).ToArray()), cts.Token);

            try
            {
                while (!cts.IsCancellationRequested)
                {
                    // Null means the parent closed the command pipe, which is handled like "stop".
                    var line = await commandReader.ReadLineAsync(cts.Token);
                    if (line is null) break;
                    IpcCommand? command;
                    // A malformed line is skipped and reading continues.
                    try { command = JsonSerializer.Deserialize<IpcCommand>(line, IpcJson.Options); }
                    catch (JsonException) { continue; }
                    if (command is null) continue;
                    if (command.Operation == "stop") break;
                    // Unrecognized operations are ignored.
                    switch (command.Operation)
                    {
                        case "tickReceived":
                            engine.DispatchTick(IpcJson.Value<Tick>(command.Payload));
                            break;
                        case "barClosed":
                            var barCommand = IpcJson.Value<BarClosedCommand>(command.Payload);
                            barEngine.PublishBarClosed(barCommand.Symbol, barCommand.Period, barCommand.Bar);
                            break;
                        case "portfolio":
                            engine.DispatchPortfolio(IpcJson.Value<PortfolioUpdate>(command.Payload));
                            break;
                        case "orderChanges":
                            engine.DispatchOrderChanges(IpcJson.Value<OrderChangesUpdate>(command.Payload));
                            break;
                    }
                }
            }
            catch (OperationCanceledException) { }
            finally
            {
                // Robots are stopped before the token is cancelled, so they stop while the
                // scheduler and pipes are still active; runtimes are detached after that.
                await engine.StopAllAsync();
                cts.Cancel();
                foreach (var robot in robots)
                    robot.Instance.DetachRuntime();
            }
        }
        finally
        {
            // Runs even when loading, start or the "ready" call throws.
            await engine.DisposeAsync();
        }
        return 0;
    }

    private static string RequiredOption(string[] args, string name)
    {
        // The loop ends one before the last element, so an option given as the final argument has
        // no value and leads to the exception: ["--worker", "--rpc-pipe"] throws.
        for (var i = 0; i < args.Length - 1; i++)
            if (string.Equals(args[i], name, StringComparison.OrdinalIgnoreCase))
                return args[i + 1];
        throw new ArgumentException("Worker option missing: " + name);
    }
}
