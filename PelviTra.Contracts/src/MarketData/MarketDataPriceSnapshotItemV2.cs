/*
 * Holds one symbol's price with a schema version, event id, source, optional market codes and
 * nullable timestamps for later stages.
 */
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.MarketData;

public sealed record MarketDataPriceSnapshotItemV2(
    int SchemaVersion,
    string Symbol,
    decimal Price,
    long EventTimeMs,
    long TimestampMs,
    string EventId,
    string Source,
    MarketCode? Market,
    MarketSegmentCode? Segment,
    MarketSessionCode? Session,
    long? ProducerIngestedAtMs,
    long? ProducerEmittedAtMs,
    long? MarketDataHubObservedAtMs,
    long? MarketDataHubProjectedAtMs)
{
    /// <summary>
    /// These init-only properties sit outside the positional list, so callers set them with an
    /// object initializer.
    /// </summary>
    public long? ProducerSocketReceivedAtMs { get; init; }

    public long? ProducerPublishAttemptAtMs { get; init; }
}
