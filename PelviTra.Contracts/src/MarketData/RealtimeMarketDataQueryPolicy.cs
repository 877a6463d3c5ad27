/*
 * Validates and normalizes a comma-separated symbols value for realtime requests. TryParseSymbols
 * returns false with a short error code when the value fails a check. Otherwise it returns true
 * with trimmed, upper-cased symbols, duplicates removed, in first-seen order.
 */
using System.Collections.Immutable;

namespace PelviTra.Contracts.MarketData;

public static class RealtimeMarketDataQueryPolicy
{
    public const int MaximumSymbolsPerRequest = 250;
    public const int MaximumRecentTickSeconds = 5;
    public const int MaximumSymbolLength = 64;
    /// <summary>
    /// 250 × 65 = 16250 characters leaves room for the maximum count of longest symbols plus one
    /// separator each. Longer raw input is refused before splitting.
    /// </summary>
    private const int MaximumRawSymbolsLength =
        MaximumSymbolsPerRequest * (MaximumSymbolLength + 1);

    public static bool TryParseSymbols(string? value, out string[] symbols, out string error)
    {
        symbols = [];
        error = string.Empty;
        if (string.IsNullOrWhiteSpace(value))
        {
            error = "symbols_required";
            return false;
        }

        if (value.Length > MaximumRawSymbolsLength)
        {
            error = "too_many_symbols";
            return false;
        }

        // Empty entries are dropped, so " aapl,,AAPL , msft" becomes ["AAPL", "MSFT"].
        var requested = value
            .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
            .Select(symbol => symbol.ToUpperInvariant())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Input made only of commas and spaces passes the whitespace check but yields no entries
        // here.
        if (requested.Length == 0)
        {
            error = "symbols_required";
            return false;
        }
        if (requested.Length > MaximumSymbolsPerRequest)
        {
            error = "too_many_symbols";
            return false;
        }

        // Beyond the length limit, each character must be an ASCII letter or digit, or one of '-',
        // '.', '_'.
        if (requested.Any(symbol =>
            symbol.Length is < 1 or > MaximumSymbolLength ||
            HasIncompleteProviderAlias(symbol) ||
            symbol.Any(character => !char.IsAsciiLetterOrDigit(character)
                && character is not ('-' or '.' or '_'))))
        {
            error = "invalid_symbol";
            return false;
        }

        symbols = requested;
        return true;
    }

    /// <summary>
    /// For the prefixes "VIP-" (4 characters) and "TM_F_" or "TM_O_" (5 characters), a letter or
    /// digit must follow the prefix. So "VIP-" and "VIP-_X" are rejected and "VIP-A" passes.
    /// Symbols are already upper-cased, so ordinal matching also catches lowercase input.
    /// </summary>
    private static bool HasIncompleteProviderAlias(string symbol)
    {
        var aliasLength = symbol.StartsWith("VIP-", StringComparison.Ordinal)
            ? 4
            : symbol.StartsWith("TM_F_", StringComparison.Ordinal)
                || symbol.StartsWith("TM_O_", StringComparison.Ordinal)
                    ? 5
                    : 0;
        return aliasLength > 0
            && (symbol.Length <= aliasLength
                || !char.IsAsciiLetterOrDigit(symbol[aliasLength]));
    }
}
