/*
 * Pins how timeframe text is normalised and how routing and partition keys are built from it.
 * Aliases must collapse to one canonical code, and calendar timeframes must refuse an intraday
 * duration. Keys must lowercase the event kind and trim and uppercase the symbol, so either
 * spelling routes to the same key and partition.
 */
using PelviTra.Contracts.Primitives;
using PelviTra.Contracts.Routing;

namespace PelviTra.Tests.Contracts;

public class RoutingAndTimeframeTests
{
    [Fact]
    public void Timeframes_parse_to_canonical_codes()
    {
        Assert.Equal(Timeframe.Parse("60m"), Timeframe.Parse("1h"));
        Assert.Equal("1M", Timeframe.Parse("M").Code);
        Assert.Equal(5, Timeframe.Parse("5M").Minutes);
        Assert.True(Timeframe.Parse("d").IsCalendarBased);
        Assert.False(Timeframe.TryParse("abc", out _));
        Assert.Throws<InvalidOperationException>(() => Timeframe.OneDay.GetIntradayDuration());
    }

    [Fact]
    public void Market_bar_routing_key_carries_the_lowercased_kind()
    {
        // The lowercased day code appears inside the key, while the month segment is spelled out
        // instead of being lowercased from its code. BarCorrected has no market-bar route and
        // throws.
        Assert.Equal("bar.barclosed.1d.3", RoutingKeys.MarketBarRoutingKey(BarEventRouteKind.BarClosed, Timeframe.OneDay, 3));
        Assert.Equal("1mo", RoutingKeys.TimeframeRouteSegment(Timeframe.OneMonth));
        Assert.Throws<ArgumentOutOfRangeException>(() =>
            RoutingKeys.MarketBarRoutingKey(BarEventRouteKind.BarCorrected, Timeframe.OneDay, 3));
    }

    [Fact]
    public void Tick_partition_key_is_venue_prefixed_and_stable()
    {
        Assert.Equal("bist.THYAO", RoutingKeys.TickPartitionKey(MarketCode.Bist, " thyao"));
        Assert.Equal(
            RoutingKeys.TickPartitionIndex(MarketCode.Bist, "THYAO", 16),
            RoutingKeys.TickPartitionIndex(MarketCode.Bist, "thyao ", 16));
        Assert.Throws<ArgumentOutOfRangeException>(() => RoutingKeys.TickPartitionKey(MarketCode.Unknown, "X"));
    }
}
