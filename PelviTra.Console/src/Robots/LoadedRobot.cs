using AlveVio.SDK;
using AlveVio.SDK.Enums;

namespace PelviTra.Console.Robots;

/// <summary>A robot loaded from the Plugins folder, with what it has subscribed to.</summary>
public sealed class LoadedRobot(Robot instance, string name, string assemblyName, RobotRunMode runMode)
{
    public Robot Instance { get; } = instance;
    public string Name { get; } = name;
    public string AssemblyName { get; } = assemblyName;
    public RobotRunMode RunMode { get; } = runMode;
    public RobotSubscriptions Subscriptions { get; } = new();
}

/// <summary>
/// What one robot listens to. Each Add/Remove answers whether it changed anything, so only new
/// entries cross the rpc pipe; the dispatcher reads the same sets from other threads.
/// </summary>
public sealed class RobotSubscriptions
{
    private readonly object _gate = new();
    private readonly HashSet<string> _prices = new(StringComparer.Ordinal);
    private readonly HashSet<string> _ticks = new(StringComparer.Ordinal);
    private readonly HashSet<(string Symbol, BarPeriod Period)> _bars = new();
    private readonly HashSet<(string BrokerageCode, string AccountNumber)> _accounts = new();

    public bool AddPrice(string symbol) { lock (_gate) return _prices.Add(symbol); }
    public bool RemovePrice(string symbol) { lock (_gate) return _prices.Remove(symbol); }
    public bool AddBar(string symbol, BarPeriod period) { lock (_gate) return _bars.Add((symbol, period)); }
    public bool RemoveBar(string symbol, BarPeriod period) { lock (_gate) return _bars.Remove((symbol, period)); }
    public bool AddTick(string symbol) { lock (_gate) return _ticks.Add(symbol); }
    public bool RemoveTick(string symbol) { lock (_gate) return _ticks.Remove(symbol); }
    public bool AddAccount(string brokerageCode, string accountNumber) { lock (_gate) return _accounts.Add((brokerageCode, accountNumber)); }
    public bool RemoveAccount(string brokerageCode, string accountNumber) { lock (_gate) return _accounts.Remove((brokerageCode, accountNumber)); }

    public bool HasTick(string symbol) { lock (_gate) return _ticks.Contains(symbol); }
    public bool HasBar(string symbol, BarPeriod period) { lock (_gate) return _bars.Contains((symbol, period)); }
    public bool HasAccount(string brokerageCode, string accountNumber) { lock (_gate) return _accounts.Contains((brokerageCode, accountNumber)); }
}
