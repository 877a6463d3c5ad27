/*
 * Builds and checks the identifiers of a saved-scan catch-up command, which pairs a snapshot of a
 * saved scan's target with one finalized market bar. Scope, run and command ids each come from
 * DeterministicId.Create over a fixed prefix and normalized parts, so equal inputs give equal ids.
 * Validate rejects incomplete commands, then recomputes all three ids from the command's own data
 * and requires them to equal the ones it carries, so producers must build ids with these same
 * methods.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using PelviTra.Contracts.Dtos;
using PelviTra.Contracts.Identity;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Algo;

public static class SavedScanCatchUpContract
{
    /// <summary>
    /// Upper bound on the symbol count after normalization; Validate also rejects a count of zero.
    /// </summary>
    public const int MaximumSymbolCount = 10_000;
    public const string Exchange = "algorithm.saved-scan-catch-up.v1";
    public const string RoutingKey = "saved-scan.catch-up.requested.v1";
    public const string ConsumerQueue = "indicatorengine.saved-scan-catch-up.v1";

    /// <summary>
    /// Reads every scope part from the target, which lets Validate recompute the stored ScopeId
    /// from the same snapshot.
    /// </summary>
    public static string CreateScopeId(SavedScanTargetSnapshotV1 target)
    {
        ArgumentNullException.ThrowIfNull(target);
        return CreateScopeId(
            target.StrategyRef,
            target.DefinitionVersion,
            target.PlanHash,
            target.Market,
            target.Timeframe,
            target.UniverseKind,
            target.UniverseReferenceId,
            target.UniverseReferenceVersion,
            target.Symbols);
    }

    public static string CreateScopeId(
        string strategyRef,
        int definitionVersion,
        string planHash,
        MarketCode market,
        Timeframe timeframe,
        UniverseKind universeKind,
        string? referenceId,
        string? referenceVersion,
        IReadOnlyList<string> symbols)
    {
        ArgumentNullException.ThrowIfNull(symbols);
        // Case and surrounding whitespace do not change the id, since strategyRef, planHash and
        // symbols are trimmed and uppercased, and symbols are also de-duplicated and sorted:
        // ["msft","AAPL"] and ["aapl","MSFT","MSFT"] both join to "AAPL,MSFT". Enums enter as
        // their integer values, so renumbering a member changes every id.
        return DeterministicId.Create(
            "saved-scan-scope",
            Require(strategyRef, nameof(strategyRef)).ToUpperInvariant(),
            definitionVersion.ToString(CultureInfo.InvariantCulture),
            Require(planHash, nameof(planHash)).ToUpperInvariant(),
            ((int)market).ToString(CultureInfo.InvariantCulture),
            timeframe.Code,
            ((int)universeKind).ToString(CultureInfo.InvariantCulture),
            referenceId?.Trim(),
            referenceVersion?.Trim(),
            string.Join(",", NormalizeSymbols(symbols)));
    }

    public static string CreateRunId(
        string strategyRef,
        int definitionVersion,
        string planHash,
        MarketBar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        // The close time becomes UTC ticks, so one instant written with different offsets gives
        // the same run id; bar id and revision are not parts, so all revisions of a bar share one
        // run.
        return DeterministicId.Create(
            "saved-scan-run",
            Require(strategyRef, nameof(strategyRef)).ToUpperInvariant(),
            definitionVersion.ToString(CultureInfo.InvariantCulture),
            Require(planHash, nameof(planHash)).ToUpperInvariant(),
            ((int)bar.Market).ToString(CultureInfo.InvariantCulture),
            Require(bar.Symbol, nameof(bar.Symbol)).ToUpperInvariant(),
            bar.Timeframe.Code,
            bar.CloseTimeUtc.ToUniversalTime().Ticks.ToString(CultureInfo.InvariantCulture));
    }

    public static string CreateCommandId(string runId, MarketBar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        // Revision is a part here, so each new revision of the same bar under one run yields a
        // distinct command id.
        return DeterministicId.Create(
            "saved-scan-catch-up",
            Require(runId, nameof(runId)),
            Require(bar.BarId, nameof(bar.BarId)),
            bar.Revision.ToString(CultureInfo.InvariantCulture));
    }

    public static void Validate(SavedScanCatchUpRequestedV1 command)
    {
        ArgumentNullException.ThrowIfNull(command);
        var target = command.Target ?? throw new InvalidDataException(
            "Saved-scan catch-up target is required.");
        var bar = command.Bar ?? throw new InvalidDataException(
            "Saved-scan catch-up canonical bar is required.");
        // These checks run before the id recomputations below, which call Require and
        // NormalizeSymbols, so blank fields or a null symbol list surface as InvalidDataException
        // rather than as an argument exception.
        if (command.SchemaVersion != SavedScanCatchUpRequestedV1.CurrentSchemaVersion
            || target.DefinitionVersion <= 0
            || target.Market == MarketCode.Unknown
            || target.Timeframe.IsEmpty
            || target.UniverseKind != UniverseKind.Symbols
            || target.EffectiveFromUtc == default
            || string.IsNullOrWhiteSpace(target.OwnerId)
            || string.IsNullOrWhiteSpace(target.StrategyId)
            || string.IsNullOrWhiteSpace(target.StrategyRef)
            || string.IsNullOrWhiteSpace(target.PlanHash)
            || string.IsNullOrWhiteSpace(target.ScopeId)
            || target.Symbols is null)
        {
            throw new InvalidDataException(
                "Saved-scan catch-up target snapshot is incomplete or unsupported.");
        }

        var symbols = NormalizeSymbols(target.Symbols);
        // The stored list must already be in normalized form: [" aapl"] normalizes to ["AAPL"] and
        // fails the sequence check, as do duplicates or unsorted order.
        if (symbols.Count > MaximumSymbolCount
            || symbols.Count == 0
            || !target.Symbols.SequenceEqual(symbols, StringComparer.Ordinal))
        {
            throw new InvalidDataException(
                "Saved-scan catch-up symbols must be a non-empty, sorted, immutable snapshot.");
        }
        // The strategy reference must equal the one derived from owner and strategy ids, and the
        // scope id must equal a fresh CreateScopeId over the same target.
        if (!string.Equals(target.StrategyRef,
                DeterministicId.ForStrategyReference(target.OwnerId, target.StrategyId),
                StringComparison.Ordinal)
            || !string.Equals(target.ScopeId, CreateScopeId(target), StringComparison.Ordinal))
        {
            throw new InvalidDataException("Saved-scan catch-up target identity is inconsistent.");
        }
        if (string.IsNullOrWhiteSpace(bar.Symbol)
            || bar.Market != target.Market
            || bar.Timeframe != target.Timeframe
            || !symbols.Contains(bar.Symbol.Trim().ToUpperInvariant(), StringComparer.Ordinal)
            || bar.CloseTimeUtc.ToUniversalTime() < target.EffectiveFromUtc.ToUniversalTime()
            || string.IsNullOrWhiteSpace(bar.BarId)
            || bar.Revision <= 0
            || !bar.IsFinal
            || string.IsNullOrWhiteSpace(bar.CalendarVersion)
            || string.IsNullOrWhiteSpace(bar.BarEngineVersion)
            || bar.CloseTimeUtc <= bar.OpenTimeUtc)
        {
            throw new InvalidDataException(
                "Saved-scan catch-up bar is not a finalized member of the target scope.");
        }

        // The run id is recomputed from the target rather than taken from the command, and the
        // expected command id chains from this computed run id.
        var runId = CreateRunId(
            target.StrategyRef, target.DefinitionVersion, target.PlanHash, bar);
        if (!string.Equals(command.RunId, runId, StringComparison.Ordinal)
            || !string.Equals(
                command.CommandId,
                CreateCommandId(runId, bar),
                StringComparison.Ordinal))
        {
            throw new InvalidDataException(
                "Saved-scan catch-up command/run identity is inconsistent.");
        }
    }

    /// <summary>
    /// Null or blank entries are dropped rather than rejected, so a list of only blanks normalizes
    /// to empty.
    /// </summary>
    private static IReadOnlyList<string> NormalizeSymbols(IReadOnlyList<string> symbols) =>
        symbols.Select(symbol => symbol?.Trim().ToUpperInvariant() ?? string.Empty)
            .Where(symbol => symbol.Length > 0)
            .Distinct(StringComparer.Ordinal)
            .OrderBy(symbol => symbol, StringComparer.Ordinal)
            .ToArray();

    /// <summary>
    /// Returns the trimmed value; callers that uppercase do so after trimming.
    /// </summary>
    private static string Require(string value, string parameterName)
    {
        if (string.IsNullOrWhiteSpace(value))
            throw new ArgumentException(parameterName + " required", parameterName);
        return value.Trim();
    }
}
