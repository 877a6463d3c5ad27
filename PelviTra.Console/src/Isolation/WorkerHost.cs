/*
 * Runs the robot worker as a child process and serves it. Two named pipes, limited to the current
 * user, carry request/response calls from the worker (rpc) and one-way commands to it. The child's
 * stdout and stderr are read line by line into the parent's logger. After both pipes connect,
 * tick, bar and account events are forwarded as JSON lines on the command pipe while ServeRpcAsync
 * answers rpc lines concurrently through DispatchAsync. Stopping sends "stop", waits, and kills
 * the process tree as a last resort.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.Safety;
using PelviTra.Console.Services;

namespace PelviTra.Console.Isolation;

/// <summary>
/// The parent's side of the worker: it starts this executable with --worker on two pipes it owns,
/// answers every rpc call through <see cref="RobotServices"/> (from the first call on, since
/// robots start before "ready"), forwards ticks, closed bars and account updates as commands, and
/// relays the worker's stdout into the parent's logger.
/// </summary>
internal sealed class WorkerHost(
    RobotServices services,
    TickCache tickCache,
    BarEngine barEngine,
    IExecutionLogger logger,
    MetricsCollector metrics,
    SafetyPolicy policy,
    bool development)
{
    /// <summary>
    /// Covers both pipe connections together; a stop request cancels the wait sooner through the
    /// linked source.
    /// </summary>
    private static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(20);
    /// <summary>
    /// Symbols the worker asked ticks for; only these ticks are forwarded, while bars and account
    /// updates go unfiltered. Locked on the set itself because rpc calls add while tick events read
    /// on other threads.
    /// </summary>
    private readonly HashSet<string> _tickSymbols = new(StringComparer.Ordinal);
    /// <summary>
    /// One gate per pipe, so concurrent answers or concurrent event forwards cannot interleave
    /// partial lines.
    /// </summary>
    private readonly SemaphoreSlim _rpcWriteGate = new(1, 1);
    private readonly SemaphoreSlim _commandWriteGate = new(1, 1);
    /// <summary>
    /// Null until both pipes are connected; SendAsync drops anything sent before then.
    /// </summary>
    private StreamWriter? _commands;

    /// <summary>The executable started as the worker: this one, unless a host names another install.</summary>
    public string WorkerExecutable { get; init; } = Environment.ProcessPath ?? throw new InvalidOperationException("Console yolu bulunamadı.");

    /// <summary>Robot names the worker reported as running ("ready").</summary>
    public TaskCompletionSource<IReadOnlyList<string>> Ready { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>Runs the worker until <paramref name="stop"/> fires or the worker ends; returns its exit code.</summary>
    public async Task<int> RunAsync(CancellationToken stop)
    {
        // Process id plus a fresh GUID keeps pipe names unique across instances and restarts, e.g.
        // 1234 followed by 32 hex digits, with -rpc and -cmd suffixes.
        var id = $"{Environment.ProcessId}-{Guid.NewGuid():N}";
        string rpcPipeName = $"pelvitra-{id}-rpc", commandPipeName = $"pelvitra-{id}-cmd";
        // One server instance each, so no second client can connect to the same name; the rpc pipe
        // is two-way, the command pipe write-only from this side.
        await using var rpcPipe = new NamedPipeServerStream(rpcPipeName, PipeDirection.InOut, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
        await using var commandPipe = new NamedPipeServerStream(commandPipeName, PipeDirection.Out, 1,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

        using var worker = Process.Start(WorkerStartInfo(rpcPipeName, commandPipeName))
            ?? throw new InvalidOperationException("Worker süreci başlatılamadı.");
        // The relays start before the connection wait so the child never blocks on a full output
        // buffer; they end only when the child closes those streams.
        var relay = Task.WhenAll(
            RelayAsync(worker.StandardOutput, error: false),
            RelayAsync(worker.StandardError, error: true));
        try
        {
            using (var connect = CancellationTokenSource.CreateLinkedTokenSource(stop))
            {
                // On timeout or stop the pending connection waits are cancelled, and awaiting them
                // below throws OperationCanceledException, which the catch turns into a worker
                // stop.
                connect.CancelAfter(ConnectTimeout);
                var connected = Task.WhenAll(rpcPipe.WaitForConnectionAsync(connect.Token), commandPipe.WaitForConnectionAsync(connect.Token));
                // A worker that exits before connecting would leave the connection waits pending,
                // so its exit is raced against them.
                if (await Task.WhenAny(connected, worker.WaitForExitAsync(connect.Token)).ConfigureAwait(false) != connected)
                    throw new InvalidOperationException("Worker bağlanmadan sonlandı.");
                await connected.ConfigureAwait(false);
            }
            // Created before the handlers are attached, so forwarded events are not dropped;
            // AutoFlush sends every line at once.
            _commands = new StreamWriter(commandPipe, new UTF8Encoding(false)) { AutoFlush = true };
            tickCache.TickPublished += ForwardTick;
            barEngine.BarClosed += ForwardBar;
            if (services.AccountStream is { } stream)
            {
                stream.PortfolioReceived += ForwardPortfolio;
                stream.OrderChangesReceived += ForwardOrderChanges;
            }
            // Not awaited yet: rpc is served while this method waits for the worker to exit or
            // stop to fire.
            var serving = ServeRpcAsync(rpcPipe);

            // The infinite delay completes, as cancelled, only when stop fires; WhenAny does not
            // rethrow that cancellation.
            await Task.WhenAny(worker.WaitForExitAsync(CancellationToken.None), Task.Delay(Timeout.Infinite, stop)).ConfigureAwait(false);
            if (!worker.HasExited)
                await StopWorkerAsync(worker).ConfigureAwait(false);
            // Serving ends when the worker closes its rpc end or the pipe breaks, and only after
            // in-flight answers are done.
            await serving.ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (!worker.HasExited)
        {
            // When cancellation interrupts the connection wait the command writer does not exist
            // yet, so SendAsync sends nothing and this reduces to the timed wait and kill.
            await StopWorkerAsync(worker).ConfigureAwait(false);
        }
        finally
        {
            // Always unsubscribed, even after a failure, so later events are not forwarded to a
            // dead pipe; removing a handler that was never added is harmless.
            tickCache.TickPublished -= ForwardTick;
            barEngine.BarClosed -= ForwardBar;
            if (services.AccountStream is { } stream)
            {
                stream.PortfolioReceived -= ForwardPortfolio;
                stream.OrderChangesReceived -= ForwardOrderChanges;
            }
            if (!worker.HasExited)
            {
                // Covers paths that skipped or escaped StopWorkerAsync, so the returned ExitCode
                // is always read from an exited process.
                worker.Kill(entireProcessTree: true);
                await worker.WaitForExitAsync().ConfigureAwait(false);
            }
            // Awaited only after the worker is gone, since the relays finish at end of stream.
            await relay.ConfigureAwait(false);
        }
        return worker.ExitCode;
    }

    private ProcessStartInfo WorkerStartInfo(string rpcPipe, string commandPipe)
    {
        // stdin is redirected too, so the worker gets a pipe rather than the parent's console
        // input, which stays with the parent for the password and order prompts.
        var executable = WorkerExecutable;
        var info = new ProcessStartInfo(executable)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            UseShellExecute = false,
            StandardOutputEncoding = Encoding.UTF8
        };
        // Started as "dotnet PelviTra.Console.dll", the host needs the assembly again.
        if (Path.GetFileNameWithoutExtension(executable).Equals("dotnet", StringComparison.OrdinalIgnoreCase))
            info.ArgumentList.Add(typeof(WorkerHost).Assembly.Location);
        // Resulting arguments, e.g. under a dotnet host: assembly path, --worker, --rpc-pipe and
        // its name, --command-pipe and its name, then --development only in development mode.
        foreach (var arg in new[] { "--worker", "--rpc-pipe", rpcPipe, "--command-pipe", commandPipe })
            info.ArgumentList.Add(arg);
        if (development) info.ArgumentList.Add("--development");
        return info;
    }

    /// <summary>
    /// "stop", then the policy's stop limit for the robots' OnStop and as long again for the worker
    /// to close; a worker still running after that is ended.
    /// </summary>
    private async Task StopWorkerAsync(Process worker)
    {
        // An IOException means the command pipe is already broken, for example because the worker
        // has exited; the wait below then returns at once.
        try { await SendAsync("stop", null).ConfigureAwait(false); }
        catch (IOException) { }
        try
        {
            // Example: a MaxStopTime of 5 seconds allows 10 seconds in all before the kill.
            await worker.WaitForExitAsync().WaitAsync(policy.MaxStopTime * 2).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            logger.LogWarning("Worker", "Worker zamanında durmadı; sonlandırılıyor.");
            worker.Kill(entireProcessTree: true);
        }
    }

    private async Task RelayAsync(StreamReader output, bool error)
    {
        // Any stderr line is logged as an error whatever its parsed level; on stdout, levels other
        // than error and warning are logged as info.
        while (await output.ReadLineAsync().ConfigureAwait(false) is { } line)
        {
            var (level, category, message) = WorkerLogRelay.Parse(line);
            switch (error ? "error" : level)
            {
                case "error": logger.LogError(category, message); break;
                case "warning": logger.LogWarning(category, message); break;
                default: logger.LogInfo(category, message); break;
            }
        }
    }

    private async Task ServeRpcAsync(Stream pipe)
    {
        // leaveOpen leaves the pipe to RunAsync's await using; only the reader and writer are
        // disposed here.
        using var reader = new StreamReader(pipe, new UTF8Encoding(false), leaveOpen: true);
        var writer = new StreamWriter(pipe, new UTF8Encoding(false), leaveOpen: true) { AutoFlush = true };
        // Only calls still in flight are held; each one leaves the set when it has been answered.
        var calls = new ConcurrentDictionary<Task, byte>();
        try
        {
            // One JSON request per line; a line that is not valid JSON, or deserialises to null,
            // is skipped and gets no answer.
            while (await reader.ReadLineAsync().ConfigureAwait(false) is { } line)
            {
                RpcRequest? request;
                try { request = JsonSerializer.Deserialize<RpcRequest>(line, IpcJson.Options); }
                catch (JsonException) { continue; }
                if (request is null) continue;
                // Each call runs on the thread pool so a slow one, such as an order awaiting the
                // user's confirmation, does not hold up reading; answers may leave out of order
                // and carry the request id for matching.
                var call = Task.Run(() => AnswerAsync(writer, request));
                calls.TryAdd(call, 0);
                // The removal is attached after the add, so even a call that already finished is
                // removed rather than left in the set.
                _ = call.ContinueWith(answered => calls.TryRemove(answered, out _), TaskScheduler.Default);
            }
        }
        catch (IOException) { }
        // Reading has stopped, but answers still being computed need the writer, so it is disposed
        // only after all of them.
        await Task.WhenAll(calls.Keys).ConfigureAwait(false);
        await writer.DisposeAsync().ConfigureAwait(false);
    }

    private async Task AnswerAsync(StreamWriter writer, RpcRequest request)
    {
        // Counted per operation before dispatch, e.g. rpc.getPrice, so failed calls count too;
        // failures also count under rpc.errors.
        metrics.IncrementCounter("rpc." + request.Operation);
        RpcResponse response;
        try
        {
            // Any exception, an unknown operation included, becomes an answer with a null result
            // and the exception message, so the worker's call always gets a response.
            response = new RpcResponse(request.Id, IpcJson.Element(await DispatchAsync(request.Operation, request.Payload).ConfigureAwait(false)), null);
        }
        catch (Exception ex)
        {
            metrics.IncrementCounter("rpc.errors");
            response = new RpcResponse(request.Id, IpcJson.Element<object?>(null), ex.Message);
        }
        await _rpcWriteGate.WaitAsync().ConfigureAwait(false);
        // A broken pipe means the worker is gone; the answer is dropped.
        try { await writer.WriteLineAsync(JsonSerializer.Serialize(response, IpcJson.Options)).ConfigureAwait(false); }
        catch (IOException) { }
        finally { _rpcWriteGate.Release(); }
    }

    private async Task<object?> DispatchAsync(string operation, JsonElement payload)
    {
        switch (operation)
        {
            case "ready":
                // ready can arrive after robots have already made calls, which is why serving
                // starts first; only the first ready completes Ready, a repeat is just logged.
                var names = IpcJson.Value<WorkerReadyInfo>(payload).RobotNames;
                logger.LogInfo("Worker", $"{names.Count} robot çalışıyor: {string.Join(", ", names)}");
                Ready.TrySetResult(names);
                return true;
            case "subscribe":
                var subscribe = IpcJson.Value<SubscribeRequest>(payload);
                services.Subscribe(subscribe.Symbols, subscribe.Periods);
                return true;
            case "subscribeTicks":
                var ticks = IpcJson.Value<SubscribeTicksRequest>(payload).Symbols;
                // Recorded before the hub request, so ticks that arrive right after subscribing
                // are already wanted.
                lock (_tickSymbols) _tickSymbols.UnionWith(ticks);
                services.RequestTicks(ticks);
                return true;
            case "getPrice": return services.GetPrice(IpcJson.Value<SymbolRequest>(payload).Symbol);
            case "getLastPrice": return services.GetLastPrice(IpcJson.Value<SymbolRequest>(payload).Symbol);
            case "getCurrentBar":
                var bar = IpcJson.Value<BarRequest>(payload);
                return services.GetCurrentBar(bar.Symbol, bar.Period);
            case "getBars":
                var bars = IpcJson.Value<BarsRequest>(payload);
                return services.GetBars(bars.Symbol, bars.Period, bars.Count);
            case "getHistoricalData":
                var history = IpcJson.Value<BarsRequest>(payload);
                return await services.GetHistoricalDataAsync(history.Symbol, history.Period, history.Count).ConfigureAwait(false);
            case "sendOrder": return await services.SendOrderAsync(IpcJson.Value<OrderRequest>(payload)).ConfigureAwait(false);
            case "updateOrder": return await services.UpdateOrderAsync(IpcJson.Value<OrderUpdateRequest>(payload)).ConfigureAwait(false);
            case "cancelOrder":
                var cancel = IpcJson.Value<CancelOrderRequest>(payload);
                return await services.CancelOrderAsync(cancel.OrderId, cancel.Symbol, cancel.AccountNumber).ConfigureAwait(false);
            case "getMyAccounts": return await services.GetMyAccountsAsync().ConfigureAwait(false);
            case "subscribeToAccount":
                var account = IpcJson.Value<AccountSubscriptionRequest>(payload);
                // Without an account stream, as in development, both account calls answer false
                // without contacting anything.
                return services.AccountStream is { } subscribeStream
                    && await subscribeStream.SubscribeAsync(account.BrokerageCode, account.AccountNumber, CancellationToken.None).ConfigureAwait(false);
            case "unsubscribeFromAccount":
                var leaving = IpcJson.Value<AccountSubscriptionRequest>(payload);
                return services.AccountStream is { } unsubscribeStream
                    && await unsubscribeStream.UnsubscribeAsync(leaving.BrokerageCode, leaving.AccountNumber, CancellationToken.None).ConfigureAwait(false);
            case "createSymbolList":
                var create = IpcJson.Value<CreateSymbolListRequest>(payload);
                // In development SymbolLists throws, which reaches the worker as an error answer;
                // the account and symbol list calls pass CancellationToken.None, so stop does not
                // abort them.
                return await SymbolLists().CreateAsync(create.Name, create.SymbolCodes, CancellationToken.None).ConfigureAwait(false);
            case "updateSymbolList":
                var update = IpcJson.Value<UpdateSymbolListRequest>(payload);
                return await SymbolLists().UpdateAsync(update.Id, update.Name, update.SymbolCodes, CancellationToken.None).ConfigureAwait(false);
            case "deleteSymbolList":
                await SymbolLists().DeleteAsync(IpcJson.Value<DeleteSymbolListRequest>(payload).Id, CancellationToken.None).ConfigureAwait(false);
                return true;
            case "getUserLicense": return services.GetUserLicense();
            case "getMyPlan": return services.GetMyPlan();
            case "getMyLicenses": return services.GetMyLicenses();
            default: throw new InvalidOperationException($"Bilinmeyen worker işlemi: {operation}");
        }
    }

    private SymbolListClient SymbolLists()
        => services.SymbolLists ?? throw new InvalidOperationException("Hisse listeleri DEV modunda kullanılamaz.");

    private void ForwardTick(Tick tick)
    {
        bool wanted;
        // Read under the same lock that subscribeTicks writes under.
        lock (_tickSymbols) wanted = _tickSymbols.Contains(tick.Symbol);
        if (wanted) Forward("tickReceived", tick);
    }

    private void ForwardBar(string symbol, BarPeriod period, Bar bar) => Forward("barClosed", new BarClosedCommand(symbol, period, bar));

    private void ForwardPortfolio(PortfolioUpdate update) => Forward("portfolio", update);

    private void ForwardOrderChanges(OrderChangesUpdate update) => Forward("orderChanges", update);

    private void Forward(string operation, object payload)
    {
        // Fire and forget, so event sources are never blocked by the pipe; counted as events plus
        // the operation, e.g. events.barClosed, and a failed write only logs a warning.
        metrics.IncrementCounter("events." + operation);
        _ = SendAsync(operation, payload).ContinueWith(
            t => logger.LogWarning("Worker", $"{operation} worker'a iletilemedi: {t.Exception?.GetBaseException().Message}"),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private async Task SendAsync(string operation, object? payload)
    {
        // Before the pipes connect there is no writer, and the command is dropped without error.
        if (_commands is null) return;
        var line = JsonSerializer.Serialize(new IpcCommand(operation, IpcJson.Element(payload)), IpcJson.Options);
        await _commandWriteGate.WaitAsync().ConfigureAwait(false);
        try { await _commands.WriteLineAsync(line).ConfigureAwait(false); }
        finally { _commandWriteGate.Release(); }
    }
}
