/*
 * Builds and validates archive rows for final market bars taken from bar-closed or bar-corrected
 * events. Each factory method checks the source event's schema version and copies the bar along
 * with the event's identity, timing and shard fields. It then stamps the row with a fixed source
 * kind and the given archive time, and calls EnsureValid before returning. EnsureValid checks the
 * row-level fields, hands the bar to ValidateBar, and then applies rules that depend on the event
 * kind. Every rule failure is raised as an InvalidDataException with a prefixed reason, and a row
 * built directly with an initializer is not checked until EnsureValid is called.
 */
using System.IO;
using PelviTra.Contracts.Dtos;
using PelviTra.Contracts.Events;
using PelviTra.Contracts.Identity;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

public sealed record CanonicalBarArchiveV2
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Defaults to 2, so only a row initialized with some other value fails the first check in
    /// EnsureValid.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public MarketBar Bar { get; init; } = new();
    public ArchiveMetadataCompleteness MetadataCompleteness
        { get; init; } = ArchiveMetadataCompleteness.Canonical;
    public ArchiveEventKind EventKind { get; init; }
    public string SourceKind { get; init; } = string.Empty;
    public string? EventId { get; init; }
    public int? PreviousRevision { get; init; }
    public BarCorrectionReason? CorrectionReason { get; init; }
    public string? CorrectionReasonDetail { get; init; }
    public DateTimeOffset? EmittedAtUtc { get; init; }
    public int? SourceShardIndex { get; init; }
    public int? SourceShardCount { get; init; }
    public DateTimeOffset ArchivedAtUtc { get; init; }

    public static CanonicalBarArchiveV2 FromClosedEvent(
        MarketBarClosedEvent source,
        DateTimeOffset archivedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Any closed event whose schema version differs from that event type's current constant is
        // rejected before its fields are read.
        if (source.SchemaVersion != MarketBarClosedEvent.CurrentSchemaVersion)
            throw Invalid("closed-event schema version is unsupported");
        // The correction fields stay null here, which EnsureValid requires for every row that is
        // not BarCorrected.
        var row = new CanonicalBarArchiveV2
        {
            Bar = source.Bar,
            EventKind = ArchiveEventKind.BarClosed,
            SourceKind = "market-bar-closed-v2",
            EventId = source.EventId,
            EmittedAtUtc = source.EmittedAtUtc,
            SourceShardIndex = source.ShardIndex,
            SourceShardCount = source.ShardCount,
            ArchivedAtUtc = archivedAtUtc,
        };
        // Validating after construction means the factory never returns a row that EnsureValid
        // would reject, and any failure propagates to the caller.
        row.EnsureValid();
        return row;
    }

    public static CanonicalBarArchiveV2 FromCorrectedEvent(
        MarketBarCorrectedEvent source,
        DateTimeOffset archivedAtUtc)
    {
        ArgumentNullException.ThrowIfNull(source);
        if (source.SchemaVersion != MarketBarCorrectedEvent.CurrentSchemaVersion)
            throw Invalid("corrected-event schema version is unsupported");
        var row = new CanonicalBarArchiveV2
        {
            Bar = source.Bar,
            EventKind = ArchiveEventKind.BarCorrected,
            SourceKind = "market-bar-corrected-v2",
            EventId = source.EventId,
            PreviousRevision = source.PreviousRevision,
            CorrectionReason = source.Reason,
            CorrectionReasonDetail = source.ReasonDetail,
            EmittedAtUtc = source.EmittedAtUtc,
            SourceShardIndex = source.ShardIndex,
            SourceShardCount = source.ShardCount,
            ArchivedAtUtc = archivedAtUtc,
        };
        row.EnsureValid();
        return row;
    }

    public void EnsureValid()
    {
        if (SchemaVersion != CurrentSchemaVersion)
            throw Invalid("schema version is unsupported");
        if (MetadataCompleteness != ArchiveMetadataCompleteness.Canonical)
            throw Invalid("V2 rows must carry canonical metadata");
        if (EventKind == ArchiveEventKind.Unknown)
            throw Invalid("event kind is required");
        if (string.IsNullOrWhiteSpace(SourceKind)) throw Invalid("source kind is required");
        // A nonzero offset is rejected, and so is the default value, which has offset zero, so an
        // unset archive time still fails.
        if (ArchivedAtUtc.Offset != TimeSpan.Zero || ArchivedAtUtc == default)
            throw Invalid("archived-at must be a UTC timestamp");
        ValidateBar(Bar);

        // Only BarClosed and BarCorrected get the identity, time and shard checks, and any other
        // known kind skips them. For shards, a count of 4 allows indexes 0 to 3, so index 4 fails.
        switch (EventKind)
        {
            case ArchiveEventKind.BarClosed or ArchiveEventKind.BarCorrected:
                if (string.IsNullOrWhiteSpace(EventId)
                    || EmittedAtUtc is null
                    || EmittedAtUtc.Value.Offset != TimeSpan.Zero
                    || SourceShardCount is null or <= 0
                    || SourceShardIndex is null or < 0
                    || SourceShardIndex.Value >= SourceShardCount.Value)
                    throw Invalid("event identity, time or shard is invalid");
                break;
        }
        if (EventKind == ArchiveEventKind.BarCorrected)
        {
            // A correction must cite an earlier positive revision, so a bar at revision 3 may cite
            // 1 or 2 but not 3. Its reason must be set and not Unknown, while the detail text
            // stays optional.
            if (PreviousRevision is null or <= 0
                || PreviousRevision >= Bar.Revision
                || CorrectionReason is null or BarCorrectionReason.Unknown)
                throw Invalid("correction provenance is invalid");
        }
        else if (PreviousRevision is not null || CorrectionReason is not null
            || CorrectionReasonDetail is not null)
        {
            // Every kind other than BarCorrected, BarClosed included, must leave all three
            // correction fields null, and an empty detail string still counts as set.
            throw Invalid("non-correction row carries correction provenance");
        }
    }

    private static void ValidateBar(MarketBar bar)
    {
        ArgumentNullException.ThrowIfNull(bar);
        // The symbol must already be trimmed and uppercase, so "Abc" fails rather than being
        // normalized. With Open 10 and Close 12, High must be at least 12 and Low must lie in (0,
        // 10]. Unavailable volume must be zero. The tick-time ordering check only bites when both
        // times are set, because a lifted comparison with null is false. Enum.IsDefined rejects
        // integers cast to an enum without a matching member.
        if (bar.Market == MarketCode.Unknown
            || !Enum.IsDefined(bar.Market)
            || bar.Segment == MarketSegmentCode.Unknown
            || !Enum.IsDefined(bar.Segment)
            || string.IsNullOrWhiteSpace(bar.Symbol)
            || !string.Equals(bar.Symbol, bar.Symbol.Trim().ToUpperInvariant(),
                StringComparison.Ordinal)
            || string.IsNullOrWhiteSpace(bar.Timeframe.Code)
            || bar.TradingDate == default
            || bar.Session == MarketSessionCode.Unknown
            || !Enum.IsDefined(bar.Session)
            || bar.OpenTimeUtc.Offset != TimeSpan.Zero
            || bar.CloseTimeUtc.Offset != TimeSpan.Zero
            || bar.CloseTimeUtc <= bar.OpenTimeUtc
            || bar.Open <= 0 || bar.High < Math.Max(bar.Open, bar.Close)
            || bar.Low <= 0 || bar.Low > Math.Min(bar.Open, bar.Close)
            || bar.High < bar.Low
            || bar.Volume < 0
            || (bar.VolumeKind == VolumeKind.Unavailable && bar.Volume != 0)
            || bar.TickCount < 0
            || bar.FirstTickTimeUtc?.Offset is { } firstOffset && firstOffset != TimeSpan.Zero
            || bar.LastTickTimeUtc?.Offset is { } lastOffset && lastOffset != TimeSpan.Zero
            || bar.FirstTickTimeUtc > bar.LastTickTimeUtc
            || bar.Revision <= 0
            || !bar.IsFinal
            || string.IsNullOrWhiteSpace(bar.CalendarVersion)
            || string.IsNullOrWhiteSpace(bar.BarEngineVersion))
            throw Invalid("canonical bar invariant failed");

        // The id is recomputed from market, symbol, timeframe and open time only, so revisions of
        // the same bar expect the same id. The ordinal comparison also rejects ids that differ
        // only in case.
        var expectedId = DeterministicId.ForBarKey(
            bar.Market,
            bar.Symbol,
            bar.Timeframe,
            bar.OpenTimeUtc);
        if (!string.Equals(bar.BarId, expectedId, StringComparison.Ordinal))
            throw Invalid("bar identity is not deterministic");
    }

    /// <summary>
    /// Builds the exception by wrapping the reason in a fixed contract-violation prefix and a
    /// trailing period.
    /// </summary>
    private static InvalidDataException Invalid(string reason) => new(
        $"Canonical archive V2 contract violation: {reason}.");
}
