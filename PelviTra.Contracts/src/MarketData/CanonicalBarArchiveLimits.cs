/*
 * Limits for canonical bar archive objects: 64 symbol buckets, 50,000 rows, and 64 MiB (67,108,864
 * bytes).
 */
using System.Buffers.Text;
using System.Text.Json;

namespace PelviTra.Contracts.MarketData;

public static class CanonicalBarArchiveLimits
{
    public const int SymbolBucketCount = 64;
    public const int MaximumRowsPerObject = 50_000;
    public const long MaximumObjectBytes = 64L * 1024L * 1024L;
}
