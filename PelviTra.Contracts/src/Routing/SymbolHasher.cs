/*
 * Maps a string to a shard with 32-bit FNV-1a over its uppercased UTF-8 bytes, then takes the hash
 * modulo the shard count. Strings that differ only in case land on the same shard.
 */
using System;
using System.Globalization;
using System.Text;

namespace PelviTra.Contracts.Routing;

/// <summary>
/// Deterministik sembol→shard indeksi (FNV-1a, büyük/küçük harfe duyarsız).
/// </summary>
public static class SymbolHasher
{
    private const uint FnvOffsetBasis = 2166136261u;
    private const uint FnvPrime = 16777619u;

    public static int GetShard(string symbol, int shardCount)
    {
        if (string.IsNullOrWhiteSpace(symbol))
        {
            throw new ArgumentException("Symbol must be a non-empty string.", nameof(symbol));
        }
        if (shardCount <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(shardCount), "Shard count must be > 0.");
        }

        var hash = Hash(symbol);
        // The remainder lies in 0..shardCount-1, so the int cast cannot overflow. Example: hash 10
        // with 4 shards gives 2.
        return (int)(hash % (uint)shardCount);
    }

    public static uint Hash(string symbol)
    {
        ArgumentNullException.ThrowIfNull(symbol);
        var normalized = symbol.ToUpperInvariant();
        var bytes = Encoding.UTF8.GetBytes(normalized);
        var hash = FnvOffsetBasis;
        for (var i = 0; i < bytes.Length; i++)
        {
            hash ^= bytes[i];
            // Each byte is XORed in before the multiply, and the uint product keeps only its low
            // 32 bits.
            hash *= FnvPrime;
        }
        return hash;
    }

    /// <summary>Loglarda okunabilir kısa etiket: hash'in 8 haneli onaltılık gösterimi.</summary>
    public static string GetShardLabel(string symbol) => Hash(symbol).ToString("x8", CultureInfo.InvariantCulture);
}
