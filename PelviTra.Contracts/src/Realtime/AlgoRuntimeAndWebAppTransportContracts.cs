/*
 * Defines versioned, immutable records that carry one strategy evaluation for a closed bar from
 * the runtime to the web application, with the delivery record wrapping a result under a customer
 * id. A static policy class also validates and trims identifiers for console accounts.
 */
namespace PelviTra.Contracts.Realtime;

/// <summary>
/// Immutable result produced by the runtime after evaluating a strategy
/// against a closed bar.
/// </summary>
public sealed record AlgoSignalResultV1
{
    /// <summary>
    /// SchemaVersion defaults to this constant, so a record created without setting it is stamped
    /// as version 1.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string MatchId { get; init; } = string.Empty;
    public string StrategyRef { get; init; } = string.Empty;
    public string StrategyId { get; init; } = string.Empty;
    public int DefinitionVersion { get; init; }
    public string PlanHash { get; init; } = string.Empty;

    public string Market { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string Timeframe { get; init; } = string.Empty;
    public string BarId { get; init; } = string.Empty;
    public int BarRevision { get; init; }

    public bool IsMatch { get; init; }
    public bool PreviousIsMatch { get; init; }
    public string Transition { get; init; } = string.Empty;
    public string SignalDirection { get; init; } = string.Empty;
    public string NotificationPolicy { get; init; } = string.Empty;
    public bool NotificationEligible { get; init; }

    /// <summary>
    /// Defaults to an empty dictionary, so a result built without values exposes an empty map
    /// rather than null.
    /// </summary>
    public IReadOnlyDictionary<string, decimal?> EvaluatedValues { get; init; }
        = new Dictionary<string, decimal?>();
    public DateTimeOffset EvaluatedAtUtc { get; init; }
    public DateTimeOffset ReceivedAtUtc { get; init; }
    public string RuntimeVersion { get; init; } = string.Empty;
    public string SourceEventId { get; init; } = string.Empty;
}

/// <summary>
/// Customer-scoped signal delivery contract sent from the runtime to the
/// web application.
/// </summary>
public sealed record WebAppSignalDeliveryV1
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string CustomerId { get; init; } = string.Empty;
    /// <summary>
    /// Defaults to a new empty result, so a delivery created without a Result still holds a
    /// non-null record.
    /// </summary>
    public AlgoSignalResultV1 Result { get; init; } = new();
}

public static class ConsoleAccountSubscriptionPolicy
{
    public const int MaximumAccounts = 32;

    private const int MaximumIdentifierLength = 64;

    public static bool TryNormalizeIdentifier(string value, out string normalized)
    {
        var trimmed = value.AsSpan().Trim();
        // Set before any check so that every false return leaves normalized empty.
        normalized = string.Empty;

        // The length test runs first, so trimmed[0] is only read when at least one character
        // exists; empty or all-whitespace input fails here.
        if (trimmed.Length is 0 or > MaximumIdentifierLength ||
            !char.IsAsciiLetterOrDigit(trimmed[0]))
        {
            return false;
        }

        // The first character was already checked, so only the rest may also be '-', '.' or '_';
        // for example "  ab-1 " passes as "ab-1", while "-ab" fails.
        foreach (var character in trimmed[1..])
        {
            if (!(char.IsAsciiLetterOrDigit(character) ||
                  character is '-' or '.' or '_'))
            {
                return false;
            }
        }

        // Only surrounding whitespace is removed; letter case is kept as given.
        normalized = trimmed.ToString();
        return true;
    }
}
