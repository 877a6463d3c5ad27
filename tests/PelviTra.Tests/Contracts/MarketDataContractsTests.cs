/*
 * Checks the market-data request and classification rules. Historical queries are either
 * canonicalised or refused with a readable error, and pagination cursors only decode for the query
 * that made them. Realtime symbol lists, product entitlement segments, crypto symbol names,
 * digests, version strings, performance projection keys and field validators are each pinned with
 * accepted and refused inputs. Error strings are asserted by prefix, so their leading words are
 * part of the contract.
 */
using PelviTra.Contracts.MarketData;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Tests.Contracts;

public class MarketDataContractsTests
{
    [Fact]
    public void Historical_query_policy_normalises_and_enforces_its_limits()
    {
        // The symbol is trimmed and upper-cased, "1h" is rewritten to "60m", and countBack 50
        // becomes the limit.
        Assert.True(HistoricalBarsQueryPolicy.TryCreateCanonical(" thyao ", "1h", null, null, null, null, null, 50, null, null, false, out var query, out _));
        Assert.Equal(("THYAO", "60m", 50), (query!.Symbol, query.Interval, query.Limit));
        // A bare "M" means one month and keeps upper case, while "1m" stays one minute, so
        // interval text is case-sensitive.
        Assert.True(HistoricalBarsQueryPolicy.TryNormalizeInterval("M", out var month) && month == "1M");
        Assert.True(HistoricalBarsQueryPolicy.TryNormalizeInterval("1m", out var minute) && minute == "1m");

        // Asserts that a refusal leaves the query null, then returns the error so each line below
        // checks only its prefix.
        string Refusal(string interval, int? countBack, bool includeOpen = false, int? limit = null)
        {
            Assert.False(HistoricalBarsQueryPolicy.TryCreateCanonical("THYAO", interval, null, null, null, null, null, countBack, limit, null, includeOpen, out var refused, out var error));
            Assert.Null(refused);
            return error;
        }
        // Open bars are refused for the minute interval.
        Assert.StartsWith("includeOpenBar", Refusal("1m", 5, includeOpen: true));
        // An intraday interval with neither countBack nor a trading date is refused.
        Assert.StartsWith("Intraday sorgularda tradingDate", Refusal("5m", null));
        // 1001 is over the daily limit, and 301 is over the monthly one.
        Assert.StartsWith("limit/countBack", Refusal("1D", 1001));
        Assert.StartsWith("monthly_limit_exceeded", Refusal("1M", 301));
        // countBack and limit together are refused, even when each is in range on its own.
        Assert.StartsWith("countBack ve limit", Refusal("1D", 10, limit: 20));
        // An unsupported interval such as "7m" is refused.
        Assert.StartsWith("interval desteklenmiyor", Refusal("7m", 5));
        // The older entry point accepts an intraday query that has a trading date.
        Assert.True(HistoricalBarsQueryPolicy.TryCreate("THYAO", "5m", new DateOnly(2026, 3, 2), null, null, null, null, out var legacy, out _));
        Assert.Equal(new DateOnly(2026, 3, 2), legacy!.TradingDate);
        // "1W" is refused by the older entry point.
        Assert.False(HistoricalBarsQueryPolicy.TryCreate("THYAO", "1W", null, null, null, null, null, out _, out _));
    }

    [Fact]
    public void History_cursor_round_trips_only_within_its_own_query()
    {
        HistoricalBarsQueryPolicy.TryCreateCanonical("THYAO", "1m", null, null, null, null, null, 100, null, null, false, out var query, out _);
        var before = new DateTimeOffset(2026, 3, 2, 9, 0, 0, TimeSpan.FromHours(3));
        // The cursor binds the query it encodes together with the before instant.
        var cursor = HistoricalBarsCursor.Encode(query!, before);

        Assert.True(HistoricalBarsCursor.TryDecode(cursor, query!, out var decoded));
        Assert.Equal(before, decoded);
        // A cursor made under limit 100 is still accepted with countBack 7, so page size is not
        // part of the binding.
        Assert.True(HistoricalBarsQueryPolicy.TryCreateCanonical("THYAO", "1m", null, null, null, null, null, 7, null, cursor, false, out _, out _));
        // Another symbol or interval rejects the cursor, and "!!" cannot be decoded.
        Assert.False(HistoricalBarsCursor.TryDecode(cursor, query! with { Symbol = "GARAN" }, out _));
        Assert.False(HistoricalBarsQueryPolicy.TryCreateCanonical("THYAO", "5m", null, null, null, null, null, 7, null, cursor, false, out _, out _));
        Assert.False(HistoricalBarsCursor.TryDecode("!!", query!, out _));
        // Event kind names are matched case-sensitively.
        Assert.True(MarketBarEventKinds.IsAuthoritative("corrected"));
        Assert.False(MarketBarEventKinds.IsSupported("Closed"));
    }

    [Fact]
    public void Realtime_symbol_list_parses_dedupes_and_refuses_bad_entries()
    {
        // Entries are trimmed and upper-cased, empty ones are skipped, and duplicates are dropped
        // while keeping first-seen order.
        Assert.True(RealtimeMarketDataQueryPolicy.TryParseSymbols(" thyao, GARAN ,thyao,,VIP-X", out var symbols, out _));
        Assert.Equal(["THYAO", "GARAN", "VIP-X"], symbols);
        // A trailing hyphen makes the symbol invalid.
        Assert.False(RealtimeMarketDataQueryPolicy.TryParseSymbols("VIP-", out _, out var error));
        Assert.Equal("invalid_symbol", error);
        Assert.False(RealtimeMarketDataQueryPolicy.TryParseSymbols(" , ", out _, out error));
        Assert.Equal("symbols_required", error);
        // 251 symbols is over the limit.
        Assert.False(RealtimeMarketDataQueryPolicy.TryParseSymbols(string.Join(',', Enumerable.Range(0, 251).Select(i => $"S{i}")), out _, out error));
        Assert.Equal("too_many_symbols", error);
    }

    [Fact]
    public void Products_classify_into_entitlement_segments()
    {
        // Input is trimmed and compared without case, and a venue-prefixed name with a suffix
        // still classifies as Pay.
        Assert.Equal(MarketDataProductSegment.Pay, MarketDataProductClassifier.Classify(" bist:thyao.e "));
        // The "F_"-prefixed code classifies as Viop.
        Assert.Equal(MarketDataProductSegment.Viop, MarketDataProductClassifier.Classify("F_XU0300326"));
        Assert.Equal(MarketDataProductSegment.Index, MarketDataProductClassifier.Classify("XU100"));
        Assert.Equal(MarketDataProductSegment.Index, MarketDataProductClassifier.Classify("AKBYS"));
        Assert.Equal(MarketDataProductSegment.Crypto, MarketDataProductClassifier.Classify("binancetr_xbtusdt"));
        // An index can require more than one segment. Granting Pay alone is enough for XU030,
        // while XU050 is not admitted by Pay.
        Assert.Equal([MarketDataProductSegment.Index, MarketDataProductSegment.Pay], MarketDataProductClassifier.RequiredPermissionSegments("XU030"));
        Assert.True(MarketDataProductClassifier.IsAllowedByPermissions("XU030", s => s == MarketDataProductSegment.Pay));
        Assert.False(MarketDataProductClassifier.IsAllowedByPermissions("XU050", s => s == MarketDataProductSegment.Pay));
        // Crypto symbols need no granted segment.
        Assert.True(MarketDataProductClassifier.IsAllowedByPermissions("OKXTR_BTCUSDT", _ => false));
        // An empty symbol is not a daily pay projection symbol.
        Assert.False(MarketDataProductClassifier.IsDailyOhlcPayProjectionSymbol(""));
        Assert.True(MarketDataProductClassifier.IsDailyOhlcPayProjectionSymbol("THYAO"));
    }

    [Fact]
    public void Crypto_symbol_namespace_builds_and_parses_venue_symbols()
    {
        // Both parts are trimmed and upper-cased, then joined with "_".
        Assert.Equal("OKXTR_BTCUSDT", CryptoSymbolNamespace.Build(" okxtr", "btcusdt "));
        Assert.True(CryptoSymbolNamespace.TryParse(" binancetr_ethusdt", out var exchange, out var instrument));
        Assert.Equal(("BINANCETR", "ETHUSDT"), (exchange, instrument));
        Assert.True(CryptoSymbolNamespace.TryParseMarket("OKXTR_BTCUSDT", out var market) && market == MarketCode.OkxTr);
        // Crypto venues have a symbol prefix, and Bist has none.
        Assert.True(CryptoSymbolNamespace.TryGetSymbolPrefix(MarketCode.BinanceTr, out var prefix) && prefix == "BINANCETR_");
        Assert.False(CryptoSymbolNamespace.TryGetSymbolPrefix(MarketCode.Bist, out _));
        // A prefix with no instrument is not a crypto symbol.
        Assert.False(CryptoSymbolNamespace.IsCryptoSymbol("OKXTR_"));
    }

    [Fact]
    public void Digests_and_versions_are_order_independent_and_input_sensitive()
    {
        var t = new DateTimeOffset(2026, 3, 2, 7, 0, 0, TimeSpan.Zero);
        // The second bar is the same instant as t written in another offset. It therefore sorts
        // first, and the digest's first and last timestamps come out as t and t plus one minute in
        // UTC.
        OhlcvDigestBar[] bars = [new(t.AddMinutes(1), 2, 3, 1, 2, 10), new(t.ToOffset(TimeSpan.FromHours(3)), 1, 2, 1, 2, 5)];
        var digest = OhlcvDigest.Compute(bars);
        Assert.Equal((2, t, t.AddMinutes(1)), (digest.Count, digest.FirstTimestampUtc, digest.LastTimestampUtc));
        // Input order does not change the digest, but any changed value does, such as volume 5
        // becoming 6.
        Assert.Equal(digest.Sha256, OhlcvDigest.Compute(bars.Reverse()).Sha256);
        Assert.NotEqual(digest.Sha256, OhlcvDigest.Compute([bars[0], bars[1] with { Volume = 6 }]).Sha256);
        // 1.0 and 1 are one price.
        Assert.Equal(digest.Sha256, OhlcvDigest.Compute([bars[0] with { Open = 2.0m }, bars[1]]).Sha256);

        // The version is "sha256-" plus lower-case hex. It does not depend on symbol order but
        // changes with the name and the revision.
        var version = SymbolUniverseVersionV1.Compute("pay", 1, ["THYAO", "GARAN"]);
        Assert.Matches("^sha256-[0-9a-f]{64}$", version);
        Assert.Equal(version, SymbolUniverseVersionV1.Compute("pay", 1, ["GARAN", "THYAO"]));
        Assert.NotEqual(version, SymbolUniverseVersionV1.Compute("pay", 2, ["GARAN", "THYAO"]));
        Assert.NotEqual(version, SymbolUniverseVersionV1.Compute("index", 1, ["GARAN", "THYAO"]));

        // The rule version joins the trading date as eight digits with the UTC ticks of both
        // instants, so the offset on the first instant does not matter.
        Assert.Equal($"bist-pay-rule-v1:20240307:{t.UtcTicks}:{t.AddHours(8).UtcTicks}",
            MarketSessionCompletenessContract.BuildBistPaySessionRuleVersion(new DateOnly(2024, 3, 7), t.ToOffset(TimeSpan.FromHours(3)), t.AddHours(8)));
    }

    [Fact]
    public void Market_performance_helpers_key_partition_and_date_periods()
    {
        // A 32-character lower-case hex projection id.
        var id = new string('0', 31) + "a";
        // Partition 7 is accepted and 8 is refused.
        Assert.Equal($"tw:market-data:performance:v1:g:{id}:p:7", MarketPerformanceProjectionV1.PartitionKey(id, 7));
        Assert.Throws<ArgumentOutOfRangeException>(() => MarketPerformanceProjectionV1.PartitionKey(id, 8));
        // Upper-case ids are refused.
        Assert.Throws<ArgumentException>(() => MarketPerformanceProjectionV1.ValidateProjectionId(id.ToUpperInvariant()));
        // Partitions ignore case and surrounding spaces, while an inner space is refused.
        Assert.Equal(MarketPerformanceProjectionV1.ResolvePartition("THYAO"), MarketPerformanceProjectionV1.ResolvePartition(" thyao"));
        Assert.Throws<ArgumentException>(() => MarketPerformanceProjectionV1.NormalizeSymbol("TH YAO"));
        var asOf = new DateOnly(2026, 3, 31);
        // "1M" goes back one calendar month and lands on the shorter month's last day; "YTD" gives
        // the first day of the year.
        Assert.Equal(new DateOnly(2026, 2, 28), MarketPerformanceProjectionV1.CalculateTargetTradingDate(asOf, "1M"));
        Assert.Equal(new DateOnly(2026, 1, 1), MarketPerformanceProjectionV1.CalculateTargetTradingDate(asOf, "YTD"));
        // An unsupported period is refused.
        Assert.Throws<ArgumentOutOfRangeException>(() => MarketPerformanceProjectionV1.CalculateTargetTradingDate(asOf, "2W"));
        // Having no previous date and no close is valid. A previous date equal to as-of, or a date
        // without a close, is not.
        Assert.True(MarketPerformanceProjectionV1.IsValidPreviousFinalClose(asOf, null, null));
        Assert.False(MarketPerformanceProjectionV1.IsValidPreviousFinalClose(asOf, asOf, 10m));
        Assert.False(MarketPerformanceProjectionV1.IsValidPreviousFinalClose(asOf, asOf.AddDays(-1), null));
    }

    [Fact]
    public void Field_validators_and_volume_permission()
    {
        // Event ids refuse control characters and a length of 161.
        Assert.True(MarketDataContractLimits.IsValidEventId("trade-1"));
        Assert.False(MarketDataContractLimits.IsValidEventId("trade-1\n"));
        Assert.False(MarketDataContractLimits.IsValidEventId(new string('x', 161)));
        // A blank source passes unless it is required.
        Assert.True(MarketDataContractLimits.IsValidSource(" "));
        Assert.False(MarketDataContractLimits.IsValidSource(" ", required: true));
        // A zero price is invalid.
        Assert.False(MarketDataContractLimits.IsValidPrice(0m));
        // Unavailable volume must be zero, and traded volume must not be negative.
        Assert.True(VolumeSemantics.IsValid(0m, VolumeKind.Unavailable));
        Assert.False(VolumeSemantics.IsValid(5m, VolumeKind.Unavailable));
        Assert.False(VolumeSemantics.IsValid(-1m, VolumeKind.TradeSize));
        var update = new MarketBarUpdateV2 { Volume = 12, Close = 3 };
        // Without permission, a copy with zero volume is returned; with permission, the same
        // instance comes back.
        Assert.Equal(0, update.ForVolumePermission(false).Volume);
        Assert.Same(update, update.ForVolumePermission(true));
    }
}
