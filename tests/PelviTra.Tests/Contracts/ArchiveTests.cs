/*
 * Exercises the archive contracts from end to end. A cached bar payload is parsed and checked, bar
 * events become archive rows, object keys are laid out under a prefix, and manifests, catalogues,
 * pointers and symbol universes are each validated with EnsureValid. The shared fixtures Open,
 * Sha, RedisPayload and Bar all describe one one-minute bar. Each fact starts from a valid object
 * and breaks one field to show which rule refuses it. Bad data surfaces as InvalidDataException,
 * and bad key arguments as ArgumentException or ArgumentOutOfRangeException.
 */
using System.Text.Json;
using PelviTra.Contracts.Archiving;
using PelviTra.Contracts.Caching;
using PelviTra.Contracts.Dtos;
using PelviTra.Contracts.Events;
using PelviTra.Contracts.Identity;
using PelviTra.Contracts.MarketData;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Tests.Contracts;

public class ArchiveTests
{
    /// <summary>
    /// Bar open instant shared by every fixture. The deterministic bar id is derived from it, so
    /// changing this value alone keeps all fixtures consistent with each other.
    /// </summary>
    private static readonly DateTimeOffset Open = new(2026, 3, 2, 7, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A well-formed 64-character lowercase hex digest, used wherever a field only needs the right
    /// shape and no real hash has to match.
    /// </summary>
    private static readonly string Sha = new('a', 64);

    /// <summary>
    /// Builds a fresh valid payload on each call, so a loop can mutate one copy without leaking
    /// into the next. The leading space and lower case in "sym" show that the parser normalises the
    /// symbol, and "bid" must equal the id computed from the same key.
    /// </summary>
    private static Dictionary<string, object?> RedisPayload() => new()
    {
        ["pv"] = 2, ["src"] = "bar-persistor", ["bid"] = DeterministicId.ForBarKey(MarketCode.Bist, "THYAO", Timeframe.OneMinute, Open),
        ["sym"] = " thyao", ["tf"] = "1m", ["mkt"] = "Bist", ["seg"] = "Equity", ["td"] = "2026-03-02", ["ses"] = "Continuous",
        ["ts"] = "2026-03-02T07:00:00Z", ["ct"] = "2026-03-02T07:01:00Z", ["o"] = 10.0, ["h"] = 11.0, ["l"] = 9.5, ["c"] = 10.5,
        ["v"] = 100, ["vk"] = "TradeSize", ["tc"] = 3, ["ft"] = "2026-03-02T06:45:00Z", ["lt"] = "2026-03-02T07:00:59Z",
        ["gf"] = false, ["rev"] = 1, ["fin"] = true, ["cv"] = "cal-1", ["ev"] = "eng-1"
    };

    [Fact]
    public void Redis_OHLC_bar_parses_a_valid_payload_and_refuses_broken_invariants()
    {
        var payload = RedisPayload();
        // Passing segment and market here checks them against the payload. The later calls omit
        // them and rely only on symbol and timeframe.
        var bar = CanonicalRedisOhlcBar.Parse(JsonSerializer.Serialize(payload), "THYAO", "1m", MarketSegmentCode.Equity, MarketCode.Bist);
        Assert.Equal(("THYAO", 10.5m, Timeframe.OneMinute), (bar.Symbol, bar.Close, bar.Timeframe));

        // A BIST auction tick 15 minutes before the open is inside the envelope; 31 minutes is not.
        payload["ft"] = "2026-03-02T06:29:00Z";
        Assert.Throws<InvalidDataException>(() => CanonicalRedisOhlcBar.Parse(JsonSerializer.Serialize(payload), "THYAO", "1m"));
        // Each pair breaks one invariant: a high of 10.2 under the 10.5 close, a bar id that does
        // not match the key, a bar not marked final, and an unavailable volume kind while the
        // volume is 100.
        foreach (var (field, value) in new (string, object?)[] { ("h", 10.2), ("bid", "bar:x"), ("fin", false), ("vk", "Unavailable") })
        {
            var broken = RedisPayload();
            broken[field] = value;
            Assert.Throws<InvalidDataException>(() => CanonicalRedisOhlcBar.Parse(JsonSerializer.Serialize(broken), "THYAO", "1m"));
        }
        // The payload is intact, but the requested symbol differs from the one it carries.
        Assert.Throws<InvalidDataException>(() => CanonicalRedisOhlcBar.Parse(JsonSerializer.Serialize(RedisPayload()), "GARAN", "1m"));
        // Truncated JSON is reported as the same InvalidDataException, not as a serializer
        // exception.
        Assert.Throws<InvalidDataException>(() => CanonicalRedisOhlcBar.Parse("{", "THYAO", "1m"));
    }

    /// <summary>
    /// Revision is the only variable part, so a corrected event can carry revision 2 on the same
    /// bar key.
    /// </summary>
    private static MarketBar Bar(int revision = 1) => new()
    {
        BarId = DeterministicId.ForBarKey(MarketCode.Bist, "THYAO", Timeframe.OneMinute, Open),
        Market = MarketCode.Bist, Segment = MarketSegmentCode.Equity, Symbol = "THYAO", Timeframe = Timeframe.OneMinute,
        TradingDate = new DateOnly(2026, 3, 2), Session = MarketSessionCode.Continuous, OpenTimeUtc = Open, CloseTimeUtc = Open.AddMinutes(1),
        Open = 10, High = 11, Low = 9, Close = 10.5m, Volume = 5, VolumeKind = VolumeKind.TradeSize, Revision = revision,
        CalendarVersion = "cal-1", BarEngineVersion = "eng-1"
    };

    [Fact]
    public void Archive_rows_come_from_closed_and_corrected_events_and_keep_their_provenance_rules()
    {
        // Shard index 1 of 4 is in range, and the row records a write time one minute after
        // emission.
        var closed = CanonicalBarArchiveV2.FromClosedEvent(
            new MarketBarClosedEvent { EventId = "e1", Bar = Bar(), EmittedAtUtc = Open.AddMinutes(1), ShardIndex = 1, ShardCount = 4 }, Open.AddMinutes(2));
        Assert.Equal((ArchiveEventKind.BarClosed, "market-bar-closed-v2"), (closed.EventKind, closed.SourceKind));

        var corrected = new MarketBarCorrectedEvent
        {
            EventId = "e2", Bar = Bar(2), PreviousRevision = 1, Reason = BarCorrectionReason.LateTick,
            EmittedAtUtc = Open.AddMinutes(3), ShardIndex = 0, ShardCount = 1
        };
        Assert.Equal(1, CanonicalBarArchiveV2.FromCorrectedEvent(corrected, Open.AddMinutes(4)).PreviousRevision);
        // A previous revision equal to the bar's own revision 2 is refused; only 1 was accepted
        // above.
        Assert.Throws<InvalidDataException>(() => CanonicalBarArchiveV2.FromCorrectedEvent(corrected with { PreviousRevision = 2 }, Open.AddMinutes(4)));
        // Shard index must be below the shard count, so index 4 of 4 fails.
        Assert.Throws<InvalidDataException>(() => CanonicalBarArchiveV2.FromClosedEvent(
            new MarketBarClosedEvent { EventId = "e1", Bar = Bar(), EmittedAtUtc = Open, ShardIndex = 4, ShardCount = 4 }, Open));
        // EnsureValid does not normalise: a lower-case symbol is refused here, whereas the parser
        // trims and upper-cases its input.
        Assert.Throws<InvalidDataException>(() => (closed with { Bar = Bar() with { Symbol = "thyao" } }).EnsureValid());
        // A closed-event row must not carry a previous revision.
        Assert.Throws<InvalidDataException>(() => (closed with { PreviousRevision = 1 }).EnsureValid());
        Assert.NotEmpty(CanonicalBarArchiveV2Schema.Columns);
    }

    [Fact]
    public void Archive_object_keys_have_their_layout_and_refuse_unsafe_prefixes()
    {
        var generation = Guid.Parse("0123456789abcdef0123456789abcdef");
        // The trailing slash on the prefix is dropped and the market is lower-cased. The date
        // splits into year, month and day folders, bucket 7 is padded to two digits, and the
        // generation is written as 32 hex digits without dashes.
        Assert.Equal("bars/bist/1m/2026/03/02/bucket-07/generation-0123456789abcdef0123456789abcdef.parquet",
            CanonicalArchiveObjectKeys.DataObject("bars/", MarketCode.Bist, "1m", new DateOnly(2026, 3, 2), 7, generation));
        Assert.EndsWith("/catalog/current.json", CanonicalArchiveObjectKeys.CurrentCatalog("bars", MarketCode.OkxTr, "1D"));
        Assert.StartsWith("bars/.staging/", CanonicalArchiveObjectKeys.CurrentCatalogStaging("bars", MarketCode.Bist, "1m", generation));
        // A prefix with an inner slash is refused.
        Assert.Throws<ArgumentException>(() => CanonicalArchiveObjectKeys.CurrentCatalog("a/b", MarketCode.Bist, "1m"));
        // An empty generation Guid is out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => CanonicalArchiveObjectKeys.DataObject("bars", MarketCode.Bist, "1m", new DateOnly(2026, 3, 2), 1, Guid.Empty));
    }

    [Fact]
    public void Symbol_catalogue_normalises_fingerprints_and_validates_manifests_catalogues_pointers_and_universes()
    {
        CanonicalArchiveSymbolV2 Crypto(string symbol) => new() { Symbol = symbol, Market = MarketCode.BinanceTr, Segment = MarketSegmentCode.CryptoSpot };
        // Normalize trims, upper-cases, drops the lower-case duplicate and sorts, so three inputs
        // give two symbols.
        var symbols = CanonicalArchiveSymbolCatalog.Normalize([Crypto(" ethusdt"), Crypto("BTCUSDT"), Crypto("btcusdt")], MarketCode.BinanceTr);
        Assert.Equal(["BTCUSDT", "ETHUSDT"], symbols.Select(s => s.Symbol));
        var sha = CanonicalArchiveSymbolCatalog.CalculateSha256(symbols, MarketCode.BinanceTr);
        // The digest is SHA-256 over one "SYMBOL|market|segment" line per symbol, with market and
        // segment in lower case, joined by newlines in sorted order. That sorting is why the
        // reversed sequence on the next line hashes the same.
        Assert.Equal(Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes("BTCUSDT|binancetr|cryptospot\nETHUSDT|binancetr|cryptospot"))), sha);
        Assert.Equal(sha, CanonicalArchiveSymbolCatalog.CalculateSha256(symbols.Reverse(), MarketCode.BinanceTr));
        // A segment that does not belong to the catalogue's market is refused.
        Assert.Throws<InvalidDataException>(() => CanonicalArchiveSymbolCatalog.Normalize(
            [Crypto("BTCUSDT") with { Segment = MarketSegmentCode.Equity }], MarketCode.BinanceTr));
        Assert.False(CanonicalArchiveSymbolCatalog.IsSafeSymbol("BTC:USDT"));
        // Buckets lie in 0 to 63 and ignore case and surrounding spaces, so any spelling of a
        // symbol lands in one bucket.
        Assert.InRange(CanonicalBarArchiveIdentity.GetSymbolBucket("btcusdt"), 0, 63);
        Assert.Equal(CanonicalBarArchiveIdentity.GetSymbolBucket(" BTCUSDT "), CanonicalBarArchiveIdentity.GetSymbolBucket("btcusdt"));

        var generation = Guid.NewGuid();
        var created = Open;
        // Checked only for not throwing. The object's generation matches the manifest's, and its
        // bucket is computed from its one symbol.
        new CanonicalArchivePartitionManifestV2
        {
            GenerationId = generation, Market = MarketCode.BinanceTr, Timeframe = "1m", TradingDate = new DateOnly(2026, 3, 2), CreatedAtUtc = created,
            Objects = [new CanonicalArchiveObjectV2
            {
                GenerationId = generation, SymbolBucket = CanonicalBarArchiveIdentity.GetSymbolBucket("BTCUSDT"), ObjectKey = "bars/x.parquet",
                ParquetSha256 = Sha, SizeBytes = 10, RowCount = 2, MinOpenTimeUtc = Open, MaxCloseTimeUtc = Open.AddMinutes(2), MaxRevision = 1,
                Symbols = [Crypto("BTCUSDT")]
            }]
        }.EnsureValid();
        var catalogue = new CanonicalArchiveCatalogV2
        {
            GenerationId = generation, Market = MarketCode.BinanceTr, Timeframe = "1m", CreatedAtUtc = created, Symbols = symbols, SymbolCatalogSha256 = sha,
            Partitions = [new CanonicalArchivePartitionReferenceV2 { TradingDate = new DateOnly(2026, 3, 2), ManifestObjectKey = "bars/m.json", ManifestSha256 = Sha, RowCount = 2, MinOpenTimeUtc = Open, MaxCloseTimeUtc = Open.AddMinutes(2) }]
        };
        catalogue.EnsureValid();
        // The catalogue's digest must equal the one computed from its symbols, so a shape-valid
        // but unrelated hex string fails.
        Assert.Throws<InvalidDataException>(() => (catalogue with { SymbolCatalogSha256 = Sha }).EnsureValid());
        var pointer = new CanonicalArchiveCatalogPointerV2 { GenerationId = generation, Market = MarketCode.BinanceTr, Timeframe = "1m", CatalogObjectKey = "bars/c.json", CatalogSha256 = Sha, ActivatedAtUtc = created };
        pointer.EnsureValid();
        // Object keys that climb out of the prefix with ".." are refused.
        Assert.Throws<InvalidDataException>(() => (pointer with { CatalogObjectKey = "../c.json" }).EnsureValid());
        var universe = new CanonicalArchiveSymbolUniverseV1
        {
            Market = MarketCode.BinanceTr, Count = 2, SymbolCatalogSha256 = sha, GeneratedAtUtc = created, SourceRevision = 1, SourceAuthorityFingerprint = Sha,
            Entries = [new() { Symbol = "ethusdt", Market = MarketCode.BinanceTr, Segment = MarketSegmentCode.CryptoSpot, Active = true },
                       new() { Symbol = "BTCUSDT", Market = MarketCode.BinanceTr, Segment = MarketSegmentCode.CryptoSpot, Active = true }]
        };
        // Entries are normalised and sorted like the catalogue, so lower-case and reversed input
        // still yields the same symbols.
        Assert.Equal(symbols, universe.ToArchiveSymbols());
        // Count must match the number of entries.
        Assert.Throws<InvalidDataException>(() => (universe with { Count = 1 }).EnsureValid());
    }

    [Fact]
    public void Legacy_catalogue_keys_and_partition_manifest_validation()
    {
        // Legacy keys use key=value folders, and "1h" is written as "60m".
        Assert.Equal($"legacy/market=bist/timeframe=60m/year=2026/month=03/day=02/manifest-{Sha}.json",
            LegacyMarketBarCatalogObjectKeys.PartitionManifest("legacy", "bist", "1h", new DateOnly(2026, 3, 2), Sha));
        Assert.Equal("legacy/market=bist/catalog/current.json", LegacyMarketBarCatalogObjectKeys.Current("legacy", "bist"));
        // The legacy market must already be lower case; it is not normalised.
        Assert.Throws<ArgumentException>(() => LegacyMarketBarCatalogObjectKeys.Current("legacy", "BIST"));
        // Digests in legacy keys must be lower-case hex.
        Assert.Throws<ArgumentException>(() => LegacyMarketBarCatalogObjectKeys.Catalog("legacy", "bist", Sha.ToUpperInvariant()));

        var manifest = new LegacyMarketBarPartitionManifestV1
        {
            SnapshotId = Guid.NewGuid(), Market = "bist", Timeframe = "1m", TradingDate = new DateOnly(2026, 3, 2), CompletedAtUtc = Open,
            SourceRowCount = 5, SourceMaxUpdatedAtUtc = Open, SourceSha256 = Sha,
            Objects = [new LegacyMarketBarCatalogObjectV1 { SymbolBucket = 1, ParquetSchemaVersion = 1, ObjectKey = "legacy/a.parquet", ParquetSha256 = Sha, SourceSha256 = Sha, RowCount = 5, SizeBytes = 9, MinOpenTimeUtc = Open, MaxCloseTimeUtc = Open.AddMinutes(5), MaxRevision = 1 }]
        };
        manifest.EnsureValid();
        // The source row count must agree with the objects' total of 5 rows.
        Assert.Throws<InvalidDataException>(() => (manifest with { SourceRowCount = 6 }).EnsureValid());
    }
}
