/*
 * Builds the online service set in a fixed order: sign-in through the session handler, then the
 * runtime lease, then the hub, account stream, licence data and robot services. StartAsync returns
 * null on refusal and disposes the HttpClient on refusal or any failure. The resulting instance
 * owns the HttpClient, lease client, hub and account stream and disposes them in reverse order of
 * dependency.
 */
using PelviTra.Console.Auth;
using PelviTra.Console.MarketData;
using PelviTra.Console.Observability;
using PelviTra.Console.Runtime;
using PelviTra.Console.Services;
using PelviTra.Console.Trading;

namespace PelviTra.Console.Hosting;

/// <summary>
/// The production composition. Sign-in and the runtime lease come first: the lease is the
/// console's licence to run, and nothing here connects without it.
/// </summary>
internal sealed class OnlineServices : IAsyncDisposable
{
    private readonly HttpClient _api;
    private readonly IAsyncDisposable? _leaseClient;
    private readonly MarketDataHubClient _hub;
    private readonly PortfolioStreamClient _accountStream;

    private OnlineServices(HttpClient api, IAsyncDisposable? leaseClient, MarketDataHubClient hub,
        PortfolioStreamClient accountStream, RobotServices services)
    {
        _api = api;
        _leaseClient = leaseClient;
        _hub = hub;
        _accountStream = accountStream;
        Services = services;
    }

    public RobotServices Services { get; }

    /// <summary>Null when the lease is refused; RuntimeLeaseClient has then printed why.</summary>
    public static async Task<OnlineServices?> StartAsync(ConsoleSettings settings, bool takeover, string email, string password,
        TickCache tickCache, BarEngine barEngine, IExecutionLogger logger, ConvictionPrompt prompt,
        Action onLeaseLost, CancellationToken cancellationToken)
    {
        var session = new ConsoleSession();
        // The session is this client's message handler, so every later API call, lease and licence
        // calls included, goes through it after sign-in.
        var api = new HttpClient(session) { BaseAddress = new Uri(settings.ApiBaseUrl) };
        try
        {
            await session.SignInAsync(api, email, password, cancellationToken).ConfigureAwait(false);
            var leases = new RuntimeLeaseProvider();
            var leaseClient = new RuntimeLeaseClient(api, leases, DeviceIdentity.LoadOrCreate(), takeover, onLeaseLost);
            if (!await leaseClient.AcquireAsync(cancellationToken).ConfigureAwait(false))
            {
                await leaseClient.DisposeAsync().ConfigureAwait(false);
                api.Dispose();
                return null;
            }
            return await ConnectAsync(settings, api, session, leases, leaseClient, tickCache, barEngine, logger, prompt, cancellationToken).ConfigureAwait(false);
        }
        catch
        {
            api.Dispose();
            throw;
        }
    }

    /// <summary>Everything that needs the lease: it throws unless <paramref name="leases"/> holds one.</summary>
    internal static async Task<OnlineServices> ConnectAsync(ConsoleSettings settings, HttpClient api, ConsoleSession session,
        RuntimeLeaseProvider leases, IAsyncDisposable? leaseClient, TickCache tickCache, BarEngine barEngine,
        IExecutionLogger logger, ConvictionPrompt prompt, CancellationToken cancellationToken)
    {
        // The discard only forces the null check; the hub client reads the lease itself through
        // leases.
        _ = leases.Current ?? throw new InvalidOperationException("Çevrimiçi servisler için Console lease gereklidir.");
        var streamTokens = session.StreamTokens(api);
        var subscriptions = new MarketDataSubscriptionManager(logger);
        // Hub and account stream share one stream-token source taken from the signed-in session.
        var hub = new MarketDataHubClient(settings.HubBaseUrl, streamTokens, leases, tickCache, barEngine, subscriptions, logger);
        var accountStream = new PortfolioStreamClient(settings.ApiBaseUrl, streamTokens, logger);
        // Read once here; the three lambdas below keep returning this snapshot for the whole run,
        // and a failed read leaves them null and empty.
        var licence = await LicenseData.LoadAsync(api, logger, cancellationToken).ConfigureAwait(false);
        var services = new RobotServices(tickCache, barEngine, new HistoricalBarsClient(api), subscriptions,
            new AccountDirectory(api), new OrderGateway(api, prompt), logger,
            () => licence.License, () => licence.Plan, () => licence.Licenses,
            accountStream, new SymbolListClient(api));
        // A hub connect failure propagates and aborts startup, while an account stream failure is
        // only logged, leaving robots with market data but no account updates; under cancellation
        // the exception passes through so the host treats it as a stop.
        await hub.ConnectAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await accountStream.ConnectAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
        {
            logger.LogError("Accounts", "Hesap akışı bağlanamadı: " + ex.Message);
        }
        return new OnlineServices(api, leaseClient, hub, accountStream, services);
    }

    /// <summary>The lease is released last, after everything that used it has closed.</summary>
    public async ValueTask DisposeAsync()
    {
        // Hub and account stream close before the lease is released, and the HttpClient the lease
        // client was built on is disposed last.
        await _hub.DisposeAsync().ConfigureAwait(false);
        await _accountStream.DisposeAsync().ConfigureAwait(false);
        if (_leaseClient is not null) await _leaseClient.DisposeAsync().ConfigureAwait(false);
        _api.Dispose();
    }
}
