/*
 * Names supported markets and what a volume figure represents, each defaulting to its 0 member.
 */
namespace PelviTra.Contracts.Primitives;

public enum MarketCode
{
    Unknown = 0,
    Bist = 1,
    OkxTr = 2,
    BinanceTr = 3
}

public enum VolumeKind
{
    Unavailable = 0,
    TradeSize = 1,
    CumulativeSessionVolume = 2
}
