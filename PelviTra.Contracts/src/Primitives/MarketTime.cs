/*
 * Enumerates market segments, trading session phases and reasons a bar was corrected; each enum
 * has Unknown = 0 as its default.
 */
using System;

namespace PelviTra.Contracts.Primitives;

public enum MarketSegmentCode
{
    Unknown = 0,
    Equity = 1,
    Index = 2,
    Derivatives = 3,
    Other = 4,
    CryptoSpot = 5
}

public enum MarketSessionCode
{
    Unknown = 0,
    PreOpen = 1,
    Continuous = 2,
    ClosingAuction = 3,
    Closed = 4
}

public enum BarCorrectionReason
{
    Unknown = 0,
    LateTick = 1,
    SourceCorrection = 2,
    Replay = 3,
    OperatorRepair = 4
}
