/*
 * Pins the exact text of identifiers the services share: JSON options, deterministic ids, symbol
 * hashing, routing keys, venue-scoped resource names, cache keys and archive keys. Each case
 * states its expected string or shape literally, so changing a format here changes it for every
 * producer and consumer. Inputs are deliberately untidy, with spaces, mixed case and offsets, to
 * show which helpers normalise and which refuse.
 */
using PelviTra.Contracts.Caching;
using PelviTra.Contracts.Identity;
using PelviTra.Contracts.Json;
using PelviTra.Contracts.Primitives;
using PelviTra.Contracts.Routing;

namespace PelviTra.Tests.Contracts;

public class KeysAndIdsTests
{
    /// <summary>
    /// Holds an enum, a nullable string and a Timeframe, so one record exercises naming, enum text,
    /// null skipping and the timeframe converter.
    /// </summary>
    private sealed record Sample(string Name, MarketCode Market, string? Note, Timeframe Timeframe);

    [Fact]
    public void Json_options_write_camel_case_enums_and_skip_nulls_and_read_leniently()
    {
        var json = PelviTraJson.Serialize(new Sample("a", MarketCode.BinanceTr, null, Timeframe.OneHour));
        // The null Note is omitted, the enum is camel-cased and the hour timeframe is written as
        // "60m".
        Assert.Equal("""{"name":"a","market":"binanceTr","timeframe":"60m"}""", json);
        // Reads a property name in another case, an enum given as its number, the "1h" alias, a
        // trailing comma and a comment.
        var back = PelviTraJson.Deserialize<Sample>("""{ "NAME": "b", "market": 1, "timeframe": "1h", } // trailing""");
        Assert.Equal(new Sample("b", MarketCode.Bist, null, Timeframe.OneHour), back);
        // The permissive options keep PascalCase names on write.
        Assert.Equal("""{"Name":"x"}""", System.Text.Json.JsonSerializer.Serialize(new { Name = "x" }, PelviTraJson.Permissive));
        Assert.Equal(Timeframe.OneHour, PelviTraJson.DeserializePermissive<Sample>("""{"Name":"a","Timeframe":60}""")!.Timeframe);
        // The default Timeframe has no text form, so writing it fails.
        Assert.Throws<System.Text.Json.JsonException>(() => PelviTraJson.Serialize(new Sample("a", MarketCode.Bist, null, default)));
    }

    [Fact]
    public void Deterministic_ids_are_stable_scoped_and_change_with_any_component()
    {
        var open = new DateTimeOffset(2026, 3, 2, 7, 0, 0, TimeSpan.Zero);
        var bar = DeterministicId.ForBarKey(MarketCode.Bist, " thyao", Timeframe.OneMinute, open);
        // The symbol is trimmed and upper-cased, and the same instant in another offset gives the
        // same id.
        Assert.Equal(bar, DeterministicId.ForBarKey(MarketCode.Bist, "THYAO", Timeframe.OneMinute, open.ToOffset(TimeSpan.FromHours(3))));
        Assert.Matches("^bar:[0-9a-f]{64}$", bar);
        Assert.NotEqual(bar, DeterministicId.ForBarKey(MarketCode.OkxTr, "THYAO", Timeframe.OneMinute, open));
        // The scope is hashed with the components, so equal parts under another scope give a
        // different id.
        Assert.NotEqual(DeterministicId.Create("bar", "x"), DeterministicId.Create("bar-revision", "x"));
        // Length-prefixed components: shifting a boundary changes the id.
        Assert.NotEqual(DeterministicId.Create("s", "ab", "c"), DeterministicId.Create("s", "a", "bc"));
        // Revision 0 is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => DeterministicId.ForBarRevision(MarketCode.Bist, "THYAO", Timeframe.OneMinute, open, 0));
        // Strategy references are upper-case hex, unlike bar ids, and their parts are trimmed.
        Assert.Matches("^[0-9A-F]{64}$", DeterministicId.ForStrategyReference(" c1 ", "s1"));
        Assert.Equal(DeterministicId.ForStrategyReference("c1", "s1"), DeterministicId.ForStrategyReference(" c1 ", "s1 "));
        var match = DeterministicId.ForStrategyMatch("C1", "s1", "plan", 1, MarketCode.Bist, "thyao", bar, 1);
        // The first argument and the symbol are compared without regard to case.
        Assert.Equal(match, DeterministicId.ForStrategyMatch("c1", "s1", "plan", 1, MarketCode.Bist, "THYAO", bar, 1));
        Assert.StartsWith("match:", match);
        Assert.StartsWith("tick:", DeterministicId.ForTick("feed", MarketCode.Bist, "THYAO", open, 1m, 1m, VolumeKind.Unavailable, "42"));
        // A missing final argument is refused rather than hashed.
        Assert.Throws<ArgumentException>(() => DeterministicId.ForTick("feed", MarketCode.Bist, "THYAO", open, 1m, 1m, VolumeKind.Unavailable, null));
    }

    [Fact]
    public void Symbol_shards_are_case_insensitive_and_in_range()
    {
        // Hashing ignores case but not spaces.
        Assert.Equal(SymbolHasher.Hash("THYAO"), SymbolHasher.Hash("thyao"));
        Assert.NotEqual(SymbolHasher.Hash("THYAO"), SymbolHasher.Hash(" THYAO"));
        // The label is the hash written as eight lower-case hex digits.
        Assert.Equal(SymbolHasher.Hash("THYAO").ToString("x8"), SymbolHasher.GetShardLabel("THYAO"));
        // FNV-1a 32 of the empty string is its offset basis.
        Assert.Equal(2166136261u, SymbolHasher.Hash(""));
        // A shard count of 7 yields 0 to 6, and a count of 0 is refused.
        Assert.InRange(SymbolHasher.GetShard("GARAN", 7), 0, 6);
        Assert.Throws<ArgumentOutOfRangeException>(() => SymbolHasher.GetShard("GARAN", 0));
    }

    [Fact]
    public void Routing_keys_patterns_and_channels_have_their_documented_shape()
    {
        // Timeframes are lower-cased, so "1D" becomes "1d".
        Assert.Equal("bar.1d.4", RoutingKeys.BarsRoutingKey("1D", 4));
        // Consumer names are trimmed and lower-cased, and their spaces become hyphens.
        Assert.Equal("signal-hub.bar.5m.2", RoutingKeys.BarsRoutingKeyForConsumer(" Signal Hub ", "5m", 2));
        // In topic patterns "*" matches one word and "#" matches any number of words. So the shard
        // pattern binds across timeframes, and the consumer pattern binds everything for that
        // consumer.
        Assert.Equal("bar.*.3", RoutingKeys.BarsBindingPatternForShard(3));
        Assert.Equal("c.bar.5m.*", RoutingKeys.BarsBindingPatternForConsumerTimeframe("C", "5M"));
        Assert.Equal("c.bar.#", RoutingKeys.BarsBindingPatternForConsumer("c"));
        // Customer, timeframe and indicator are lower-cased, while the symbol is upper-cased.
        Assert.Equal("indicators.cust.5m.THYAO.rsi", RoutingKeys.IndicatorChannel("CUST", "5M", "thyao", "RSI"));
        Assert.EndsWith(":THYAO", RoutingKeys.TickChannel("thyao"));
        Assert.Equal("indicator_engine.cust.shard_2", RoutingKeys.IndicatorEngineShardQueue("Cust", 2));
        Assert.EndsWith(":demo", RoutingKeys.BrokerSignalStream("DEMO"));
        // The month timeframe appears as "1mo" in routing keys.
        Assert.StartsWith("match.okxtr.", RoutingKeys.StrategyMatchRoutingKey(MarketCode.OkxTr, Timeframe.OneMonth, 1));
        Assert.EndsWith(".1mo.1", RoutingKeys.StrategyMatchRoutingKey(MarketCode.OkxTr, Timeframe.OneMonth, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => RoutingKeys.BarsRoutingKey("1m", -1));
    }

    [Fact]
    public void Venue_resource_names_leave_BIST_bare_and_resolve_back()
    {
        // For Bist the base name is only trimmed. Other venues append their lower-case code with a
        // separator suited to the resource: "." for broker names, ":venue:" for cache keys, "_"
        // for tables, and a leading folder for object prefixes.
        Assert.Equal("market.bars", VenueResourceNames.Broker(" market.bars ", MarketCode.Bist));
        Assert.Equal("market.bars.okxtr", VenueResourceNames.Broker("market.bars", MarketCode.OkxTr));
        Assert.Equal("k:venue:binancetr", VenueResourceNames.RedisKey("k", MarketCode.BinanceTr));
        Assert.Equal("bar_event_outbox_okxtr", VenueResourceNames.Table("bar_event_outbox", MarketCode.OkxTr));
        // The leading slash of the base is dropped.
        Assert.Equal("okxtr/bars", VenueResourceNames.ObjectPrefix("/bars", MarketCode.OkxTr));
        Assert.Equal(MarketCode.OkxTr, VenueResourceNames.ParseVenue("okxtr"));
        // Venue codes are parsed case-sensitively.
        Assert.Throws<InvalidOperationException>(() => VenueResourceNames.ParseVenue("OKXTR"));
        // Unknown has no venue code.
        Assert.Throws<ArgumentOutOfRangeException>(() => VenueResourceNames.VenueCode(MarketCode.Unknown));

        // Each built name resolves back to its venue, so names and resolvers must change together.
        var exchange = RoutingKeys.Exchanges.MarketBarsForVenue(MarketCode.BinanceTr);
        Assert.True(RoutingKeys.Exchanges.IsKnownMarketBarsExchange(exchange));
        Assert.True(RoutingKeys.Exchanges.TryResolveMarketBarsVenue(exchange, out var venue) && venue == MarketCode.BinanceTr);
        Assert.True(RoutingKeys.Tables.TryResolveMarketBarOutboxVenue(RoutingKeys.Tables.MarketBarOutboxForVenue(MarketCode.OkxTr), out venue) && venue == MarketCode.OkxTr);
        Assert.True(RoutingKeys.RabbitStreams.TryResolveMarketTicksVenue(RoutingKeys.RabbitStreams.MarketTicksForVenue(MarketCode.Bist), out venue) && venue == MarketCode.Bist);
        // An unregistered suffix is not a known exchange.
        Assert.False(RoutingKeys.Exchanges.IsKnownMarketBarsExchange("market.bars.nowhere"));
    }

    [Fact]
    public void Market_data_cache_keys_use_canonical_symbol_timeframe_and_segment()
    {
        // The symbol is upper-cased and "1h" is rewritten as "60m" before the key is built.
        Assert.Equal("tw:ideal-worker:staging:ohlc:BTCUSDT:60m", MarketDataCacheKeys.IdealWorkerOhlcStaging(" btcusdt", "1h"));
        Assert.Equal("tw:candledata:redis:hot-projection-merkle:BTCUSDT:1m", MarketDataCacheKeys.HotOhlcProjectionMerkleTree("btcusdt", "1m"));
        // A colon in the symbol would split the key, so it is refused, as is an unsupported
        // timeframe.
        Assert.Throws<ArgumentException>(() => MarketDataCacheKeys.HotOhlcProjectionAttestation("BTC:USDT", "1m"));
        Assert.Throws<ArgumentException>(() => MarketDataCacheKeys.FxGoldOhlcProjection("XAU", "7x"));
        // The prefix is trimmed.
        Assert.Equal("p:final:partition:0", MarketDataCacheKeys.LatestFinalBarPartition(" p ", 0));
        // The field uses the lower-case segment name, the upper-case symbol and the timeframe's
        // text.
        Assert.Equal("cryptospot:BTCUSDT:1m", MarketDataCacheKeys.LatestFinalBarField(MarketSegmentCode.CryptoSpot, "btcusdt", Timeframe.OneMinute));
        Assert.Equal("p:active:1D:partition:3", MarketDataCacheKeys.ActiveDailyBarPartition("p", 3));
        Assert.Equal("p:venue:okxtr", MarketDataCacheKeys.BootstrapViewPrefixForVenue("p", MarketCode.OkxTr));
        // Unknown has no canonical segment name.
        Assert.Throws<InvalidOperationException>(() => MarketDataCacheKeys.CanonicalSegmentName(MarketSegmentCode.Unknown));
    }

    [Fact]
    public void Archive_keys_and_retention_cut_off()
    {
        // Archive prefixes follow the same venue rule as object prefixes.
        Assert.Equal("okxtr/bars", SymbolBarArchiveKeys.ObjectPrefixFor(MarketCode.OkxTr));
        Assert.Equal("bars:archive:watermark:1m", SymbolBarArchiveKeys.Watermark("bars", "1m"));
        Assert.Equal("archive-writer:bist:1D:THYAO", SymbolBarArchiveKeys.WriterLease(MarketCode.Bist, "1D", "THYAO"));
        // The cutoff is a UTC midnight derived from the as-of instant and the retention count of
        // 2.
        Assert.Equal(new DateTime(2024, 4, 1, 0, 0, 0, DateTimeKind.Utc),
            SymbolBarArchiveKeys.RetentionCutoffUtc(new DateTimeOffset(2026, 3, 29, 12, 0, 0, TimeSpan.Zero), 2));
        // An as-of value with a non-zero offset is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => SymbolBarArchiveKeys.RetentionCutoffUtc(DateTimeOffset.Now.ToOffset(TimeSpan.FromHours(3)), 2));
    }
}
