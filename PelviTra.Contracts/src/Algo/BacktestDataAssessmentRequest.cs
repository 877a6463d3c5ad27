using System.Collections.Immutable;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

/// <summary>Data-free proof scope used before submitting a strategy-backtest job.</summary>
public sealed record BacktestDataAssessmentRequest
{
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// Requests that omit the market assess Bist.
    /// </summary>
    public MarketCode Market { get; init; } = MarketCode.Bist;
    public IReadOnlyList<string> Symbols { get; init; } = Array.Empty<string>();
    public DateOnly StartDate { get; init; }
    public DateOnly EndDate { get; init; }
    public DateTimeOffset DataCutoffUtc { get; init; }
    /// <summary>
    /// Both lists default to empty arrays rather than null. This record validates neither symbols
    /// nor scopes.
    /// </summary>
    public IReadOnlyList<BacktestDataAssessmentScopeRequest> Scopes { get; init; }
        = Array.Empty<BacktestDataAssessmentScopeRequest>();
}

public sealed record BacktestDataAssessmentScopeRequest
{
    public string Timeframe { get; init; } = string.Empty;
    public int RequiredWarmupBars { get; init; }
}

public static class BacktestDataAssessmentProblemCodes
{
    /// <summary>
    /// These strings are the codes callers match on, and IsRequestError and SafeMessage must both
    /// list all three.
    /// </summary>
    public const string InvalidRequest = "canonical-data-assessment-invalid-request";
    public const string TotalBarBudgetExceeded = "canonical-data-assessment-total-bar-budget-exceeded";
    public const string ArchiveTradingDateBudgetExceeded =
        "canonical-data-assessment-archive-trading-date-budget-exceeded";

    /// <summary>
    /// These request-level denials are exact, canonical, and data-free.  A caller can use them as precise
    /// preflight envelopes for this complete request; they never authorize treating other absent data as empty.
    /// </summary>
    public static bool IsRequestError(string code) =>
        code is InvalidRequest or TotalBarBudgetExceeded or ArchiveTradingDateBudgetExceeded;

    /// <summary>
    /// Only the three request codes have a message. Any other code throws instead of getting a
    /// generic message.
    /// </summary>
    public static string SafeMessage(string code) => code switch
    {
        InvalidRequest =>
            "The canonical data assessment request is invalid.",
        TotalBarBudgetExceeded =>
            "The canonical data assessment exceeds the 100,000-bar total proof budget.",
        ArchiveTradingDateBudgetExceeded =>
            "The canonical data assessment exceeds the 64-trading-date archive provenance budget for at least one symbol/timeframe item.",
        _ => throw new ArgumentOutOfRangeException(
            nameof(code), code, "Unknown canonical data assessment request problem code.")
    };
}

/// <summary>
/// Thrown during exact admission when a canonical request cannot be made or its exact proof budget is exceeded.
/// The HTTP API translates this to a request-level 400; internal archive, call-limit, or storage faults do not
/// use this type and must not be mistaken for empty-data proof.
/// </summary>
public sealed class BacktestDataAssessmentRequestException : ArgumentException
{
    /// <summary>
    /// The base constructor runs first. A non-request code throws before Code is set, so every
    /// instance holds one of the three request codes.
    /// </summary>
    public BacktestDataAssessmentRequestException(string code, string message) : base(message)
    {
        if (!BacktestDataAssessmentProblemCodes.IsRequestError(code))
        {
            throw new ArgumentOutOfRangeException(
                nameof(code), code, "Unknown canonical data assessment request problem code.");
        }

        // char.IsControl also rejects newlines and tabs, so a message must be a single printable
        // line.
        if (string.IsNullOrWhiteSpace(message) || message.Length > 2000
            || message.Any(char.IsControl))
        {
            throw new ArgumentException(
                "Assessment request problem messages must contain 1-2000 printable characters.",
                nameof(message));
        }

        Code = code;
    }

    public string Code { get; }
}
