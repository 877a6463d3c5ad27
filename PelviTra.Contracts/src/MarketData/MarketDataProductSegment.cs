/*
 * Market data product segments; Pay is 0, the enum's default value.
 */
namespace PelviTra.Contracts.MarketData;

public enum MarketDataProductSegment
{
    Pay = 0,
    Viop = 1,
    Index = 2,
    Crypto = 3
}
