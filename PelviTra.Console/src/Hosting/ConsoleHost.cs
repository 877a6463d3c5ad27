/*
 * Starts the console process. It picks the safety policy from --development and builds one logger
 * that writes to both the console and a log file. It also wires Ctrl+C and SIGTERM to one
 * cancellation source. Development mode builds offline services around the configured history API;
 * otherwise credentials are read and online services start behind the lease, and both paths hand
 * off to the worker host. The result is the process exit code: 0 after a requested stop, 1 for an
 * unexpected failure, 2 when the lease is refused, 3 when it is lost, otherwise derived from the
 * worker's code.
 */
using System.Reflection;
using System.Runtime.InteropServices;
using PelviTra.Console.Isolation;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.Safety;
using PelviTra.Console.Services;
using PelviTra.Console.Trading;

namespace PelviTra.Console.Hosting;

/// <summary>
/// The parent process: the user's console and log file, the market data and backend services, and
/// the worker that runs the robots. Ctrl+C or SIGTERM stops it cleanly.
/// </summary>
internal static class ConsoleHost
{
    public static async Task<int> RunAsync(string[] args)
    {
        var development = HasFlag(args, "--development");
        var policy = development ? SafetyPolicy.Development : SafetyPolicy.Production;
        var file = new FileExecutionLogger();
        IExecutionLogger logger = new CompositeExecutionLogger(new ConsoleExecutionLogger(), file);
        var metrics = new MetricsCollector();
        // Both signal registrations and the lease-loss callback cancel this one source, so every
        // stop path reaches the worker the same way.
        using var stop = new CancellationTokenSource();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, StopOn(stop));
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, StopOn(stop));

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        logger.LogInfo("Console", $"PelviTra Console {version} — {(development ? "geliştirme (çevrimdışı)" : "üretim")} modu");
        if (file.LogFilePath is { } logFile) logger.LogInfo("Console", "Log dosyası: " + logFile);

        try
        {
            var settings = ConsoleSettings.Load();
            var tickCache = new TickCache();
            var barEngine = new BarEngine();
            if (development)
            {
                // Offline: no sign-in, lease, hub, broker, account stream or symbol lists; history
                // still comes from the configured API.
                using var api = new HttpClient { BaseAddress = new Uri(settings.ApiBaseUrl) };
                // Null subscription manager, account directory and order gateway, plus null or
                // empty licence data, leave no online capability; the HttpClient lives until the
                // worker returns, because its using scope is this block.
                var services = new RobotServices(tickCache, barEngine, new HistoricalBarsClient(api), null, null, null,
                    logger, () => null, () => null, () => []);
                return await RunWorkerAsync(services, tickCache, barEngine, logger, metrics, policy, development, stop.Token).ConfigureAwait(false);
            }

            var (email, password) = ReadCredentials(settings.Email);
            var leaseLost = false;
            // await using disposes the online services only after the worker has finished, so hub,
            // account stream and lease outlive every robot call; the callback records the loss
            // before cancelling so it can be told apart from a user stop.
            await using var online = await OnlineServices.StartAsync(settings, settings.Takeover || HasFlag(args, "--takeover"),
                email, password, tickCache, barEngine, logger, new ConvictionPrompt(System.Console.In, System.Console.Out),
                () => { leaseLost = true; stop.Cancel(); }, stop.Token).ConfigureAwait(false);
            if (online is null)
            {
                logger.LogError("License", "Console çalışma hakkı (lease) alınamadı; çıkılıyor.");
                return 2;
            }
            var exitCode = await RunWorkerAsync(online.Services, tickCache, barEngine, logger, metrics, policy, development, stop.Token).ConfigureAwait(false);
            // A lost lease also cancels stop, which makes RunWorkerAsync return 0; the flag turns
            // that into 3.
            return leaseLost ? 3 : exitCode;
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested)
        {
            // Reached when Ctrl+C or SIGTERM lands during sign-in, lease or connection; a
            // cancellation not caused by stop falls through to the general handler and returns 1.
            return 0;
        }
        catch (Exception ex)
        {
            logger.LogError("Console", "Console durdu: " + ex.Message, ex);
            return 1;
        }
    }

    private static async Task<int> RunWorkerAsync(RobotServices services, TickCache tickCache, BarEngine barEngine,
        IExecutionLogger logger, MetricsCollector metrics, SafetyPolicy policy, bool development, CancellationToken stop)
    {
        try
        {
            var exitCode = await new WorkerHost(services, tickCache, barEngine, logger, metrics, policy, development)
                .RunAsync(stop).ConfigureAwait(false);
            logger.LogInfo("Console", $"Worker sonlandı (çıkış kodu {exitCode}).");
            // Example: a worker that ends with 0 while stop was never requested gives 1, so an
            // unrequested exit never reads as success; ending with 4 gives 4; any code after a
            // requested stop gives 0.
            return stop.IsCancellationRequested ? 0 : exitCode == 0 ? 1 : exitCode;
        }
        finally
        {
            metrics.PrintSummary();
        }
    }

    private static Action<PosixSignalContext> StopOn(CancellationTokenSource stop) => context =>
    {
        // Setting Cancel suppresses the runtime's default termination for the signal, so the
        // process keeps running until the cancellation has unwound the worker and services.
        context.Cancel = true;
        stop.Cancel();
    };

    private static bool HasFlag(string[] args, string flag) => args.Contains(flag, StringComparer.OrdinalIgnoreCase);

    /// <summary>The e-mail from the settings or the console; the password always from the console, unechoed when typed.</summary>
    private static (string Email, string Password) ReadCredentials(string? email)
    {
        if (string.IsNullOrWhiteSpace(email))
        {
            System.Console.Write("E-posta: ");
            email = System.Console.ReadLine() ?? string.Empty;
        }
        System.Console.Write("Şifre: ");
        // Console.ReadKey cannot read redirected input, so piped input supplies the password as a
        // plain line instead.
        if (System.Console.IsInputRedirected)
            return (email.Trim(), System.Console.ReadLine() ?? string.Empty);
        var password = new System.Text.StringBuilder();
        for (var key = System.Console.ReadKey(intercept: true); key.Key != ConsoleKey.Enter; key = System.Console.ReadKey(intercept: true))
        {
            // Backspace drops the last character and does nothing when none is left; other control
            // keys such as Tab or Escape are not added.
            if (key.Key == ConsoleKey.Backspace) { if (password.Length > 0) password.Length--; }
            else if (!char.IsControl(key.KeyChar)) password.Append(key.KeyChar);
        }
        System.Console.WriteLine();
        // Only the e-mail is trimmed; the password keeps any spaces exactly as typed.
        return (email.Trim(), password.ToString());
    }
}
