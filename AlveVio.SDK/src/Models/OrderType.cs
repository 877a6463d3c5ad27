/*
 * Order kinds with fixed numeric values, from market to stop-limit.
 */
namespace AlveVio.SDK.Models;

public enum OrderType
{
    Market = 0,
    Limit = 1,
    StopLoss = 2,
    StopLimit = 3
}
