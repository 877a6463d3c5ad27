/*
 * Builds repeatable identifiers for ticks, bars, bar revisions, strategy plans, matches and
 * signals by hashing their natural-key parts with SHA-256. Nearly every public method checks and
 * normalizes its inputs, then passes a scope and ordered strings to Create. Create length-prefixes
 * each part through Append and returns the scope followed by lowercase hex. ForStrategyReference
 * is the one exception: it joins two trimmed values with a pipe and returns uppercase hex with no
 * scope prefix. Because no state is kept, equal inputs always give equal ids in any process.
 */
using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using PelviTra.Contracts.Algo;
using PelviTra.Contracts.Events;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Identity;

/// <summary>
/// Collision-safe deterministic identifiers.
///
/// Composite natural keys are length-prefixed before hashing. For example,
/// <c>AAPL::PT1M::100</c> and <c>AAPL::PT1M::10::0</c> have the same total
/// text length but cannot hash as the same input. This prevents key tuples
/// such as <c>("customer::plan","match")</c> and
/// <c>("customer","plan::match")</c> from colliding.
/// </summary>
public static class DeterministicId
{
    /// <summary>
    /// Produces "scope:" plus 64 lowercase hex characters, since SHA-256 yields 32 bytes. The
    /// normalized scope is also hashed, so equal components under different scopes give different
    /// ids.
    /// </summary>
    public static string Create(string scope, params string[] components)
    {
        if (string.IsNullOrWhiteSpace(scope))
        {
            throw new ArgumentException("scope required", nameof(scope));
        }

        StringBuilder builder = new();
        // The scope is framed like any other part, so Create("bar", "AAPL") hashes the text
        // "3:bar4:AAPL".
        Append(builder, scope.Trim().ToLowerInvariant());
        foreach (string component in components)
        {
            // Components are added in argument order, so swapping two arguments changes the id.
            Append(builder, component);
        }

        byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(builder.ToString()));
        return $"{scope.Trim().ToLowerInvariant()}:{Convert.ToHexStringLower(hash)}";
    }

    /// <summary>
    /// Deterministic exchange event identifier. Source-native sequence or
    /// trade id must be supplied whenever the provider exposes one. In the
    /// absence of provider sequence metadata, <paramref name="fallbackDiscriminator"/>
    /// MUST be a durable canonical tick hash, never runtime age or process order.
    /// </summary>
    public static string ForTick(
        string source,
        MarketCode market,
        string symbol,
        DateTimeOffset eventTimeUtc,
        decimal price,
        decimal volumeValue,
        VolumeKind volumeKind,
        string? providerSequence,
        string? fallbackDiscriminator = null)
    {
        if (string.IsNullOrWhiteSpace(source))
        {
            throw new ArgumentException("source required", nameof(source));
        }

        if (string.IsNullOrWhiteSpace(symbol))
        {
            throw new ArgumentException("symbol required", nameof(symbol));
        }

        if (string.IsNullOrWhiteSpace(providerSequence) && string.IsNullOrWhiteSpace(fallbackDiscriminator))
        {
            throw new ArgumentException(
                "providerSequence or fallbackDiscriminator is required for collision-safe tick identity.",
                nameof(providerSequence));
        }

        // Null and empty parts hash differently: a null providerSequence becomes "-1:", while a
        // whitespace-only one trims to "" and becomes "0:". The event time is taken as UTC ticks,
        // so equal instants given with different offsets yield the same id.
        return Create(
            "tick",
            source.Trim().ToLowerInvariant(),
            ((int)market).ToString(CultureInfo.InvariantCulture),
            symbol.Trim().ToUpperInvariant(),
            eventTimeUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            price.ToString("G29", CultureInfo.InvariantCulture),
            volumeValue.ToString("G29", CultureInfo.InvariantCulture),
            ((int)volumeKind).ToString(CultureInfo.InvariantCulture),
            providerSequence?.Trim(),
            fallbackDiscriminator?.Trim());
    }

    /// <summary>
    /// Deterministic bar key for the logical market/symbol/timeframe/open
    /// coordinate. It intentionally excludes revision.
    /// </summary>
    public static string ForBarKey(
        MarketCode market,
        string symbol,
        Timeframe timeframe,
        DateTimeOffset openTimeUtc)
    {
        // Revision is left out, so every revision of one bar shares this key.
        ValidateBarIdentityArguments(symbol, timeframe);
        return Create(
            "bar",
            ((int)market).ToString(CultureInfo.InvariantCulture),
            symbol.Trim().ToUpperInvariant(),
            timeframe.Code,
            openTimeUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
    }

    /// <summary>Deterministic immutable bar-revision event id.</summary>
    public static string ForBarRevision(
        MarketCode market,
        string symbol,
        Timeframe timeframe,
        DateTimeOffset openTimeUtc,
        int revision)
    {
        ValidateBarIdentityArguments(symbol, timeframe);
        // Revisions start at 1. The "bar-revision" scope keeps these ids apart from ForBarKey ids
        // built from the same coordinates.
        if (revision <= 0) throw new ArgumentOutOfRangeException(nameof(revision));
        return Create(
            "bar-revision",
            ((int)market).ToString(CultureInfo.InvariantCulture),
            symbol.Trim().ToUpperInvariant(),
            timeframe.Code,
            openTimeUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture),
            revision.ToString(CultureInfo.InvariantCulture));
    }

    public static string ForStrategyPlan(string canonicalDefinitionJson)
    {
        if (string.IsNullOrWhiteSpace(canonicalDefinitionJson))
        {
            throw new ArgumentException("canonicalDefinitionJson required", nameof(canonicalDefinitionJson));
        }

        // The JSON text is hashed exactly as given, without trimming, so any change in whitespace
        // or key order gives a different plan id.
        return Create("plan", canonicalDefinitionJson);
    }

    /// <summary>
    /// Stable uppercase hex identifier for a customer/strategy pair, built by
    /// hashing the trimmed components joined with a separator.
    /// </summary>
    public static string ForStrategyReference(string customerId, string strategyId)
    {
        const char separator = '|';
        // Both values are trimmed by Require before being joined with '|', so " a" and "a" map to
        // the same reference.
        string scope = string.Join(
            separator,
            Require(customerId, nameof(customerId)),
            Require(strategyId, nameof(strategyId)));
        // Returns uppercase hex, unlike the lowercase, scope-prefixed output of Create.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope)));
    }

    /// <summary>
    /// Matches are scoped by customer and immutable plan revision. Repeated
    /// detection of the same closed-bar revision therefore yields the same id.
    /// </summary>
    public static string ForStrategyMatch(
        string customerId,
        string strategyId,
        string planHash,
        int definitionVersion,
        MarketCode market,
        string symbol,
        string barId,
        int barRevision)
    {
        if (barRevision <= 0) throw new ArgumentOutOfRangeException(nameof(barRevision));
        if (definitionVersion <= 0) throw new ArgumentOutOfRangeException(nameof(definitionVersion));
        // Only customerId is lowercased and only symbol is uppercased. The strategy id, plan hash
        // and bar id are only trimmed, so a difference in their case yields a different match id.
        return Create(
            "match",
            Require(customerId, nameof(customerId)).ToLowerInvariant(),
            Require(strategyId, nameof(strategyId)),
            Require(planHash, nameof(planHash)),
            definitionVersion.ToString(CultureInfo.InvariantCulture),
            ((int)market).ToString(CultureInfo.InvariantCulture),
            Require(symbol, nameof(symbol)).ToUpperInvariant(),
            Require(barId, nameof(barId)),
            barRevision.ToString(CultureInfo.InvariantCulture));
    }

    public static string ForSignal(
        string matchId,
        string subscriptionId,
        StrategySignalDirection direction,
        SignalPurpose purpose)
    {
        // Enums are hashed by numeric value, so renaming a member keeps existing ids, but
        // renumbering one changes them.
        return Create(
            "signal",
            Require(matchId, nameof(matchId)),
            Require(subscriptionId, nameof(subscriptionId)),
            ((int)direction).ToString(CultureInfo.InvariantCulture),
            ((int)purpose).ToString(CultureInfo.InvariantCulture));
    }

    private static void ValidateBarIdentityArguments(string symbol, Timeframe timeframe)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            throw new ArgumentException("symbol required", nameof(symbol));
        }

        // Rejects a timeframe whose IsEmpty is true, so its Code never adds a blank part to a bar
        // identity.
        if (timeframe.IsEmpty)
        {
            throw new ArgumentException("timeframe required", nameof(timeframe));
        }
    }

    /// <summary>
    /// Rejects null, empty and whitespace-only values, and returns the trimmed value for hashing.
    /// </summary>
    private static string Require(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException($"{parameterName} required", parameterName);
        }

        return value.Trim();
    }

    /// <summary>
    /// Writes the decimal length, a colon, then the text. For example "AAPL" becomes "4:AAPL", and
    /// a null becomes "-1:" so it can't be confused with an empty string's "0:".
    /// </summary>
    private static void Append(StringBuilder target, string? value)
    {
        if (value is null)
        {
            target.Append("-1:");
            return;
        }

        // Length is counted in UTF-16 chars, not in the UTF-8 bytes hashed later. The framing
        // stays unambiguous because the reader uses the same count.
        target.Append(value.Length.ToString(CultureInfo.InvariantCulture));
        target.Append(':');
        target.Append(value);
    }
}
