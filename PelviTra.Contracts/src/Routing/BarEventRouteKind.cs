/*
 * Route kinds for bar events: updated, closed or corrected bar.
 */
using PelviTra.Contracts.Events;
using PelviTra.Contracts.MarketData;

namespace PelviTra.Contracts.Routing;

public enum BarEventRouteKind
{
    BarUpdated = 1,
    BarClosed = 2,
    BarCorrected = 3
}
