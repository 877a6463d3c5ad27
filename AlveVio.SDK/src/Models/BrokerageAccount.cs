using System;

namespace AlveVio.SDK.Models;

/// <summary>User-owned brokerage account exposed through the restricted SDK contract.</summary>
public sealed class BrokerageAccount
{
    public bool IsDefault { get; init; }

    /// <summary>
    /// This is computed from SessionStatus, ignoring case. Every other status, including the
    /// default "unknown", counts as inactive.
    /// </summary>
    public bool IsSessionActive
        => string.Equals(SessionStatus, "active", StringComparison.OrdinalIgnoreCase);

    public string AccountNumber { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string BrokerageCode { get; init; } = string.Empty;
    public string BrokerageName { get; init; } = string.Empty;
    /// <summary>One of: unknown, uninitialized, preparing, active, passive, dead.</summary>
    public string SessionStatus { get; init; } = "unknown";

    /// <summary>
    /// The Turkish suffix is appended only for the default account and is meant for the console's
    /// display text.
    /// </summary>
    public override string ToString()
        => $"{BrokerageName} {AccountNumber} ({Name}){(IsDefault ? " [varsayılan]" : string.Empty)} oturum: {SessionStatus}";
}
