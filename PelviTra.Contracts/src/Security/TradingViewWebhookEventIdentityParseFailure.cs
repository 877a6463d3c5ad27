/*
 * Records why a TradingView webhook event identity failed to parse, with optional timestamps,
 * tolerance and observed values.
 */
namespace PelviTra.Contracts.Security;

public sealed record TradingViewWebhookEventIdentityParseFailure(
    string Code,
    string SafeDetail,
    long? EventTimestampUnixMilliseconds = null,
    long? ReferenceTimestampUnixMilliseconds = null,
    long? AllowedDifferenceMilliseconds = null,
    string? ObservedSymbol = null,
    string? ObservedSignal = null);
