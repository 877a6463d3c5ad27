/*
 * Computes a SHA-256 fingerprint of OHLCV bars that does not depend on input order or on each
 * timestamp's offset. Compute first copies every bar with its timestamp converted to UTC. It then
 * sorts the copies with CompareCanonical and feeds one text line per bar into an incremental hash.
 * It returns the bar count, the first and last UTC timestamps and the lowercase hex digest.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace PelviTra.Contracts.MarketData;

// Canonical OHLCV digest over a UTC-normalized, timestamp-sorted bar sequence.
public sealed record OhlcvDigestResult(
    int Count,
    DateTimeOffset? FirstTimestampUtc,
    DateTimeOffset? LastTimestampUtc,
    string Sha256);

public static class OhlcvDigest
{
    public static OhlcvDigestResult Compute(IEnumerable<OhlcvDigestBar> bars)
    {
        ArgumentNullException.ThrowIfNull(bars);

        // Normalize every instant to UTC ticks and order deterministically.
        var canonical = new List<OhlcvDigestBar>();
        foreach (var bar in bars)
        {
            if (bar is null)
            {
                throw new ArgumentException("The bar sequence cannot contain null values.", nameof(bars));
            }

            // The with-copy leaves the caller's bars untouched. A zero offset makes the returned
            // first and last timestamps UTC.
            canonical.Add(bar with { TimestampUtc = bar.TimestampUtc.ToUniversalTime() });
        }

        // List.Sort is not stable, but ties occur only between bars equal in every hashed field,
        // which produce identical lines.
        canonical.Sort(CompareCanonical);

        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var bar in canonical)
        {
            // For each bar this gives "UtcTicks|open|high|low|close|volume" and a newline.
            // Invariant culture keeps the decimal separator a period. Duplicate bars each add a
            // line, so they change the digest and the count.
            var record = string.Create(CultureInfo.InvariantCulture,
                $"{bar.TimestampUtc.UtcTicks}|{bar.Open:G29}|{bar.High:G29}|{bar.Low:G29}|{bar.Close:G29}|{bar.Volume:G29}\n");
            digest.AppendData(Encoding.UTF8.GetBytes(record));
        }

        // With no bars, Count is 0, both timestamps are null and the hex is the SHA-256 of empty
        // input.
        var hex = Convert.ToHexStringLower(digest.GetHashAndReset());
        return new OhlcvDigestResult(
            canonical.Count,
            canonical.Count > 0 ? canonical[0].TimestampUtc : null,
            canonical.Count > 0 ? canonical[^1].TimestampUtc : null,
            hex);
    }

    /// <summary>
    /// Orders by UTC ticks, then open, high, low, close and volume, so every field the hash covers
    /// decides position.
    /// </summary>
    private static int CompareCanonical(OhlcvDigestBar left, OhlcvDigestBar right)
    {
        var comparison = left.TimestampUtc.UtcTicks.CompareTo(right.TimestampUtc.UtcTicks);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.Open.CompareTo(right.Open);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.High.CompareTo(right.High);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.Low.CompareTo(right.Low);
        if (comparison != 0)
        {
            return comparison;
        }

        comparison = left.Close.CompareTo(right.Close);
        return comparison != 0 ? comparison : left.Volume.CompareTo(right.Volume);
    }
}
