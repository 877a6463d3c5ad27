/*
 * Derives a version string for a product's symbol set: "sha256-" plus the lowercase hex SHA-256 of
 * a canonical text. Entries are sorted by ordinal symbol and then by kind code, so input order
 * does not affect the result. The first overload gives every symbol the same kind code and
 * forwards to the second.
 */
using System.Security.Cryptography;
using System.Text;

namespace PelviTra.Contracts.MarketData;

public readonly record struct SymbolUniverseVersionEntry(string Symbol, int KindCode);

public static class SymbolUniverseVersionV1
{
    private const string CanonicalPrefix = "pelvitra-symbol-universe:v1\n";

    public static string Compute(
        string product,
        int kindCode,
        IReadOnlyList<string> symbols)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(symbols);

        return Compute(
            product,
            symbols.Select(symbol => new SymbolUniverseVersionEntry(symbol, kindCode)).ToArray());
    }

    public static string Compute(
        string product,
        IReadOnlyList<SymbolUniverseVersionEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(product);
        ArgumentNullException.ThrowIfNull(entries);

        // Sorting a copy leaves the caller's list in its order. Duplicates are kept and change the
        // hash.
        var sorted = entries.ToArray();
        if (sorted.Any(entry => entry.Symbol is null))
        {
            throw new ArgumentException("The symbol sequence cannot contain null values.", nameof(entries));
        }

        Array.Sort(sorted, (left, right) =>
        {
            var comparison = StringComparer.Ordinal.Compare(left.Symbol, right.Symbol);
            return comparison != 0 ? comparison : left.KindCode.CompareTo(right.KindCode);
        });
        var canonical = new StringBuilder(64 + sorted.Length * 32);
        canonical.Append(CanonicalPrefix).Append(product).Append('\n');
        foreach (var entry in sorted)
        {
            // Symbol AAPL with kind 2 gives the line "4:AAPL|2|1" and a newline. The length prefix
            // keeps symbols that contain '|' or newlines from running into neighbouring fields.
            canonical.Append(entry.Symbol.Length)
                .Append(':').Append(entry.Symbol).Append('|')
                .Append(entry.KindCode).Append("|1\n");
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(canonical.ToString()));
        return "sha256-" + Convert.ToHexString(bytes).ToLowerInvariant();
    }
}
