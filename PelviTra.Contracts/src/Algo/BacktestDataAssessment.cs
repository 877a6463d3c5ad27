using System;
using System.Collections.Generic;

namespace PelviTra.Contracts.Algo;

/// <summary>
/// User-visible confidence result for the final compiled algorithm input.
/// Contracts define the stable user-export schema; Domain owns generation,
/// partition coverage validation, and object-storage serialization.
/// </summary>
public sealed record BacktestDataAssessment
{
    /// <summary>Currently supported export schema version.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Digest-family tag for the completed archive partition and bucket manifest.</summary>
    public const string ArchiveDigestKind = "datajobs-completed-partition-and-bucket-manifest.v1";

    /// <summary>Digest-family tag for the canonical selected final bars.</summary>
    public const string ContentDigestKind = "canonical-selected-final-bars.v2";

    /// <summary>Digest-family tag for the selected warm revisions.</summary>
    public const string WarmGenerationDigestKind = "candledata-selected-warm-revisions.v1";

    /// <summary>Kind of dataset generation identity represented by <see cref="DatasetGenerationDigest"/>.</summary>
    public const string GenerationDigestKindValue = "candledata-selected-content-warm-and-archive-catalog.v1";

    /// <summary>Stable schema version for the exported assessment payload.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>True only when Backtest may resolve bars for the requested run.</summary>
    public bool Ready { get; init; }

    /// <summary>Stable status identifier. Example: ready.</summary>
    public string Status { get; init; } = BacktestDataAssessmentStatus.NotAssessed;

    /// <summary>Machine-readable reason. Example: archive-gap.</summary>
    public string Code { get; init; } = "not-assessed";

    /// <summary>Short user-safe diagnostic that excludes credentials, URLs, and object keys.</summary>
    public string Message { get; init; } = string.Empty;

    /// <summary>Deterministic SHA256 of the assessed dataset and timeframe identities.</summary>
    public string RequestHash { get; init; } = string.Empty;

    /// <summary>Transient handoff identifier and never a durable Execution-number key.</summary>
    public string AssessmentId { get; init; } = string.Empty;

    /// <summary>
    /// UTC exclusive data-availability cutoff. Supplied barriers are clamped down,
    /// while later barriers never extend the replayable history.
    /// </summary>
    public DateTimeOffset DataCutoffUtc { get; init; }

    /// <summary>UTC generation time and therefore not part of deterministic identity.</summary>
    public DateTimeOffset AssessedAtUtc { get; init; }

    /// <summary>
    /// Stable calendar-semantics identity. Behavioral or relevant
    /// asset-calendar-mapping changes intentionally select a new value; a
    /// DateJobs dataset promotion does not unless semantics changed.
    /// </summary>
    public string MarketCalendarVersion { get; init; } = string.Empty;

    /// <summary>
    /// Provenance identity of the embedded immutable calendar snapshot. It is
    /// intentionally distinct from <see cref="MarketCalendarVersion"/> so a
    /// DateJobs dataset refresh can update evidence without implying a change
    /// to calendar evaluation semantics.
    /// </summary>
    public string MarketCalendarDatasetVersion { get; init; } = string.Empty;

    /// <summary>Lowercase SHA256 identifying the embedded calendar snapshot bytes.</summary>
    public string MarketCalendarDatasetSha256 { get; init; } = string.Empty;

    /// <summary>First exchange-local date covered by the calendar snapshot.</summary>
    public DateOnly MarketCalendarSupportedFrom { get; init; }

    /// <summary>Last exchange-local date covered by the calendar snapshot.</summary>
    public DateOnly MarketCalendarSupportedThrough { get; init; }

    /// <summary>
    /// Complete unambiguous recovery identity, including revisions, generations,
    /// immutable bytes, and selections, for legacy/local content recovery.
    /// </summary>
    public string CanonicalRecoveryIdentity { get; init; } = string.Empty;

    /// <summary>
    /// Independent digest-family tag for <see cref="DatasetGenerationDigest"/>.
    /// </summary>
    public string GenerationDigestKind { get; init; } = GenerationDigestKindValue;

    /// <summary>
    /// Stable identity for the exact selected bars, generations, content,
    /// warm work, and immutable promoted archive catalog. A newly promoted
    /// empty archive generation changes this value even with zero content items.
    /// </summary>
    public string DatasetGenerationDigest { get; init; } = string.Empty;

    /// <summary>Per-symbol, timeframe, and archive-interval recovery decisions.</summary>
    public IReadOnlyList<BacktestDataAssessmentItem> Items { get; init; } = Array.Empty<BacktestDataAssessmentItem>();
}
