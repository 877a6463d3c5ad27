/*
 * Classifies a signal's purpose and whether a strategy match was entered, remained or exited.
 */
using PelviTra.Contracts.MarketData;
using PelviTra.Contracts.Primitives;
using System.Buffers;

namespace PelviTra.Contracts.Events;

public enum SignalPurpose
{
    Notification = 1,
    PaperTrading = 2,
    LiveExecution = 3
}

public enum StrategyMatchTransition
{
    Entered = 1,
    Remained = 2,
    Exited = 3
}
