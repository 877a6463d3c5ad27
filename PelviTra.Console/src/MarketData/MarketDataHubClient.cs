/*
 * Keeps a SignalR connection to a market-data hub and turns its messages into updates of TickCache
 * and BarEngine. Subscription acknowledgements and errors go to MarketDataSubscriptionManager.
 * ConnectAsync must run first: it stores the host token, attaches this client to the subscription
 * manager, builds the connection with lease headers and a token provider, registers handlers and
 * timers, then tries to start, falling back to a background connect loop. Every successful start
 * or reconnect runs OnConnected, which resubscribes and asks BarEngine to reconcile history. Three
 * int flags, used through Volatile and Interlocked, and a one-slot semaphore coordinate the paths
 * that can stop or restart the connection.
 */
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;
using PelviTra.Console.Observability;
using PelviTra.Console.Runtime;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;

namespace PelviTra.Console.MarketData;

internal sealed class MarketDataHubClient : IMarketDataSubscriptionTransport, IAsyncDisposable
{
    private readonly string _hubBaseUrl;
    private readonly Func<CancellationToken, Task<string>> _streamTokenProvider;
    private readonly RuntimeLeaseProvider _leaseProvider;
    private readonly TickCache _tickCache;
    private readonly BarEngine _barEngine;
    private readonly MarketDataSubscriptionManager _subscriptions;
    private readonly IExecutionLogger _logger;
    /// <summary>
    /// One-slot gate shared by RefreshStreamTokenAsync and ReconnectWithFreshTokenAsync, so an
    /// in-band token refresh never runs while the same connection is being stopped and restarted.
    /// </summary>
    private readonly SemaphoreSlim _manualReconnectGate = new(1, 1);
    private HubConnection? _connection;
    private Timer? _heartbeatTimer;
    private Timer? _tokenRefreshTimer;
    /// <summary>
    /// Captured in ConnectAsync and read by the access-token provider, start attempts, loop delays
    /// and gate waits. Cancelling it ends the connect loop and keeps Closed from starting a new
    /// one.
    /// </summary>
    private CancellationToken _hostToken;
    private bool _disposed;
    /// <summary>
    /// Set to 1 by ForceDisconnect and never cleared in this class; once set, no reconnect path
    /// proceeds.
    /// </summary>
    private int _authorityRevoked;
    /// <summary>
    /// 1 while a background connect loop exists, so that at most one loop runs at a time.
    /// </summary>
    private int _connectLoopRunning;
    /// <summary>
    /// 1 only during the deliberate stop/start in ReconnectWithFreshTokenAsync, so the Closed
    /// handler does not treat that stop as an outage.
    /// </summary>
    private int _manualRestartInProgress;

    public bool IsConnected => _connection?.State == HubConnectionState.Connected;

    public MarketDataHubClient(
        string hubBaseUrl,
        Func<CancellationToken, Task<string>> streamTokenProvider,
        RuntimeLeaseProvider leaseProvider,
        TickCache tickCache,
        BarEngine barEngine,
        MarketDataSubscriptionManager subscriptions,
        IExecutionLogger logger)
    {
        // BuildEnterpriseHubUrl trims again, so trimming twice changes nothing.
        _hubBaseUrl = hubBaseUrl.TrimEnd('/');
        _streamTokenProvider = streamTokenProvider;
        _leaseProvider = leaseProvider;
        _tickCache = tickCache;
        _barEngine = barEngine;
        _subscriptions = subscriptions;
        _logger = logger;
    }

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        // Must be stored before the connection is built, because the token provider closure and
        // the timers read _hostToken later.
        _hostToken = cancellationToken;
        _subscriptions.Attach(this);

        _connection = new HubConnectionBuilder()
            .WithUrl(BuildEnterpriseHubUrl(_hubBaseUrl), options =>
            {
                // SignalR calls this when it opens a connection, so each start, including
                // automatic reconnects and the token restart, asks for a fresh stream token.
                options.AccessTokenProvider = () => _streamTokenProvider(_hostToken);
                // Throws InvalidOperationException when no lease is current at the time SignalR
                // applies these options.
                var lease = _leaseProvider.Current
                    ?? throw new InvalidOperationException("Market-data bağlantısı için Console lease gereklidir.");
                options.Headers["X-Console-Lease-Id"] = lease.LeaseId;
                options.Headers["X-Console-Instance-Id"] = lease.InstanceId;
            })
            .WithAutomaticReconnect(new ForeverRetryPolicy())
            .Build();

        RegisterHandlers(_connection);

        // The heartbeat fires every 15 seconds, first after 15 seconds. SendHeartbeatAsync
        // swallows its own failures, so the callback does not throw into the timer.
        _heartbeatTimer = new Timer(
            async _ => await SendHeartbeatAsync(),
            null,
            TimeSpan.FromSeconds(15),
            TimeSpan.FromSeconds(15));

        // Every 3 minutes, the token is pushed over the live connection; see
        // RefreshStreamTokenAsync.
        _tokenRefreshTimer = new Timer(
            async _ => await RefreshStreamTokenAsync(),
            null,
            TimeSpan.FromMinutes(3),
            TimeSpan.FromMinutes(3));

        // TryStartAsync returns false on failure and on host cancellation. The loop checks the
        // host token itself, so a cancelled host makes it exit at once.
        if (!await TryStartAsync())
        {
            StartConnectLoop();
        }
    }

    /// <summary>
    /// Both subscribe calls throw InvalidOperationException through RequireConnection unless the
    /// hub is currently connected.
    /// </summary>
    public Task SubscribeTicksAsync(string[] symbols, CancellationToken cancellationToken)
        => RequireConnection().InvokeAsync("SubscribeToTick", symbols, cancellationToken);

    public Task SubscribeBarsAsync(
        string[] symbols,
        string timeframe,
        CancellationToken cancellationToken)
        => RequireConnection().InvokeAsync("SubscribeToBar", symbols, timeframe, cancellationToken);

    private HubConnection RequireConnection()
    {
        // Snapshot into a local so the state check and the returned instance are the same object
        // even if _connection is reassigned.
        var connection = _connection;
        if (connection is null || connection.State != HubConnectionState.Connected)
        {
            throw new InvalidOperationException("MarketDataHub bağlı değil.");
        }

        return connection;
    }

    /// <summary>
    /// For example, "host/" becomes "host/hub/enterprise?format=json".
    /// </summary>
    internal static string BuildEnterpriseHubUrl(string hubBaseUrl)
        => hubBaseUrl.TrimEnd('/') + "/hub/enterprise?format=json";

    private void RegisterHandlers(HubConnection connection)
    {
        connection.On<TickUpdateMessage>("TickUpdate", HandleTick);

        // Snapshot and BarUpdate share one handler; the flag lets BarEngine tell an initial
        // snapshot from a live update.
        connection.On<PelviTra.Contracts.MarketData.MarketBarUpdateV2>("Snapshot", msg => HandleCanonicalBar(msg, isSnapshot: true));
        connection.On<PelviTra.Contracts.MarketData.MarketBarUpdateV2>("BarUpdate", msg => HandleCanonicalBar(msg, isSnapshot: false));

        connection.On<BarReconciliationNotice>("BarReconciliationRequired", notice =>
        {
            // A notice without a symbol, or with a resolution that SymbolPolicy cannot map to a
            // period, is dropped silently.
            if (notice is null || string.IsNullOrWhiteSpace(notice.Symbol))
            {
                return;
            }

            var period = SymbolPolicy.FromHubTimeframe(notice.Resolution);
            if (period.HasValue)
            {
                _barEngine.RequestReconciliation(notice.Symbol, period.Value);
            }
        });

        connection.On<HubConnectedMessage>("Connected", msg =>
        {
            // IsRealtime is a plain bool, so rt is null only when the message or its Permissions
            // object is missing; then nothing is logged.
            var rt = msg?.Permissions?.IsRealtime;
            if (rt is null)
            {
                return;
            }

            _logger.LogInfo(
                "MarketData",
                "Veri yetkisi: " + (rt == true ? "gerçek zamanlı" : "gecikmeli"));
        });

        // Tick acknowledgements carry no timeframe, so null is passed; a null ack passes a null
        // rejected list.
        connection.On<HubSubscriptionAck>("TickSubscribed", ack
            => _subscriptions.ReportRejected(ack?.Rejected, timeframe: null));

        connection.On<HubSubscriptionAck>("BarSubscribed", ack
            => _subscriptions.ReportRejected(ack?.Rejected, ack?.Timeframe));

        // The payload is ignored; the returned task is the whole stop/start with a fresh token.
        connection.On<object?>("TokenExpiring", _ => ReconnectWithFreshTokenAsync());

        connection.On<object?>("ForceDisconnect", StopForAuthorityRevocationAsync);

        connection.On<HubErrorMessage>("Error", error =>
        {
            // Only these two codes schedule a resubscription; every error, these included, is then
            // logged.
            switch (error?.Code)
            {
                case "INVOCATION_RATE_LIMITED":
                    // 429 — açık bekleme; aktif abonelikleri zararsız biçimde yenile.
                    _subscriptions.ResubscribeAllLater(TimeSpan.FromSeconds(5));
                    break;
                case "BAR_FEED_NOT_READY":
                    // Bar aboneliği, yeniden denenmeden önce cache'in ısınması için bekler.
                    _subscriptions.ResubscribeBarsLater(TimeSpan.FromSeconds(30));
                    break;
            }

            _logger.LogError(
                "MarketData",
                $"MarketDataHub hata bildirdi: {error?.Code} {error?.Message}");
        });

        connection.Reconnected += async _ =>
        {
            // A revocation that arrived during automatic reconnection wins: the fresh connection
            // is stopped again instead of resubscribing.
            if (Volatile.Read(ref _authorityRevoked) == 1)
            {
                await connection.StopAsync(CancellationToken.None);
                return;
            }
            _logger.LogInfo("MarketData", "Bağlantı yeniden kuruldu — abonelikler yenileniyor.");
            OnConnected();
        };

        connection.Reconnecting += error =>
        {
            _logger.LogWarning("MarketData", "Bağlantı koptu, yeniden bağlanılıyor... " + error?.Message);
            return Task.CompletedTask;
        };

        connection.Closed += error =>
        {
            // A null error means the connection was stopped on purpose, so nothing is logged.
            if (error is not null)
            {
                _logger.LogError("MarketData", "Bağlantı kapandı: " + error.Message);
            }

            // Taze token için bilerek yapılan durdurmada yeniden bağlanma
            // döngüsü başlatılmaz. Yetki kaldırılması kalıcı bir karardır;
            // bu durumda tekrar bağlanılmaz.
            if (!_disposed
                && Volatile.Read(ref _authorityRevoked) == 0
                && Volatile.Read(ref _manualRestartInProgress) == 0
                && !_hostToken.IsCancellationRequested)
            {
                // ForeverRetryPolicy never gives up, so this loop covers closures that automatic
                // reconnection does not retry.
                StartConnectLoop();
            }

            return Task.CompletedTask;
        };
    }

    internal void HandleTick(TickUpdateMessage? message)
    {
        // The upper bound keeps the cast to decimal below from overflowing; NaN and infinity fail
        // double.IsFinite.
        if (message is null
            || !SymbolPolicy.TryNormalize(message.Symbol, out var symbol)
            || !double.IsFinite(message.Price)
            || message.Price is <= 0 or >= (double)decimal.MaxValue)
        {
            return;
        }

        var price = (decimal)message.Price;
        // Replayed ticks, and ticks whose timestamp cannot be converted, only refresh the cached
        // price and publish no Tick. The upper bound keeps FromUnixTimeMilliseconds from throwing.
        if (price <= 0m
            || message.IsReplay
            || message.TimestampMs <= 0
            || message.TimestampMs > DateTimeOffset.MaxValue.ToUnixTimeMilliseconds())
        {
            _tickCache.UpdatePrice(symbol, price);
            return;
        }

        // For volume, NaN, values of zero or below and values of long.MaxValue or more give 0.
        // Fractions are cut, so 12.9 becomes 12.
        _tickCache.PublishTick(new Tick
        {
            Symbol = symbol,
            Timestamp = DateTimeOffset.FromUnixTimeMilliseconds(message.TimestampMs).UtcDateTime,
            LastPrice = price,
            Volume = message.Volume is > 0 and < long.MaxValue ? (long)message.Volume : 0
        });
    }

    private async Task<bool> TryStartAsync()
    {
        // Returns false without trying when the client is disposed or the host is cancelled, so
        // the callers' loops stop.
        if (_connection is null || _disposed || _hostToken.IsCancellationRequested)
        {
            return false;
        }

        try
        {
            await _connection.StartAsync(_hostToken);
            _logger.LogInfo("MarketData", "MarketDataHub bağlandı.");
            OnConnected();
            return true;
        }
        catch (OperationCanceledException) when (_hostToken.IsCancellationRequested)
        {
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError("MarketData", "MarketDataHub bağlantısı kurulamadı: " + ex.Message);
            return false;
        }
    }

    private void StartConnectLoop()
    {
        // Only the caller that moves the flag from 0 to 1 starts a loop; the finally block resets
        // it however the loop ends.
        if (Interlocked.CompareExchange(ref _connectLoopRunning, 1, 0) != 0)
        {
            return;
        }

        _ = Task.Run(async () =>
        {
            try
            {
                // SignalR'in kendi dışındaki başlatma hatalarında (DNS, timeout,
                // sunucu hiç açık değil) exponential backoff ile dene.
                var retryDelay = TimeSpan.FromSeconds(2);
                while (!_disposed && !_hostToken.IsCancellationRequested && Volatile.Read(ref _authorityRevoked) == 0)
                {
                    // Once SignalR has connected or is reconnecting on its own, its retry policy
                    // takes over and this loop leaves.
                    if (_connection?.State is HubConnectionState.Connected or HubConnectionState.Reconnecting)
                    {
                        return;
                    }

                    try
                    {
                        // The loop waits before each attempt. The delays run 2, 4, 8, 16, 32, then
                        // 60 seconds from there on.
                        await Task.Delay(retryDelay, _hostToken);
                    }
                    catch (OperationCanceledException)
                    {
                        return;
                    }

                    // A start is only tried from Disconnected; in Connecting the loop just waits
                    // again with a doubled delay.
                    if (_connection?.State == HubConnectionState.Disconnected && await TryStartAsync())
                    {
                        return;
                    }

                    retryDelay = TimeSpan.FromSeconds(Math.Min(60, retryDelay.TotalSeconds * 2));
                }
            }
            finally
            {
                Volatile.Write(ref _connectLoopRunning, 0);
            }
        });
    }

    /// <summary>
    /// Shared by the first start, automatic reconnects and the token restart, so subscriptions and
    /// bar history are restored after each of them.
    /// </summary>
    private void OnConnected()
    {
        _subscriptions.ResubscribeAll();
        RequestRegisteredHistoryReconciliation();
    }

    private void HandleCanonicalBar(
        PelviTra.Contracts.MarketData.MarketBarUpdateV2? update,
        bool isSnapshot)
    {
        if (update is null)
        {
            return;
        }

        // Bars whose resolution SymbolPolicy cannot map are dropped before BarEngine sees them.
        var period = SymbolPolicy.FromHubTimeframe(update.Resolution);
        if (!period.HasValue)
        {
            return;
        }

        // Sıra ve mum doğrulaması BarEngine'in sorumluluğundadır.
        var result = _barEngine.ApplyCanonicalBarUpdate(update, period.Value, isSnapshot);

        // Bar uygulandığında o sembolün anlık fiyatı kapanış fiyatıyla tohumlanır.
        if (result is CanonicalBarApplyResult.Applied or CanonicalBarApplyResult.AppliedClosed
            && double.IsFinite(update.Close) && update.Close > 0)
        {
            _tickCache.TrySeedPrice(update.Symbol, (decimal)update.Close);
        }

        // Only buffered results are logged here; this method starts no reconciliation itself.
        if (result is CanonicalBarApplyResult.BufferedGap
            or CanonicalBarApplyResult.BufferedMissingPrerequisite)
        {
            _logger.LogWarning(
                "MarketData",
                $"Bar uzlaştırması gerekiyor (geçmişten yeniden yüklenecek). " +
                $"Symbol={update.Symbol} Resolution={update.Resolution} Result={result}");
        }
    }

    private async Task SendHeartbeatAsync()
    {
        // A missed heartbeat is harmless: the next tick of the timer tries again.
        if (!IsConnected || _connection is null)
        {
            return;
        }

        try
        {
            await _connection.InvokeAsync("Heartbeat");
        }
        catch
        {
            // Heartbeat best-effort; bağlantı kopmasını ana döngü yakalar.
        }
    }

    private async Task RefreshStreamTokenAsync()
    {
        // Checked before waiting and again after acquiring the gate, because a token restart
        // holding the gate can change the connection in between.
        if (!IsConnected || _connection is null)
        {
            return;
        }

        // WaitAsync can throw on cancellation without taking the slot, so Release runs only when
        // the slot was actually taken.
        var acquired = false;
        try
        {
            await _manualReconnectGate.WaitAsync(_hostToken);
            acquired = true;
            if (_connection is null || !IsConnected)
            {
                return;
            }

            var token = await _streamTokenProvider(_hostToken);
            // An empty token is not sent; the connection keeps running on its current token.
            if (string.IsNullOrEmpty(token))
            {
                _logger.LogError(
                    "MarketData",
                    "Stream token alınamadı (oturum devralınmış olabilir) — akış yenilenemedi.");
                return;
            }

            await _connection.InvokeAsync("RefreshToken", token, _hostToken);
        }
        catch (OperationCanceledException) when (_hostToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("MarketData", "Stream token yenileme hatası: " + ex.Message);
        }
        finally
        {
            if (acquired)
            {
                _manualReconnectGate.Release();
            }
        }
    }

    private async Task ReconnectWithFreshTokenAsync()
    {
        if (_connection is null || _hostToken.IsCancellationRequested)
        {
            return;
        }

        var acquired = false;
        try
        {
            await _manualReconnectGate.WaitAsync(_hostToken);
            acquired = true;
            // A revoked connection, or one that is not connected, is left alone; a lost connection
            // is handled by the automatic reconnects or the connect loop.
            if (Volatile.Read(ref _authorityRevoked) == 1
                || _connection.State != HubConnectionState.Connected)
            {
                return;
            }

            _logger.LogInfo("MarketData", "Stream token süresi yaklaşıyor — taze biletle kontrollü yeniden bağlanılıyor.");
            // Raised before StopAsync so the Closed handler raised by the stop does not start a
            // connect loop; it is cleared even if StartAsync throws.
            Volatile.Write(ref _manualRestartInProgress, 1);
            try
            {
                await _connection.StopAsync(_hostToken);
                // StartAsync calls the access-token provider again, which is how the fresh token
                // reaches the hub.
                await _connection.StartAsync(_hostToken);
            }
            finally
            {
                Volatile.Write(ref _manualRestartInProgress, 0);
            }

            OnConnected();
        }
        catch (OperationCanceledException) when (_hostToken.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            _logger.LogError("MarketData", "Taze stream token ile yeniden bağlantı kurulamadı: " + ex.Message);
            // The flag is already cleared here, so the connect loop can retry from Disconnected.
            StartConnectLoop();
        }
        finally
        {
            if (acquired)
            {
                _manualReconnectGate.Release();
            }
        }
    }
    private async Task StopForAuthorityRevocationAsync(object? payload)
    {
        // Set before stopping so the Closed and Reconnected handlers and the connect loop all see
        // the revocation.
        Interlocked.Exchange(ref _authorityRevoked, 1);
        _logger.LogError("MarketData", $"Market-data yetkisi sunucu tarafından durduruldu: {payload}");
        if (_connection is null)
        {
            return;
        }

        try
        {
            await _connection.StopAsync(CancellationToken.None);
        }
        catch
        {
            // Bağlantı zaten eş zamanlı olarak kapanmış olabilir.
        }
    }

    private void RequestRegisteredHistoryReconciliation()
    {
        // Kayıtlı her sembol/periyot için geçmiş uzlaştırması BarEngine'den istenir;
        // burada abonelik gönderilmez.
        foreach (var (symbol, period) in _barEngine.GetRegisteredCombinations())
        {
            // Only reconciliation is requested here; resubscription is done separately by
            // ResubscribeAll.
            _barEngine.RequestReconciliation(symbol, period);
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        // Set before stopping so the Closed handler raised by StopAsync does not start a connect
        // loop.
        _disposed = true;
        _heartbeatTimer?.Dispose();
        _tokenRefreshTimer?.Dispose();

        if (_connection is not null)
        {
            try
            {
                await _connection.StopAsync();
            }
            catch
            {
                // Kapanış sırasında istisnalar yutulur.
            }

            await _connection.DisposeAsync();
        }
    }

    private sealed class ForeverRetryPolicy : IRetryPolicy
    {
        /// <summary>
        /// The delays are 0, 2, 5 and 10 seconds, then 30 seconds for every later attempt. The
        /// method never returns null, so SignalR's automatic reconnection never stops on its own.
        /// </summary>
        public TimeSpan? NextRetryDelay(RetryContext retryContext)
            => retryContext.PreviousRetryCount switch
            {
                0 => TimeSpan.Zero,
                1 => TimeSpan.FromSeconds(2),
                2 => TimeSpan.FromSeconds(5),
                3 => TimeSpan.FromSeconds(10),
                _ => TimeSpan.FromSeconds(30)
            };
    }
}

/// <summary>
/// Payload of TickUpdate. Price and Volume arrive as doubles and are validated before conversion in
/// HandleTick; TimestampMs is Unix milliseconds.
/// </summary>
internal sealed class TickUpdateMessage
{
    public string Symbol { get; set; } = string.Empty;
    public double Price { get; set; }
    public double Volume { get; set; }
    public long TimestampMs { get; set; }
    public bool IsReplay { get; set; }
}

internal sealed class BarReconciliationNotice
{
    public string Symbol { get; set; } = string.Empty;
    public string Resolution { get; set; } = string.Empty;
}

internal sealed class HubConnectedMessage
{
    public HubPermissions? Permissions { get; set; }
}

internal sealed class HubPermissions
{
    public bool IsRealtime { get; set; }
}

/// <summary>
/// Payload of the TickSubscribed and BarSubscribed acknowledgements; only Rejected and Timeframe
/// are read here.
/// </summary>
internal sealed class HubSubscriptionAck
{
    public List<string>? Symbols { get; set; }
    public List<string>? Rejected { get; set; }
    public string? Timeframe { get; set; }
}

internal sealed class HubErrorMessage
{
    public string? Code { get; set; }
    public string? Message { get; set; }
}
