/*
 * Checks the contract helpers that sign, verify, parse or deduplicate inputs, plus a few request
 * rules. Most cases build a value with one helper and check it with its counterpart, then change
 * one input at a time and expect failure, so each assertion pins one covered field. The
 * class-level key and clock keep every MAC and age check deterministic. Key serves as the gateway
 * secret, the URL-token key and the delivery-signing key.
 */
using System.ComponentModel.DataAnnotations;
using System.Security.Cryptography;
using System.Text;
using PelviTra.Contracts.Algo;
using PelviTra.Contracts.Dtos;
using PelviTra.Contracts.Identity;
using PelviTra.Contracts.MarketData;
using PelviTra.Contracts.Orders;
using PelviTra.Contracts.Primitives;
using PelviTra.Contracts.Realtime;
using PelviTra.Contracts.Reports;
using PelviTra.Contracts.Security;
using static PelviTra.Contracts.Security.TradingViewWebhookSecurityProtocol;

namespace PelviTra.Tests.Contracts;

public class SecurityAndAlgoTests
{
    /// <summary>
    /// Thirty-two bytes counting up from 1. The gateway proof rejects its 16-byte prefix, so the
    /// tests rely on this full length being accepted.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    /// <summary>
    /// Fixed clock in Unix milliseconds, passed explicitly to the event parser so age checks never
    /// depend on when the run happens.
    /// </summary>
    private static readonly long Now = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero).ToUnixTimeMilliseconds();

    [Fact]
    public void Gateway_proof_is_a_timestamped_HMAC_of_the_token()
    {
        // A blank setting yields no proof, while a key that decodes to only 16 bytes throws.
        // Configuration may be absent but not short.
        Assert.Null(ConsoleMarketDataGatewayProof.FromConfiguration(" "));
        Assert.Throws<InvalidOperationException>(() => ConsoleMarketDataGatewayProof.FromConfiguration(Convert.ToBase64String(Key[..16])));
        var proof = ConsoleMarketDataGatewayProof.FromConfiguration(Convert.ToBase64String(Key))!;
        var now = DateTimeOffset.FromUnixTimeSeconds(1_772_000_000);
        // Recomputes the proof independently. The MAC input is a fixed version label, the Unix
        // seconds and the token, joined by newlines. The result is those seconds, a dot, then the
        // base64 MAC.
        var expected = HMACSHA256.HashData(Key, Encoding.UTF8.GetBytes("console-market-data-v1\n1772000000\ntoken"));
        Assert.Equal("1772000000." + Convert.ToBase64String(expected), proof.Create("token", now));
        Assert.NotEqual(proof.Create("token", now), proof.Create("token2", now));
    }

    [Fact]
    public void Url_token_validates_with_its_key_and_fails_when_tampered_or_keyed_otherwise()
    {
        var token = CreateUrlToken("k1", "route-1", "DEMO", "webhook-guid-0001", Key);
        Assert.StartsWith("v2.", token);
        var keys = new Dictionary<string, byte[]> { ["k1"] = Key };
        Assert.True(TryValidateUrlToken(token, keys, out var payload));
        // The decoded payload holds version 2, the four values given at creation and two zero
        // fields. It also holds the first 32 characters of the route key derived from the webhook
        // id.
        Assert.Equal(new TradingViewUrlTokenV2(2, "k1", "route-1", "DEMO", "webhook-guid-0001", 0, 0, CreateWebhookRouteKey("webhook-guid-0001")[..32]), payload);

        var parts = token.Split('.');
        // Swaps the first character of the last dot-separated segment for another base64
        // character. The token keeps its shape, but its content no longer matches.
        var flipped = parts[2][0] == 'A' ? 'B' + parts[2][1..] : 'A' + parts[2][1..];
        Assert.False(TryValidateUrlToken($"{parts[0]}.{parts[1]}.{flipped}", keys, out _));
        // A different key under the same id fails, and an empty key set fails. The key is found by
        // the token's key id, with no fallback.
        Assert.False(TryValidateUrlToken(token, new Dictionary<string, byte[]> { ["k1"] = Key.Reverse().ToArray() }, out _));
        Assert.False(TryValidateUrlToken(token, new Dictionary<string, byte[]>(), out _));
        // A key id containing a space is refused when the token is built, instead of producing a
        // token.
        Assert.Throws<ArgumentException>(() => CreateUrlToken("k 1", "route-1", "DEMO", "webhook-guid-0001", Key));
    }

    [Fact]
    public void Event_identity_parses_signals_and_keys_deduplicate_them()
    {
        var body = Encoding.UTF8.GetBytes("""{"eventId":"e-1","symbol":"thyao","signal":" BUY ","eventTimeUtc":"2026-03-02T11:59:00Z","extra":1}""");
        // Parsed against Now, the symbol comes back uppercased and the signal trimmed and
        // lowercased. The unknown extra field is ignored, and the event time becomes Now minus 60
        // 000 ms.
        Assert.True(TryParseEventIdentity(body, Now, out var identity));
        Assert.Equal(new TradingViewWebhookEventIdentity("e-1", Now - 60_000, "THYAO", "buy"), identity);

        // Local helper that parses a failing body and returns only the failure code, so each case
        // below names the exact rule it breaks.
        string Failure(string json)
        {
            Assert.False(TryParseEventIdentity(Encoding.UTF8.GetBytes(json), Now, out _, out var failure));
            return failure!.Code;
        }
        // A repeated key is refused instead of letting the last one win, and an event time is
        // required. Only some signals are accepted, and an event a day older than Now is too old.
        // An unsupported time field gets its own code, and so does malformed JSON.
        Assert.Equal("duplicate_symbol", Failure("""{"symbol":"A","symbol":"B"}"""));
        Assert.Equal("missing_event_time", Failure("""{"symbol":"A","signal":"buy"}"""));
        Assert.Equal("invalid_signal", Failure("""{"symbol":"A","signal":"hold","eventTimeUtc":"2026-03-02T12:00:00Z"}"""));
        Assert.Equal("event_time_too_old", Failure("""{"symbol":"A","signal":"buy","eventTimeUtc":"2026-03-01T11:00:00Z"}"""));
        Assert.Equal("unsupported_event_time_field", Failure("""{"tsUnix":1}"""));
        Assert.Equal("invalid_json", Failure("{"));

        // The body hash is the uppercase hex SHA-256 of the raw bytes, and the route key ignores
        // case in the webhook id.
        Assert.Equal(ComputeBodyHashHex(body), Convert.ToHexString(SHA256.HashData(body)));
        Assert.Equal(CreateWebhookRouteKey("Webhook-Guid-1"), CreateWebhookRouteKey("webhook-guid-1"));
        var delivery = CreateExternalDeliveryId("token-id-0000000001", "webhook-guid-1", ComputeBodyHashHex(body));
        // A delivery id is a prefix plus 48 uppercase hex characters. A lowercase body hash yields
        // the same id, so callers may pass either case.
        Assert.Matches("^tvd-[0-9A-F]{48}$", delivery);
        Assert.Equal(delivery, CreateExternalDeliveryId("token-id-0000000001", "webhook-guid-1", ComputeBodyHashHex(body).ToLowerInvariant()));
        var semantic = CreateSemanticEventKey("webhook-guid-1", identity!);
        Assert.StartsWith("tve-", semantic);
        // The semantic key is built from the parsed identity. The same event with another signal
        // therefore counts as a different event.
        Assert.NotEqual(semantic, CreateSemanticEventKey("webhook-guid-1", identity! with { Signal = "sell" }));
    }

    [Fact]
    public void Delivery_signature_verifies_and_fails_when_any_signed_field_changes()
    {
        var bodyHash = ComputeBodyHashHex("{}"u8);
        const string nonce = "nonce-0000000000001";
        const string delivery = "tvd-0000000000000001";
        // The canonical request holds, one per line: version, key id, route, Unix seconds, nonce,
        // method, path with query, body hash and delivery id. Method and hash are uppercased, so a
        // lowercase caller signs the same string.
        Assert.Equal($"v2\nk1\nroute-1\n1700000000\n{nonce}\nPOST\n/signals?x=1\n{bodyHash}\n{delivery}",
            BuildDeliveryCanonicalRequest("k1", "route-1", 1700000000, nonce, "post", "/signals?x=1", bodyHash.ToLowerInvariant(), delivery));
        var signature = CreateDeliverySignature(Key, "k1", "route-1", 1700000000, nonce, "POST", "/signals?x=1", bodyHash, delivery);

        Assert.True(VerifyDeliverySignature(Key, "k1", "route-1", 1700000000, nonce, "POST", "/signals?x=1", bodyHash, delivery, signature));
        // Each failing case alters one signed field: the timestamp by one second, the query
        // string, and a different, shorter nonce.
        Assert.False(VerifyDeliverySignature(Key, "k1", "route-1", 1700000001, nonce, "POST", "/signals?x=1", bodyHash, delivery, signature));
        Assert.False(VerifyDeliverySignature(Key, "k1", "route-1", 1700000000, nonce, "POST", "/signals?x=2", bodyHash, delivery, signature));
        Assert.False(VerifyDeliverySignature(Key, "k1", "route-1", 1700000000, "short", "POST", "/signals?x=1", bodyHash, delivery, signature));
        // A path without a leading slash throws instead of being signed.
        Assert.Throws<ArgumentException>(() => BuildDeliveryCanonicalRequest("k1", "route-1", 1, nonce, "POST", "signals", bodyHash, delivery));
    }

    [Fact]
    public void Realtime_signal_parser_reads_aliases_leniently()
    {
        var received = new DateTimeOffset(2026, 3, 2, 12, 0, 0, TimeSpan.Zero);
        // Field names match regardless of case and through aliases: Ticker, ACTION, close, qty,
        // time and strategy_name. The price is read from a string and time is Unix seconds. The
        // control character and trailing space are stripped from the signal name.
        var parsed = TradingViewRealtimeSignalParser.Parse("""{"Ticker":"THYAO","ACTION":"Buy","close":"312.5","qty":3,"time":1772452800,"strategy_name":"rsi\u0007 "}""", received);
        Assert.Equal(("THYAO", "buy", 312.5m, 3m, "rsi", "parsed"), (parsed.Symbol, parsed.Signal, parsed.Price, parsed.Quantity, parsed.SignalName, parsed.ParseStatus));
        Assert.Equal(DateTimeOffset.FromUnixTimeSeconds(1772452800), parsed.SignalTimestampUtc);
        // A body with only a symbol is partial. A body that is not an object is invalid and falls
        // back to the receive time as its timestamp.
        Assert.Equal("partial", TradingViewRealtimeSignalParser.Parse("""{"symbol":"THYAO"}""", received).ParseStatus);
        var invalid = TradingViewRealtimeSignalParser.Parse("[1]", received);
        Assert.Equal(("invalid", received), (invalid.ParseStatus, invalid.SignalTimestampUtc));
    }

    [Fact]
    public void Console_account_identifiers_are_trimmed_and_restricted()
    {
        // Identifiers are trimmed first. A leading hyphen, an inner space or 65 characters fail,
        // and on failure the output becomes empty instead of keeping the input.
        Assert.True(ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier(" acct-01 ", out var normalized));
        Assert.Equal("acct-01", normalized);
        Assert.False(ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier("-a", out normalized));
        Assert.Equal(string.Empty, normalized);
        Assert.False(ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier("a b", out _));
        Assert.False(ConsoleAccountSubscriptionPolicy.TryNormalizeIdentifier(new string('a', 65), out _));
    }

    [Fact]
    public void Replay_signature_verifies_and_fails_when_tampered()
    {
        // Thirty-two characters is the shortest secret shown to work: 31 fails the entropy check,
        // and a short secret makes Create throw.
        var secret = new string('s', 32);
        var signature = ReconciliationReplaySignature.Create(secret, "bar.closed", "e1", "{}"u8);
        Assert.True(ReconciliationReplaySignature.Verify(secret, "bar.closed", "e1", "{}"u8, signature));
        // Verification also accepts the signature in lowercase hex. Changing the event id or the
        // payload bytes breaks it.
        Assert.True(ReconciliationReplaySignature.Verify(secret, "bar.closed", "e1", "{}"u8, signature.ToLowerInvariant()));
        Assert.False(ReconciliationReplaySignature.Verify(secret, "bar.closed", "e2", "{}"u8, signature));
        Assert.False(ReconciliationReplaySignature.Verify(secret, "bar.closed", "e1", "[]"u8, signature));
        Assert.False(ReconciliationReplaySignature.HasSufficientEntropyBudget(new string('s', 31)));
        Assert.Throws<ArgumentException>(() => ReconciliationReplaySignature.Create("short", "bar.closed", "e1", "{}"u8));
    }

    [Fact]
    public void Saved_scan_catch_up_ids_are_deterministic_and_a_consistent_command_validates()
    {
        var open = new DateTimeOffset(2026, 3, 2, 7, 0, 0, TimeSpan.Zero);
        var strategyRef = DeterministicId.ForStrategyReference("owner", "strategy");
        var target = new SavedScanTargetSnapshotV1
        {
            OwnerId = "owner", StrategyId = "strategy", StrategyRef = strategyRef, DefinitionVersion = 1, PlanHash = "PLAN",
            Market = MarketCode.Bist, Timeframe = Timeframe.OneDay, UniverseKind = UniverseKind.Symbols, Symbols = ["GARAN", "THYAO"],
            EffectiveFromUtc = open.AddDays(-1)
        };
        // The scope id is computed from the target and stored back into it, so the command below
        // starts consistent.
        target = target with { ScopeId = SavedScanCatchUpContract.CreateScopeId(target) };
        // Recomputing from raw parts gives the same scope id. The case of the strategy ref and
        // plan hash does not matter, nor do the order, case or duplicates of the symbols.
        Assert.Equal(target.ScopeId, SavedScanCatchUpContract.CreateScopeId(strategyRef.ToLowerInvariant(), 1, "plan", MarketCode.Bist,
            Timeframe.OneDay, UniverseKind.Symbols, null, null, ["thyao", "GARAN", "garan"]));
        var bar = new MarketBar
        {
            BarId = "bar-1", Market = MarketCode.Bist, Symbol = "THYAO", Timeframe = Timeframe.OneDay, OpenTimeUtc = open, CloseTimeUtc = open.AddHours(8),
            CalendarVersion = "c", BarEngineVersion = "e"
        };
        // Run and command ids are derived from the strategy ref, version, plan hash and bar. A
        // command only validates when its ids match these inputs.
        var runId = SavedScanCatchUpContract.CreateRunId(strategyRef, 1, "PLAN", bar);
        var command = new SavedScanCatchUpRequestedV1 { Target = target, Bar = bar, RunId = runId, CommandId = SavedScanCatchUpContract.CreateCommandId(runId, bar) };
        SavedScanCatchUpContract.Validate(command);

        // Each rejection breaks one rule: a bar symbol outside the target, an unknown market, or a
        // command id not derived from the run. The last one lists the same symbols in a different
        // order than the target was built with.
        Assert.Throws<InvalidDataException>(() => SavedScanCatchUpContract.Validate(command with { Bar = bar with { Symbol = "ASELS" } }));
        Assert.Throws<InvalidDataException>(() => SavedScanCatchUpContract.Validate(command with { Target = target with { Market = MarketCode.Unknown } }));
        Assert.Throws<InvalidDataException>(() => SavedScanCatchUpContract.Validate(command with { CommandId = "x" }));
        Assert.Throws<InvalidDataException>(() => SavedScanCatchUpContract.Validate(command with { Target = target with { Symbols = ["THYAO", "GARAN"] } }));
    }

    [Fact]
    public void Data_assessment_problem_codes_and_their_exception()
    {
        // The budget-exceeded code counts as a request error and has a fixed message naming the
        // bar limit. An unknown code throws instead of getting a generic message.
        Assert.True(BacktestDataAssessmentProblemCodes.IsRequestError(BacktestDataAssessmentProblemCodes.TotalBarBudgetExceeded));
        Assert.Contains("100,000-bar", BacktestDataAssessmentProblemCodes.SafeMessage(BacktestDataAssessmentProblemCodes.TotalBarBudgetExceeded));
        Assert.Throws<ArgumentOutOfRangeException>(() => BacktestDataAssessmentProblemCodes.SafeMessage("other"));
        var exception = new BacktestDataAssessmentRequestException(BacktestDataAssessmentProblemCodes.InvalidRequest, "bad");
        Assert.Equal(BacktestDataAssessmentProblemCodes.InvalidRequest, exception.Code);
        // The exception refuses a multi-line detail, and an unknown code, at construction. Every
        // instance carries a known code and a one-line message.
        Assert.Throws<ArgumentException>(() => new BacktestDataAssessmentRequestException(BacktestDataAssessmentProblemCodes.InvalidRequest, "two\nlines"));
        Assert.Throws<ArgumentOutOfRangeException>(() => new BacktestDataAssessmentRequestException("other", "bad"));
    }

    [Fact]
    public void Reconciliation_pilot_gate_fails_closed()
    {
        // Null, unrecognised text and "True" all keep the restriction, and only "false" lifts it.
        // The email check trims and ignores case.
        Assert.True(PositionReconciliationPilot.IsRestricted(null));
        Assert.True(PositionReconciliationPilot.IsRestricted("maybe"));
        Assert.True(PositionReconciliationPilot.IsRestricted("True"));
        Assert.False(PositionReconciliationPilot.IsRestricted("false"));
        Assert.True(PositionReconciliationPilot.MatchesEmail(" Pilot.User@example.com "));
        Assert.False(PositionReconciliationPilot.MatchesEmail("other@example.com"));
    }

    [Fact]
    public void Order_ledger_query_accepts_its_defaults_and_refuses_each_bad_field()
    {
        // The defaults form a valid query. Each later case breaks one field: a page size over 100,
        // a capitalised side, a search over 100 characters, or an unknown cache mode.
        var query = new DailyOrderLedgerQuery();
        Assert.True(query.IsValid());
        Assert.False((query with { PageSize = 101 }).IsValid());
        Assert.False((query with { Side = "Buy" }).IsValid());
        Assert.False((query with { Search = new string('x', 101) }).IsValid());
        Assert.False((query with { CacheMode = "always" }).IsValid());
        // Sorting by executed price ascending with the refresh cache mode is an accepted
        // combination.
        Assert.True((query with { SortBy = "executedPrice", SortDir = "asc", CacheMode = DailyOrderLedgerQuery.CacheModeRefresh }).IsValid());
    }

    [Fact]
    public void Records_whose_constructors_or_defaults_carry_behaviour()
    {
        var item = new MarketDataDailyOhlcItem("THYAO", 1, 2, 1, 2, 10, 1, new DateOnly(2026, 3, 2), DateTime.UtcNow);
        // Omitted trailing arguments default to not final with source unknown. Both values survive
        // a JSON round trip when set.
        Assert.Equal((false, "unknown"), (item.IsFinal, item.Source));
        var json = System.Text.Json.JsonSerializer.Serialize(item with { IsFinal = true, Source = "feed" });
        Assert.Equal((true, "feed"), (System.Text.Json.JsonSerializer.Deserialize<MarketDataDailyOhlcItem>(json)!.IsFinal, System.Text.Json.JsonSerializer.Deserialize<MarketDataDailyOhlcItem>(json)!.Source));

        var summary = new DailyOrderLedgerSummary(0, 0, 0, 0, 0, 0, 0, 0, 0, new DateTime(2026, 3, 2, 15, 30, 0), 0, 0, 0, 0);
        var statistics = new DailyOrderReportStatistics(0, 0, 0, 0, 0, 0, 0, "", 0, "", 0, [], []);
        // The snapshot's report date is the date part of the summary's timestamp, with the time of
        // day dropped.
        Assert.Equal(new DateTime(2026, 3, 2), new DailyOrderLedgerSnapshot(summary, [], statistics, false).ReportDate);

        // Runs data-annotation validation over all properties. A one-character reject code fails
        // and two characters pass.
        static bool Valid(RejectSet56OrderRequest request) => Validator.TryValidateObject(request, new ValidationContext(request), [], true);
        Assert.False(Valid(new RejectSet56OrderRequest { RejectCode = "X" }));
        Assert.True(Valid(new RejectSet56OrderRequest { RejectCode = "XY" }));

        var descriptor = new TradeCriterionCatalogDescriptor
        {
            Key = "rsi", Version = 1, Name = "RSI", Description = "d", Icon = "i",
            Parameters = [new TradeCriterionParameterDescriptor { Key = "period", Name = "Periyot", Type = "int", DefaultValue = "14" }]
        };
        // With the shared serializer options, the descriptor's properties come out in camel case,
        // including the nested parameter entries.
        Assert.Contains("\"parameters\":[{\"key\":\"period\"", System.Text.Json.JsonSerializer.Serialize(descriptor, PelviTra.Contracts.Json.PelviTraJson.Default));
    }
}
