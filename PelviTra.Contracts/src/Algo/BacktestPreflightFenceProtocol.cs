/*
 * Defines the shared vocabulary of the backtest preflight fence. Enums choose how the symbol
 * universe is built, whether its history is a current snapshot or point-in-time, and whether
 * capital is split per symbol or pooled. String constants give the data assessment and coverage
 * status values. HTTP header names carry the expected plan hash, universe snapshot id, request
 * hash, data assessment id and data cutoff.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text.Json;

namespace PelviTra.Contracts.Algo;

public enum UniverseKind
{
    Symbols = 1,
    SymbolList = 2,
    IndexList = 3,
    AllMarket = 4,
    SectorList = 5
}

public enum UniverseHistoryMode
{
    CurrentSnapshot = 1,
    PointInTime = 2
}

public enum CapitalAllocationMode
{
    IndependentPerSymbol = 1,
    SharedPortfolio = 2
}

/// <summary>
/// Status values are lowercase snake_case strings, not enum numbers; "unavailable" has the same
/// text here and in BacktestDataCoverageStatus.
/// </summary>
public static class BacktestDataAssessmentStatus
{
    public const string NotAssessed = "not_assessed";
    public const string Ready = "ready";
    public const string Incomplete = "incomplete";
    public const string Unavailable = "unavailable";
}

public static class BacktestDataCoverageStatus
{
    public const string Complete = "complete";
    public const string Gap = "gap";
    public const string Partial = "partial";
    public const string Unavailable = "unavailable";
}

public static class BacktestPreflightFenceProtocol
{
    public const int CurrentVersion = 3;
    /// <summary>
    /// A SHA-256 digest is 32 bytes, so its hex text is 64 characters.
    /// </summary>
    public const int Sha256HexLength = 64;
    public const string ExpectedPlanHashHeader = "X-Backtest-Expected-Plan-Hash";
    public const string ExpectedUniverseSnapshotIdHeader = "X-Backtest-Expected-Universe-Snapshot-Id";
    public const string ExpectedRequestHashHeader = "X-Backtest-Expected-Request-Hash";
    public const string ExpectedDataAssessmentIdHeader = "X-Backtest-Expected-Data-Assessment-Id";
    public const string ExpectedDataCutoffUtcHeader = "X-Backtest-Expected-Data-Cutoff-Utc";
    public const string ReplayOnlyHeader = "X-PelviTra-Backtest-Replay-Only";
}
