namespace PelviTra.Contracts.Security;

/// <summary>
/// The signed payload of a TradingView URL token. It is serialised in declaration order, so the
/// order of the members fixes the token bytes.
/// </summary>
public sealed record TradingViewUrlTokenV2(
    int Version,
    string KeyId,
    string RouteId,
    string BrokerageCode,
    string WebhookGuid,
    long IssuedAtUnixSeconds,
    long ExpiresAtUnixSeconds,
    string TokenId);
