using System.Collections.Concurrent;
using AlveVio.SDK.Models;

namespace PelviTra.Console.MarketData;

/// <summary>
/// Last price per normalised symbol, and the live ticks the parent forwards to the worker.
/// </summary>
internal sealed class TickCache
{
    private readonly ConcurrentDictionary<string, decimal> _prices = new(StringComparer.Ordinal);
    private readonly ConcurrentDictionary<string, byte> _requested = new(StringComparer.Ordinal);

    /// <summary>Fires once per symbol, on its first price read, so its tick feed can be opened.</summary>
    public event Action<string>? SymbolFirstRequested;

    /// <summary>Every live tick, after its price is stored.</summary>
    public event Action<Tick>? TickPublished;

    public void UpdatePrice(string symbol, decimal price) => _prices[symbol] = price;

    public void PublishTick(Tick tick)
    {
        UpdatePrice(tick.Symbol, tick.LastPrice);
        TickPublished?.Invoke(tick);
    }

    /// <summary>
    /// A seed (a bar close or history) only fills a symbol that has no price yet, so it never
    /// overwrites a live tick.
    /// </summary>
    public bool TrySeedPrice(string symbol, decimal price) => price > 0m && _prices.TryAdd(symbol, price);

    public decimal GetPrice(string symbol)
    {
        if (_requested.TryAdd(symbol, 0)) SymbolFirstRequested?.Invoke(symbol);
        return _prices.TryGetValue(symbol, out var price) ? price : 0m;
    }
}
