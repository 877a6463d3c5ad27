/*
 * Exercises the console's market-data layer: fetching historical bars with paging, rate-limit
 * waits and retries; the BarEngine's handling of canonical bar updates; the lazily seeded last
 * price; hub reconnection on stream-token messages; and symbol and period mapping. Most tests
 * build RobotServices through the Services helper. It wires a fresh BarEngine and TickCache to a
 * HistoricalBarsClient over one of two HttpClients: a real one pointed at a StandIn server, or a
 * ScriptedHttp whose response depends on the request count. Work that runs in the background, such
 * as reconciliation or seeding, is observed by polling against a deadline, so each test owns its
 * own engine and server.
 */
using System.Net;
using System.Net.Http.Json;
using AlveVio.SDK.Enums;
using AlveVio.SDK.Models;
using PelviTra.Console.MarketData;
using PelviTra.Console.Services;
using PelviTra.Contracts.MarketData;
using PelviTra.Tests.Support;

namespace PelviTra.Tests.Console;

public class MarketDataTests
{
    /// <summary>
    /// Fixed UTC open time of the first bar on every synthetic page and update; page bars and
    /// Update's minute argument step forward from it one minute at a time.
    /// </summary>
    private static readonly DateTimeOffset Open = new(2026, 12, 14, 9, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Hands the new BarEngine and TickCache back through out parameters so tests can drive or
    /// inspect them directly. The three null arguments and the lambdas returning null or an empty
    /// list leave the other services absent. A RecordingLogger is created when none is given.
    /// </summary>
    private static RobotServices Services(HttpClient http, out BarEngine bars, out TickCache ticks, RecordingLogger? logger = null)
    {
        bars = new BarEngine();
        ticks = new TickCache();
        return new RobotServices(ticks, bars, new HistoricalBarsClient(http), null, null, null, logger ?? new RecordingLogger(),
            () => null, () => null, () => []);
    }

    /// <summary>
    /// Builds a 200 OK page of count one-minute bars starting at Open, with every price equal to
    /// close and volume 5; a non-null nextCursor tells the client another page exists. For example,
    /// BarsPage(3) yields bars at Open, Open+1m and Open+2m, each closing at 10.
    /// </summary>
    private static HttpResponseMessage BarsPage(int count, decimal close = 10m, string? nextCursor = null)
        => new(HttpStatusCode.OK)
        {
            Content = JsonContent.Create(new
            {
                bars = Enumerable.Range(0, count).Select(i => new { openTimeUtc = Open.AddMinutes(i), open = close, high = close, low = close, close, volume = 5 }),
                nextCursor,
                isPartial = false
            })
        };

    /// <summary>
    /// Asks the StandIn server for four 5-minute bars with a lower-case, space-padded symbol. It
    /// expects them to come back under THYAO, closed and exactly 5 minutes apart, and to be kept so
    /// that GetBars returns the same closes.
    /// </summary>
    [Fact]
    public async Task Historical_data_from_the_stand_in_is_returned_and_kept_for_GetBars()
    {
        await using var backend = await StandIn.StartAsync();
        var services = Services(new HttpClient { BaseAddress = new Uri(backend.BaseUrl) }, out _, out _);

        var history = await services.GetHistoricalDataAsync(" thyao", BarPeriod.Min5, 4);

        Assert.Equal(4, history.Count);
        Assert.All(history, b => Assert.True(b.IsClosed && b.Symbol == "THYAO" && b.Period == BarPeriod.Min5));
        // Pairs each bar with its successor to check that the spacing is exactly one period.
        Assert.True(history.Zip(history.Skip(1)).All(p => p.Second.OpenTime - p.First.OpenTime == TimeSpan.FromMinutes(5)));
        Assert.Equal(history.Select(b => b.Close), services.GetBars("THYAO", BarPeriod.Min5, 4).Select(b => b.Close));
    }

    /// <summary>
    /// A first GetBars for a symbol and period returns empty at once while reconciliation fills the
    /// ring off the calling thread; once filled, the ring must hold exactly 90 GARAN 1-minute bars.
    /// </summary>
    [Fact]
    public async Task First_GetBars_of_a_pair_reconciles_and_fills_the_ring()
    {
        await using var backend = await StandIn.StartAsync();
        var services = Services(new HttpClient { BaseAddress = new Uri(backend.BaseUrl) }, out _, out _);

        Assert.Empty(services.GetBars("GARAN", BarPeriod.Min1, 500));

        // Polls every 50 ms for up to ten seconds; if the deadline passes, the assertion below
        // reports the failure.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (services.GetBars("GARAN", BarPeriod.Min1, 500).Count == 0 && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.Equal(90, services.GetBars("GARAN", BarPeriod.Min1, 500).Count);
    }

    /// <summary>
    /// The first request gets 1000 bars closing at 2 plus a cursor, and the second gets 200 bars
    /// closing at 1 with no cursor. Asking for 1200 bars must take both pages, with countBack 1000
    /// and then the remaining 200 sent with the cursor. The older second page must come first in
    /// the result.
    /// </summary>
    [Fact]
    public async Task History_pages_beyond_a_thousand_bars_through_the_cursor()
    {
        // n counts requests from 1; the cursor encodes the canonical first-page query together
        // with Open.
        var http = new ScriptedHttp((request, n) => n == 1
            ? BarsPage(1000, 2m, HistoricalBarsCursor.Encode(Query(), Open))
            : BarsPage(200, 1m));
        var services = Services(http.Client(), out _, out _);

        var bars = await services.GetHistoricalDataAsync("THYAO", BarPeriod.Min1, 1200);

        Assert.Equal(1200, bars.Count);
        // The second, older page comes first.
        Assert.Equal(1m, bars[0].Close);
        Assert.Equal(2m, bars[^1].Close);
        // Query strings in request order, used to check the split 1000 + 200 = 1200.
        var uris = http.Requests.Select(r => r.Uri.Query).ToArray();
        Assert.Contains("countBack=1000", uris[0]);
        Assert.Contains("countBack=200", uris[1]);
        Assert.Contains("cursor=", uris[1]);

        // Builds the canonical THYAO 1m query with countBack 1000 for the cursor; the success flag
        // is ignored and the query is asserted non-null.
        static HistoricalBarsQueryParameters Query()
        {
            HistoricalBarsQueryPolicy.TryCreateCanonical("THYAO", "1m", null, null, null, null, null, 1000, null, null, false, out var query, out _);
            return query!;
        }
    }

    /// <summary>
    /// The first request answers 429 with a one-second Retry-After and every later request returns
    /// three bars, so success needs one retry delayed by the header.
    /// </summary>
    [Fact]
    public async Task Rate_limited_history_waits_Retry_After_then_succeeds()
    {
        var http = new ScriptedHttp((_, n) =>
        {
            if (n > 1) return BarsPage(3);
            var limited = ScriptedHttp.Status(HttpStatusCode.TooManyRequests);
            limited.Headers.RetryAfter = new System.Net.Http.Headers.RetryConditionHeaderValue(TimeSpan.FromSeconds(1));
            return limited;
        });
        var services = Services(http.Client(), out _, out _);

        var bars = await services.GetHistoricalDataAsync("THYAO", BarPeriod.Min1, 3);

        Assert.Equal(3, bars.Count);
        var times = http.Requests.Select(r => r.At).ToArray();
        Assert.Equal(2, times.Length);
        // The 950 ms lower bound lets the recorded gap fall slightly short of the full second.
        Assert.True(times[1] - times[0] >= TimeSpan.FromMilliseconds(950));
    }

    /// <summary>
    /// Runs reconciliation on two separate services. A 503 followed by five bars must lead to
    /// exactly two requests and five bars in the ring. A constant 404 must be requested once,
    /// logged as a warning and not retried.
    /// </summary>
    [Fact]
    public async Task Reconciliation_retries_a_transient_failure_and_gives_up_on_a_permanent_status()
    {
        var transient = new ScriptedHttp((_, n) => n == 1 ? ScriptedHttp.Status(HttpStatusCode.ServiceUnavailable) : BarsPage(5));
        var services = Services(transient.Client(), out var bars, out _);
        // Reconciliation is requested on the engine handed out by Services, and its fetch goes
        // through that services' HttpClient, so the ring is read with PeekBars until it fills.
        bars.RequestReconciliation("THYAO", BarPeriod.Min1);
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (bars.PeekBars("THYAO", BarPeriod.Min1, 10).Count == 0 && DateTime.UtcNow < deadline) await Task.Delay(20);
        Assert.Equal(5, bars.PeekBars("THYAO", BarPeriod.Min1, 10).Count);
        Assert.Equal(2, transient.Requests.Count);

        var logger = new RecordingLogger();
        var permanent = new ScriptedHttp((_, _) => ScriptedHttp.Status(HttpStatusCode.NotFound));
        // The services object is discarded; the request reaching permanent shows that constructing
        // it linked the engine to its client.
        Services(permanent.Client(), out var missing, out _, logger);
        missing.RequestReconciliation("NOPE", BarPeriod.Min1);
        await logger.WaitForAsync(l => l.StartsWith("WARN [MarketData] NOPE Min1 geçmiş bar alınamadı"));
        // The 400 ms pause after the warning gives any retry time to be recorded before the
        // single-request check.
        await Task.Delay(400);
        Assert.Single(permanent.Requests);
    }

    /// <summary>
    /// A provisional update and then a closed update of one bar apply, and only the close raises
    /// BarClosed; repeating the closed revision 1 is stale and asks for no reconciliation. An
    /// update whose High of 1 lies below its Low of 10 is rejected, triggers one THYAO
    /// reconciliation and raises no second close.
    /// </summary>
    [Fact]
    public void Canonical_closed_update_raises_BarClosed_once_and_an_invalid_one_asks_for_reconciliation()
    {
        var engine = new BarEngine();
        var closed = new List<Bar>();
        var reconciliations = new List<string>();
        engine.BarClosed += (_, _, bar) => closed.Add(bar);
        engine.ReconciliationRequired += (symbol, _) => reconciliations.Add(symbol);

        Assert.Equal(CanonicalBarApplyResult.Applied, engine.ApplyCanonicalBarUpdate(Update("provisional", 0, "0001"), BarPeriod.Min1));
        Assert.Equal(CanonicalBarApplyResult.AppliedClosed, engine.ApplyCanonicalBarUpdate(Update("closed", 1, "0002"), BarPeriod.Min1));
        Assert.Equal(CanonicalBarApplyResult.IgnoredStale, engine.ApplyCanonicalBarUpdate(Update("closed", 1, "0003"), BarPeriod.Min1));
        Assert.Equal(11.5m, Assert.Single(closed).Close);
        Assert.Empty(reconciliations);

        Assert.Equal(CanonicalBarApplyResult.RejectedInvalid,
            engine.ApplyCanonicalBarUpdate(Update("closed", 1, "0004") with { High = 1 }, BarPeriod.Min1));
        Assert.Equal(["THYAO"], reconciliations);
        Assert.Single(closed);
    }

    /// <summary>
    /// Drives one bar through its revisions: closing gives revision 1, revision 2 is a correction,
    /// and revision 4, which skips 3, is buffered as a gap. Updates for a bar never seen, or with a
    /// BarId already owned by another open time, are buffered for a missing prerequisite. Four
    /// reconciliation requests are expected in all.
    /// </summary>
    [Fact]
    public void Canonical_revisions_order_and_bar_identity_decide_what_the_ring_keeps()
    {
        var engine = new BarEngine();
        var reconciliations = 0;
        engine.ReconciliationRequired += (_, _) => reconciliations++;
        CanonicalBarApplyResult Apply(MarketBarUpdateV2 update) => engine.ApplyCanonicalBarUpdate(update, BarPeriod.Min1);

        Assert.Equal(CanonicalBarApplyResult.Applied, Apply(Update("provisional", 0, "0005")));
        // An older order of the same forming bar is stale.
        Assert.Equal(CanonicalBarApplyResult.IgnoredStale, Apply(Update("provisional", 0, "0004")));
        Assert.Equal(CanonicalBarApplyResult.AppliedClosed, Apply(Update("closed", 1, "0006")));
        Assert.Equal(CanonicalBarApplyResult.AppliedCorrection, Apply(Update("corrected", 2, "0007", close: 11.2)));
        Assert.Equal(CanonicalBarApplyResult.BufferedGap, Apply(Update("corrected", 4, "0008", close: 11.1)));
        // The gap-buffered revision still becomes the ring's newest value, so the bar closes at
        // 11.1 and not at 11.2.
        Assert.Equal(11.1m, engine.PeekBars("THYAO", BarPeriod.Min1, 1)[0].Close);
        // A correction of a bar never seen, and a BarId that another open time owns.
        Assert.Equal(CanonicalBarApplyResult.BufferedMissingPrerequisite, Apply(Update("corrected", 2, "0009", minute: 5)));
        Assert.Equal(CanonicalBarApplyResult.BufferedMissingPrerequisite, Apply(Update("closed", 1, "0010", minute: 7) with { BarId = "bar-0" }));
        Assert.Equal(4, reconciliations);
    }

    /// <summary>
    /// Reads the newest ASELS 1-minute close straight from the StandIn bars endpoint. GetLastPrice
    /// must first return 0 for the lower-case symbol and later return that close.
    /// </summary>
    [Fact]
    public async Task GetLastPrice_seeds_the_price_from_the_last_one_minute_bar()
    {
        await using var backend = await StandIn.StartAsync();
        var services = Services(new HttpClient { BaseAddress = new Uri(backend.BaseUrl) }, out _, out _);
        using var http = new HttpClient();
        var served = await http.GetFromJsonAsync<System.Text.Json.JsonElement>(
            backend.BaseUrl + "/api/v1/market-data/bars?symbol=ASELS&interval=1m&countBack=1");
        var lastClose = served.GetProperty("bars")[0].GetProperty("close").GetDecimal();

        // 0 means no price is known yet; the loop below waits for it to change.
        Assert.Equal(0m, services.GetLastPrice("asels"));
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (services.GetLastPrice("ASELS") == 0m && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.Equal(lastClose, services.GetLastPrice("ASELS"));
    }

    /// <summary>
    /// Signs in with a test lease and builds a hub client whose token factory counts its calls. A
    /// TokenExpiring message must lead to a fresh token and a connected hub again. A
    /// ForceDisconnect message must log the stop and leave the hub disconnected, and disposal must
    /// finish within ten seconds.
    /// </summary>
    [Fact]
    public async Task Hub_reconnects_on_an_expiring_token_and_stops_on_a_forced_disconnect()
    {
        // Both messages stop the connection from inside a hub handler.
        await using var backend = await StandIn.StartAsync();
        var (session, api, leases) = await backend.SignInWithTestLeaseAsync();
        var streamTokens = session.StreamTokens(api);
        var tokens = 0;
        var logger = new RecordingLogger();
        // Interlocked, because the client may call the factory from its own tasks while the test
        // reads the count.
        var hub = new MarketDataHubClient(backend.BaseUrl, ct => { Interlocked.Increment(ref tokens); return streamTokens(ct); },
            leases, new TickCache(), new BarEngine(), new MarketDataSubscriptionManager(logger), logger);
        await hub.ConnectAsync(CancellationToken.None);
        Assert.True(hub.IsConnected);
        // Snapshot taken after the first connect, so only tokens fetched for the reconnect count.
        var tokensBefore = tokens;

        await backend.SendFromHubAsync("TokenExpiring", new { expiresInSeconds = 60 });
        var deadline = DateTime.UtcNow.AddSeconds(10);
        while (!(tokens > tokensBefore && hub.IsConnected) && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.True(tokens > tokensBefore && hub.IsConnected, "taze biletle yeniden bağlanmadı");

        await backend.SendFromHubAsync("ForceDisconnect", "takeover");
        // The log line may appear before the connection has closed, hence the separate poll on
        // IsConnected.
        await logger.WaitForAsync(l => l.Contains("Market-data yetkisi sunucu tarafından durduruldu"));
        deadline = DateTime.UtcNow.AddSeconds(10);
        while (hub.IsConnected && DateTime.UtcNow < deadline) await Task.Delay(50);
        Assert.False(hub.IsConnected);
        // WaitAsync bounds disposal so that a hang fails the test instead of blocking the run.
        await hub.DisposeAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// Symbols are trimmed and upper-cased, an inner space makes TryNormalize fail and an empty
    /// symbol throws. Every BarPeriod survives a round trip through its hub timeframe; Hour4 maps
    /// to 240m and the unknown 3m maps to null. Hour4 counts as live while Daily does not.
    /// </summary>
    [Fact]
    public void Symbols_and_periods_map_to_the_hub_and_back()
    {
        Assert.Equal("THYAO", SymbolPolicy.Normalize(" thyao "));
        Assert.False(SymbolPolicy.TryNormalize("TH YAO", out _));
        Assert.Throws<ArgumentException>(() => SymbolPolicy.Normalize(""));
        foreach (var period in Enum.GetValues<BarPeriod>())
            Assert.Equal(period, SymbolPolicy.FromHubTimeframe(SymbolPolicy.ToHubTimeframe(period)));
        Assert.Equal("240m", SymbolPolicy.ToHubTimeframe(BarPeriod.Hour4));
        Assert.Null(SymbolPolicy.FromHubTimeframe("3m"));
        Assert.True(SymbolPolicy.IsLive(BarPeriod.Hour4));
        Assert.False(SymbolPolicy.IsLive(BarPeriod.Daily));
    }

    /// <summary>
    /// Builds a THYAO 1m update for the bar opening minute minutes after Open, with BarId
    /// bar-{minute}, an EventId from order, OHLC 11/12/10/close and volume 100; only provisional
    /// updates are open. For example, Update("closed", 1, "0002") is a closed revision 1 of bar-0
    /// closing at 11.5.
    /// </summary>
    private static MarketBarUpdateV2 Update(string kind, int revision, string order, double close = 11.5, int minute = 0)
    {
        var open = Open.AddMinutes(minute);
        return new MarketBarUpdateV2
        {
            BarId = "bar-" + minute,
            EventId = $"event-{order}",
            EventKind = kind,
            Symbol = "THYAO",
            Resolution = "1m",
            Time = open.ToUnixTimeSeconds(),
            OpenTimeUtc = open,
            Open = 11,
            High = 12,
            Low = 10,
            Close = close,
            Volume = 100,
            Revision = revision,
            Order = order,
            IsClosed = kind != "provisional"
        };
    }
}
