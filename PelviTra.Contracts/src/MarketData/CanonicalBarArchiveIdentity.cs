using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PelviTra.Contracts.MarketData;

public static class CanonicalBarArchiveIdentity
{
    /// <summary>
    /// Equal symbols after trimming and upper-casing share a bucket, so " btc" and "BTC" land
    /// together.
    /// </summary>
    public static int GetSymbolBucket(string symbol)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(symbol);
        var normalized = symbol.Trim().ToUpperInvariant();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(normalized));
        // The first 8 hash bytes read big-endian, modulo the bucket count, give 0..63, so the
        // checked cast cannot overflow. Changing the count or the hashing remaps every archived
        // symbol.
        return checked((int)(BinaryPrimitives.ReadUInt64BigEndian(hash) % CanonicalBarArchiveLimits.SymbolBucketCount));
    }
}
