/*
 * Labels archived bar data: how complete its metadata is, which event produced an archive entry,
 * and the format identifier strings for legacy OHLCV and canonical Parquet layouts.
 */
namespace PelviTra.Contracts.Archiving;

public enum ArchiveMetadataCompleteness
{
    Unknown = 0,
    LegacyOhlcv = 1,
    Canonical = 2,
}

public enum ArchiveEventKind
{
    Unknown = 0,
    BarClosed = 1,
    BarCorrected = 2,
    RedisReconciliation = 3,
    TimescaleBackfill = 4,
    LegacyArchiveBackfill = 5,
}

public static class BarArchiveFormats
{
    public const string LegacyOhlcvV1 = "legacy-ohlcv-v1";
    public const string CanonicalParquetV1 = "canonical-parquet-v1";
    public const string CanonicalEventParquetV2 = "canonical-event-parquet-v2";
}
