/*
 * Shared keys for session completeness data: table names, a scope label, a proof version and a
 * partition count, an epoch-and-generation pair, a rule-version builder, and the OHLCV bar shape
 * used for digests.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace PelviTra.Contracts.MarketData;

public readonly record struct MarketSessionCompletenessGeneration(Guid Epoch, long Generation);

public static class MarketSessionCompletenessContract
{
    public const string TableName = "market_session_completeness_v2";
    public const string GenerationTableName = "market_session_completeness_generation_v2";
    public const string BistPayScope = "bist-pay";
    public const string ProofVersion = "pelvitra.barpersistor.session-continuity.v2";
    public const int CanonicalPartitionCount = 8;

    /// <summary>
    /// Joins the trading date as yyyyMMdd with the open and close instants as UTC tick counts, so
    /// equal inputs always give the same string whatever offset they carry.
    /// </summary>
    public static string BuildBistPaySessionRuleVersion(
        DateOnly tradingDate,
        DateTimeOffset sessionOpenUtc,
        DateTimeOffset sessionCloseUtc) =>
        $"bist-pay-rule-v1:{tradingDate:yyyyMMdd}:{sessionOpenUtc.ToUniversalTime().UtcTicks}:{sessionCloseUtc.ToUniversalTime().UtcTicks}";
}

public sealed record OhlcvDigestBar(
    DateTimeOffset TimestampUtc,
    decimal Open,
    decimal High,
    decimal Low,
    decimal Close,
    decimal Volume);
