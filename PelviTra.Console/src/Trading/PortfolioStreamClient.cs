using Microsoft.AspNetCore.SignalR.Client;
using AlveVio.SDK.Models;
using PelviTra.Console.Observability;

namespace PelviTra.Console.Trading;

/// <summary>
/// The account stream: portfolio and order-change updates of the accounts subscribed to. The
/// subscriptions are kept and sent again after a reconnect. An account the user does not own is
/// ignored by the server, which answers false. Several robots may hold one account: the server's
/// subscription is left only when the last of them unsubscribes.
/// </summary>
internal sealed class PortfolioStreamClient : IAsyncDisposable
{
    private readonly HubConnection _connection;
    private readonly IExecutionLogger _logger;
    private readonly Dictionary<(string BrokerageCode, string AccountNumber), int> _accounts = new();

    public PortfolioStreamClient(string apiBaseUrl, Func<CancellationToken, Task<string>> streamTokens, IExecutionLogger logger)
    {
        _logger = logger;
        _connection = new HubConnectionBuilder()
            .WithUrl(apiBaseUrl.TrimEnd('/') + "/hub/accounts", options =>
                options.AccessTokenProvider = async () => await streamTokens(CancellationToken.None))
            .WithAutomaticReconnect()
            .Build();
        _connection.On<PortfolioUpdate>("Portfolio", update => PortfolioReceived?.Invoke(update));
        _connection.On<OrderChangesUpdate>("OrderChanges", update => OrderChangesReceived?.Invoke(update));
        _connection.Reconnected += async _ =>
        {
            (string, string)[] accounts;
            lock (_accounts) accounts = _accounts.Keys.ToArray();
            foreach (var (brokerage, account) in accounts)
                await _connection.InvokeAsync<bool>("SubscribeToAccount", brokerage, account);
        };
    }

    public event Action<PortfolioUpdate>? PortfolioReceived;
    public event Action<OrderChangesUpdate>? OrderChangesReceived;

    public async Task ConnectAsync(CancellationToken cancellationToken)
    {
        await _connection.StartAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInfo("Accounts", "Hesap akışı bağlandı.");
    }

    public async Task<bool> SubscribeAsync(string brokerageCode, string accountNumber, CancellationToken cancellationToken)
    {
        var known = await _connection.InvokeAsync<bool>("SubscribeToAccount", brokerageCode, accountNumber, cancellationToken).ConfigureAwait(false);
        if (known)
            lock (_accounts) _accounts[(brokerageCode, accountNumber)] = _accounts.GetValueOrDefault((brokerageCode, accountNumber)) + 1;
        return known;
    }

    public async Task<bool> UnsubscribeAsync(string brokerageCode, string accountNumber, CancellationToken cancellationToken)
    {
        lock (_accounts)
        {
            if (_accounts.TryGetValue((brokerageCode, accountNumber), out var holders) && holders > 1)
            {
                _accounts[(brokerageCode, accountNumber)] = holders - 1;
                return true;
            }
            _accounts.Remove((brokerageCode, accountNumber));
        }
        return await _connection.InvokeAsync<bool>("UnsubscribeFromAccount", brokerageCode, accountNumber, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync() => _connection.DisposeAsync();
}
