/*
 * Contract for a connection that reports its status and subscribes symbols to ticks or timeframe
 * bars.
 */
namespace PelviTra.Console.MarketData;

internal interface IMarketDataSubscriptionTransport
{
    bool IsConnected { get; }

    Task SubscribeTicksAsync(string[] symbols, CancellationToken cancellationToken);

    Task SubscribeBarsAsync(string[] symbols, string timeframe, CancellationToken cancellationToken);
}
