/*
 * Enumerates scan modes, algo job kinds, job lifecycle states and per-symbol backtest outcomes;
 * each starts at 1, leaving 0 unnamed.
 */
namespace PelviTra.Contracts.Algo;

public enum ScanMode
{
    Interactive = 1,
    SavedContinuous = 2,
    Reconciliation = 3
}

public enum AlgoJobKind
{
    Scan = 1,
    Backtest = 2,
    Reconciliation = 3
}

public enum AlgoJobStatus
{
    Queued = 1,
    Running = 2,
    Succeeded = 3,
    PartiallySucceeded = 4,
    Failed = 5,
    Cancelled = 6,
    Expired = 7
}

public enum BacktestSymbolStatus
{
    Succeeded = 1,
    Failed = 2
}
