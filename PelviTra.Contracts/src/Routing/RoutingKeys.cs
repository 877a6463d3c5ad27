/*
 * Builds the string names that messages and storage are addressed by: topic routing keys and
 * binding patterns for bar events, tick partition keys, channel and stream names, and per-venue
 * exchange, queue, table and stream names. Most builders validate their arguments, fix case with
 * the invariant culture and format with InvariantCulture, so the same inputs give the same name on
 * any machine. Venue names go through VenueResourceNames, which leaves BIST names bare and
 * suffixes other venues with the segment from MarketSegment. The Try/IsKnown helpers invert that
 * by building each non-Unknown venue's name in turn. Producer keys and consumer binding patterns
 * share the segment layouts below, so changing one format means matching it in the other.
 */
using System;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Routing;

/// <summary>
/// Canonical routing keys for bar events and indicator channels.
/// </summary>
public static class RoutingKeys
{
    /// <summary>
    /// In a topic pattern '#' matches zero or more dot-separated words, so this catches the
    /// four-word keys from MarketBarRoutingKey and the three-word keys from BarsRoutingKey. It does
    /// not catch consumer-prefixed keys, whose first word is the consumer.
    /// </summary>
    public const string MarketBarBindingPattern = "bar.#";

    /// <summary>
    /// '*' matches exactly one word, so this matches three-word names under indicators.global only;
    /// the five-word names from IndicatorChannel do not match it.
    /// </summary>
    public const string GlobalIndicatorPattern = "indicators.global.*";

    /// <summary>Borsa + sembol bölme anahtarı; her borsa kendi segmentiyle öneklenir.</summary>
    public static string TickPartitionKey(MarketCode market, string symbol)
    {
        // Unknown is rejected here with the parameter name; MarketSegment also throws for it in
        // its default arm, but this check runs first.
        if (market == MarketCode.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(market));
        }
        if (string.IsNullOrWhiteSpace(symbol))
        {
            throw new ArgumentException("symbol required", nameof(symbol));
        }
        // Example: Bist and " abc " give "bist.ABC". The symbol is trimmed and uppercased, so
        // padding and case change neither the key nor, through TickPartitionIndex, the shard.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", MarketSegment(market), symbol.Trim().ToUpperInvariant());
    }

    /// <summary>Borsa ve sembolden bölüm indeksini hesaplar; aynı borsa + sembol her zaman aynı bölüme düşer.</summary>
    public static int TickPartitionIndex(MarketCode market, string symbol, int partitionCount)
        => SymbolHasher.GetShard(TickPartitionKey(market, symbol), partitionCount);

    /// <summary>Yeni zaman dilimi konvansiyonu: sembol yerine timeframe ve shard segmentleri kullanılır.</summary>
    public static string MarketBarRoutingKey(BarEventRouteKind eventKind, Timeframe timeframe, int shardIndex)
    {
        // Only these two bar event kinds produce a key; any other value, defined or not, throws
        // here.
        if (eventKind is not (BarEventRouteKind.BarUpdated or BarEventRouteKind.BarClosed))
        {
            throw new ArgumentOutOfRangeException(nameof(eventKind));
        }
        if (timeframe.IsEmpty)
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
        if (shardIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardIndex));
        }

        // The enum member name is lowercased rather than mapped, so BarClosed becomes "barclosed"
        // and renaming a member changes every key built from it.
        var normalizedKind = eventKind.ToString().ToLowerInvariant();
        // Example: BarClosed, timeframe code "1D" and shard 3 give "bar.barclosed.1d.3".
        // shardIndex has only a lower bound; keeping it under the shard count is up to the caller.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "bar.{0}.{1}.{2}",
            normalizedKind,
            TimeframeRouteSegment(timeframe),
            shardIndex);
    }

    /// <summary>Tüketiciye özel (<c>&lt;consumer&gt;.bar.&lt;kind&gt;.&lt;timeframe&gt;.&lt;shard&gt;</c>) yönlendirme anahtarı.</summary>
    public static string MarketBarRoutingKeyForConsumer(
        string consumer,
        BarEventRouteKind eventKind,
        Timeframe timeframe,
        int shardIndex)
    {
        if (string.IsNullOrWhiteSpace(consumer))
        {
            throw new ArgumentException("consumer required", nameof(consumer));
        }
        // Unlike MarketBarRoutingKey, any defined BarEventRouteKind is accepted here, not just the
        // two bar kinds.
        if (!Enum.IsDefined(eventKind))
        {
            throw new ArgumentOutOfRangeException(nameof(eventKind));
        }
        if (timeframe.IsEmpty)
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
        if (shardIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardIndex));
        }

        var normalizedKind = eventKind.ToString().ToLowerInvariant();
        // Example: consumer " Algo Runtime ", BarUpdated, "1W" and shard 0 give
        // "algo-runtime.bar.barupdated.1w.0". Such keys fall outside "bar.#" because they begin
        // with the consumer.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}.bar.{1}.{2}.{3}",
            NormalizeRouteSegment(consumer),
            normalizedKind,
            TimeframeRouteSegment(timeframe),
            shardIndex);
    }

    public static string StrategyMatchRoutingKey(MarketCode market, Timeframe timeframe, int shardIndex)
    {
        if (market == MarketCode.Unknown)
        {
            throw new ArgumentOutOfRangeException(nameof(market));
        }
        if (timeframe.IsEmpty)
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
        if (shardIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardIndex));
        }

        // Example: Bist, timeframe code "1D" and shard 2 give "match.bist.1d.2".
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "match.{0}.{1}.{2}",
            MarketSegment(market),
            TimeframeRouteSegment(timeframe),
            shardIndex);
    }

    /// <summary>
    /// Shared by the bar and match keys above, so they spell a timeframe the same way.
    /// </summary>
    public static string TimeframeRouteSegment(Timeframe timeframe)
    {
        if (timeframe.IsEmpty)
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }

        // Only these three codes are rewritten; every other code passes through unchanged,
        // including its case. "1M" becomes "1mo" rather than "1m", so it cannot equal a
        // passed-through code "1m".
        return timeframe.Code switch
        {
            "1D" => "1d",
            "1W" => "1w",
            "1M" => "1mo",
            _ => timeframe.Code
        };
    }

    /// <summary>Küçük harfli zaman dilimi ve shard ile bar yönlendirme anahtarı (tüketiciye özel hali için bkz. <see cref="BarsRoutingKeyForConsumer"/>).</summary>
    public static string BarsRoutingKey(string timeframe, int shardIndex)
    {
        if (string.IsNullOrWhiteSpace(timeframe))
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
        if (shardIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardIndex));
        }
        // This takes a raw string rather than a Timeframe, so "1M" here becomes "1m", not the
        // "1mo" from TimeframeRouteSegment. Example: "1H" and shard 5 give "bar.1h.5". The
        // timeframe is lowercased but not trimmed.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "bar.{0}.{1}",
            timeframe.ToLowerInvariant(),
            shardIndex);
    }

    /// <summary>Tüketiciye özel <c>&lt;tüketici&gt;.bar.&lt;tf&gt;.&lt;shard&gt;</c> yönlendirme anahtarı.</summary>
    public static string BarsRoutingKeyForConsumer(string consumer, string timeframe, int shardIndex)
    {
        if (string.IsNullOrWhiteSpace(consumer))
        {
            throw new ArgumentException("consumer required", nameof(consumer));
        }
        if (string.IsNullOrWhiteSpace(timeframe))
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
        if (shardIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardIndex));
        }

        // Same layout as BarsRoutingKey with the normalised consumer in front: "candledata", "1D"
        // and shard 2 give "candledata.bar.1d.2".
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}.bar.{1}.{2}",
            NormalizeRouteSegment(consumer),
            timeframe.ToLowerInvariant(),
            shardIndex);
    }

    public static string BarsBindingPatternForShard(int shardIndex)
    {
        if (shardIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardIndex));
        }
        // "bar.*.4" matches three-word BarsRoutingKey keys for shard 4 in any timeframe. It does
        // not match four-word MarketBarRoutingKey keys, because '*' stands for exactly one word.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "bar.*.{0}", shardIndex);
    }

    /// <summary>Tüketicinin belirli bir zaman dilimindeki tüm shard'larıyla eşleşen bağlama deseni.</summary>
    public static string BarsBindingPatternForConsumerTimeframe(string consumer, string timeframe)
    {
        if (string.IsNullOrWhiteSpace(consumer))
        {
            throw new ArgumentException("consumer required", nameof(consumer));
        }
        if (string.IsNullOrWhiteSpace(timeframe))
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
        // Normalised the same way as BarsRoutingKeyForConsumer, so the pattern lines up with its
        // keys. "candledata" and "1D" give "candledata.bar.1d.*", which matches every shard of
        // that timeframe.
        return string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}.bar.{1}.*",
            NormalizeRouteSegment(consumer),
            timeframe.ToLowerInvariant());
    }

    /// <summary>Tüketicinin tüm zaman dilimi ve shard anahtarlarıyla eşleşen bağlama deseni.</summary>
    public static string BarsBindingPatternForConsumer(string consumer)
    {
        if (string.IsNullOrWhiteSpace(consumer))
        {
            throw new ArgumentException("consumer required", nameof(consumer));
        }
        // Every key that BarsRoutingKeyForConsumer and MarketBarRoutingKeyForConsumer build for
        // this consumer starts with "<consumer>.bar.", so this pattern covers all of them.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.bar.#", NormalizeRouteSegment(consumer));
    }

    /// <summary>Gösterge kanalı adı: <c>indicators.&lt;müşteri&gt;.&lt;tf&gt;.&lt;SEMBOL&gt;.&lt;gösterge&gt;</c>.</summary>
    public static string IndicatorChannel(
        string customerId,
        string timeframe,
        string symbol,
        string indicator) =>
        string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "{0}.{1}.{2}.{3}.{4}",
            Channels.IndicatorPrefix,
            customerId.ToLowerInvariant(),
            timeframe.ToLowerInvariant(),
            symbol.ToUpperInvariant(),
            indicator.ToLowerInvariant());

    /// <summary>
    /// Uses ':' rather than '.', so "abc" gives "tick:ABC". The symbol is uppercased but neither
    /// trimmed nor validated.
    /// </summary>
    public static string TickChannel(string symbol)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}", Channels.TickPrefix, symbol.ToUpperInvariant());

    /// <summary>Gösterge motoru için müşteri ve shard bazlı ham kuyruk adı.</summary>
    public static string IndicatorEngineShardQueue(string customerId, int shardIndex) =>
        string.Format(
            System.Globalization.CultureInfo.InvariantCulture,
            "indicator_engine.{0}.shard_{1}",
            customerId.ToLowerInvariant(),
            shardIndex);

    // ── Müşteri sinyal kanalı ──
    public static string CustomerSignalChannel(string customerId)
        => string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}", Channels.CustomerSignalPrefix, customerId.ToLowerInvariant());

    // ── Streams ──
    public static string BrokerSignalStream(string brokerCode)
    {
        if (string.IsNullOrWhiteSpace(brokerCode))
        {
            throw new ArgumentException("brokerCode required", nameof(brokerCode));
        }

        // Example: brokerCode "ABC" gives "sig:abc". The code is lowercased but not trimmed.
        return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:{1}", Streams.BrokerSignalPrefix, brokerCode.ToLowerInvariant());
    }

    static string NormalizeRouteSegment(string value)
    {
        // Trims, lowercases with the invariant culture and turns each space into a hyphen, so "
        // Algo Runtime " becomes "algo-runtime". Other characters, dots included, pass through
        // unchanged.
        return value.Trim().ToLowerInvariant().Replace(' ', '-');
    }

    /// <summary>Piyasa kodunun yönlendirme ve kaynak adlarındaki küçük harfli segmenti.</summary>
    public static string MarketSegment(MarketCode market) =>
        market switch
        {
            MarketCode.Bist => "bist",
            MarketCode.OkxTr => "okxtr",
            MarketCode.BinanceTr => "binancetr",
            _ => throw new ArgumentOutOfRangeException(nameof(market))
        };

    // ── Exchange names ──
    public static class Exchanges
    {
        public const string Bars = "bars";
        /// <summary>
        /// Base name handed to VenueResourceNames.Broker: BIST uses it bare and OkxTr gets
        /// "market.bars.okxtr".
        /// </summary>
        public const string MarketBars = "market.bars";
        public const string BarsDeadLetter = "bars.dlx";
        public const string BarsProcessingErrors = "bars.errors";
        public const string StrategyMatches = "algorithm.matches";

        /// <summary>Borsaya göre bar exchange adı; BIST için yalın <see cref="MarketBars"/>, diğer borsalar için borsa son ekli ad.</summary>
        public static string MarketBarsForVenue(MarketCode market) => VenueResourceNames.Broker(MarketBars, market);

        /// <summary>Tüketicinin borsaya özel bar kuyruğu adı; BIST için borsa segmenti eklenmez.</summary>
        public static string MarketBarQueueForVenue(string consumer, MarketCode market, string suffix)
        {
            if (string.IsNullOrWhiteSpace(consumer))
            {
                throw new ArgumentException("consumer required", nameof(consumer));
            }
            if (string.IsNullOrWhiteSpace(suffix))
            {
                throw new ArgumentException("suffix required", nameof(suffix));
            }
            var normalizedConsumer = NormalizeRouteSegment(consumer);
            var normalizedSuffix = NormalizeRouteSegment(suffix);
            // BIST is checked before MarketSegment is called, so it gets no venue word. Unknown
            // reaches MarketSegment and throws there.
            if (market == MarketCode.Bist)
            {
                return normalizedConsumer + ".market-bars." + normalizedSuffix;
            }
            // Example: "algoruntime", BinanceTr and "main" give
            // "algoruntime.market-bars.binancetr.main"; with Bist the result is
            // "algoruntime.market-bars.main".
            return normalizedConsumer + ".market-bars." + MarketSegment(market) + "." + normalizedSuffix;
        }

        /// <summary>Adın bilinen bir borsanın bar exchange'i olup olmadığını döndürür.</summary>
        public static bool IsKnownMarketBarsExchange(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Inverts MarketBarsForVenue by building each venue's name and comparing ordinally.
            // The match is case-sensitive: "market.bars" is known, "Market.Bars" is not.
            foreach (var m in Enum.GetValues<MarketCode>())
            {
                if (m == MarketCode.Unknown)
                {
                    continue;
                }
                if (string.Equals(name, MarketBarsForVenue(m), StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Exchange adından borsayı çözer.</summary>
        public static bool TryResolveMarketBarsVenue(string name, out MarketCode market)
        {
            // market is set before any return, so callers see Unknown on every false result.
            market = MarketCode.Unknown;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            foreach (var m in Enum.GetValues<MarketCode>())
            {
                if (m == MarketCode.Unknown)
                {
                    continue;
                }
                if (string.Equals(name, MarketBarsForVenue(m), StringComparison.Ordinal))
                {
                    market = m;
                    return true;
                }
            }
            return false;
        }
    }

    // ── Resource names ──
    public static class Tables
    {
        /// <summary>
        /// Snake_case base name. Venues other than BIST append "_" and their code via
        /// VenueResourceNames.Table.
        /// </summary>
        public const string MarketBarOutbox = "bar_event_outbox";

        /// <summary>BIST için <c>bar_event_outbox</c>; diğer borsalar son ekli, örn. OKX TR için <c>bar_event_outbox_okxtr</c>.</summary>
        public static string MarketBarOutboxForVenue(MarketCode market) =>
            VenueResourceNames.Table(MarketBarOutbox, market);

        /// <summary>
        /// Delegates to the resolver and discards the venue, so the check and the resolver always
        /// agree on which names count.
        /// </summary>
        public static bool IsKnownMarketBarOutboxTable(string name) =>
            TryResolveMarketBarOutboxVenue(name, out _);

        /// <summary>Tablo adı bilinen bir outbox tablosuysa borsasını çözer.</summary>
        public static bool TryResolveMarketBarOutboxVenue(string name, out MarketCode market)
        {
            market = MarketCode.Unknown;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Same inversion as the exchange resolver: each non-Unknown venue's table name is
            // built and compared ordinally, and the first match sets market.
            foreach (var m in Enum.GetValues<MarketCode>())
            {
                if (m == MarketCode.Unknown)
                {
                    continue;
                }
                if (string.Equals(name, MarketBarOutboxForVenue(m), StringComparison.Ordinal))
                {
                    market = m;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Outbox şerit öneki; BIST dahil her borsa için <c>market-bars|&lt;borsa&gt;|</c>.</summary>
        public static string MarketBarOutboxLanePrefix(MarketCode market) =>
            "market-bars|" + RoutingKeys.MarketSegment(market) + "|";
    }
    public static class RabbitStreams
    {
        /// <summary>
        /// Base stream name. BIST uses it bare; other venues get "." and their code, for example
        /// "market.ticks.okxtr".
        /// </summary>
        public const string MarketTicks = "market.ticks";

        /// <summary>Borsaya göre tick stream adı; BIST için yalın <see cref="MarketTicks"/>, diğer borsalar için borsa son ekli ad.</summary>
        public static string MarketTicksForVenue(MarketCode market) => VenueResourceNames.Broker(MarketTicks, market);

        /// <summary>Stream adından borsayı çözer.</summary>
        public static bool TryResolveMarketTicksVenue(string name, out MarketCode market)
        {
            market = MarketCode.Unknown;
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Each venue's stream name is built and compared ordinally and case-sensitively;
            // market stays Unknown if none matches.
            foreach (var m in Enum.GetValues<MarketCode>())
            {
                if (m == MarketCode.Unknown)
                {
                    continue;
                }
                if (string.Equals(name, MarketTicksForVenue(m), StringComparison.Ordinal))
                {
                    market = m;
                    return true;
                }
            }
            return false;
        }

        /// <summary>Adın bilinen bir borsanın tick stream'i olup olmadığını döndürür.</summary>
        public static bool IsKnownMarketTicksStream(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }
            // Same loop as TryResolveMarketTicksVenue, without the out value.
            foreach (var m in Enum.GetValues<MarketCode>())
            {
                if (m == MarketCode.Unknown)
                {
                    continue;
                }
                if (string.Equals(name, MarketTicksForVenue(m), StringComparison.Ordinal))
                {
                    return true;
                }
            }
            return false;
        }
    }
    /// <summary>
    /// Consumer names used as the first segment of consumer-specific bar keys and queues. All are
    /// lowercase with no spaces, so NormalizeRouteSegment returns them unchanged.
    /// </summary>
    public static class BarConsumers
    {
        public const string IndicatorEngine = "indicatorengine";
        public const string AlgoRuntime = "algoruntime";
        public const string CandleData = "candledata";
        public const string MarketDataHub = "marketdatahub";
        public const string DataJobsArchive = "datajobsarchive";
        public const string AnalysisJobs = "analysisjobs";
    }

    /// <summary>
    /// Prefixes joined with ':' by TickChannel and CustomerSignalChannel, and with '.' by
    /// IndicatorChannel.
    /// </summary>
    public static class Channels
    {
        public const string TickPrefix = "tick";
        public const string IndicatorPrefix = "indicators";
        public const string CustomerSignalPrefix = "tw:signal:customer";
    }
    // ── Consumer groups ──
    public static class ConsumerGroups
    {
        public const string MarketDataHub = "market-data-hub";
        public const string BarPersistor = "bar-persistor";
        public const string PushDispatcher = "push-dispatcher";
        public const string RobotApi = "robot-api";
    }

    /// <summary>
    /// BrokerSignalPrefix is joined to a lowercased broker code with ':' by BrokerSignalStream.
    /// PushQueue is a complete name with no builder here.
    /// </summary>
    public static class Streams
    {
        public const string PushQueue = "tw:queue:push";
        public const string BrokerSignalPrefix = "sig";
    }
}
