using System;
using System.Collections.Generic;

namespace PelviTra.Contracts.Algo
{
    public sealed record BacktestDataAssessmentItem
    {
        public string Symbol { get; init; } = string.Empty;
        public string Timeframe { get; init; } = string.Empty;
        public string Status { get; init; } = "unavailable";
        public string Code { get; init; } = "not-assessed";
        public int RequiredWarmupBars { get; init; }
        public int ActualWarmupBars { get; init; }
        public int ExpectedRangeBars { get; init; }
        public int ActualRangeBars { get; init; }
        public int MissingBars { get; init; }
        public int UnexpectedBars { get; init; }
        public int MisalignedBars { get; init; }
        public DateTimeOffset? FirstFinalBarUtc { get; init; }
        public DateTimeOffset? LastFinalBarUtc { get; init; }
        public DateTimeOffset? CompleteThroughUtc { get; init; }
        public DateTimeOffset? FirstGapUtc { get; init; }
        public string ContentDigestKind { get; init; } = BacktestDataAssessment.ContentDigestKind;
        public string CanonicalContentSha256 { get; init; } = string.Empty;
        public string WarmGenerationDigest { get; init; } = string.Empty;
        public string WarmGenerationDigestKind { get; init; } =
            BacktestDataAssessment.WarmGenerationDigestKind;
        public string ArchiveDigestKind { get; init; } =
            BacktestDataAssessment.ArchiveDigestKind;
        public string ArchiveGenerationDigest { get; init; } = string.Empty;
        public int ArchiveCatalogPartitionCount { get; init; }
        public int RequiredColdPartitionCount { get; init; }
        public int VerifiedColdPartitionCount { get; init; }
        public IReadOnlyList<string> UnavailableTiers { get; init; } =
            Array.Empty<string>();
        public IReadOnlyList<BacktestDataTierSpan> TierSpans { get; init; } =
            Array.Empty<BacktestDataTierSpan>();
    }

    public sealed record BacktestDataTierSpan
    {
        public string Source { get; init; } = string.Empty;
        public string Tier { get; init; } = string.Empty;
        public DateTimeOffset FromUtc { get; init; }
        public DateTimeOffset ToUtc { get; init; }
        public int BarCount { get; init; }
    }
}
