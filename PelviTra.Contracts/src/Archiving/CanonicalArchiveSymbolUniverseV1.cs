/*
 * Models a market's full active symbol list as one response. The list carries a claimed count, a
 * symbol-catalogue digest, a source revision and a source fingerprint. EnsureValid checks the
 * header first and then each entry's market. It converts the entries to archive symbols and runs
 * them through CanonicalArchiveSymbolCatalog.Normalize. It then requires the normalised count to
 * equal the entry count and the recomputed digest to equal SymbolCatalogSha256. ToArchiveSymbols
 * validates first and then normalises again, so callers only get symbols from a response that
 * passed every check.
 */
using System.IO;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

/// <summary>One atomic platform-symbol universe response record.</summary>
public sealed record CanonicalArchiveSymbolUniverseEntryV1
{
    public string Symbol { get; init; } = string.Empty;
    public MarketCode Market { get; init; }
    public MarketSegmentCode Segment { get; init; }
    public bool Active { get; init; }
}

/// <summary>Exact active universe response without pagination semantics.</summary>
public sealed record CanonicalArchiveSymbolUniverseV1
{
    public const int CurrentSchemaVersion = 1;
    public const string ListManagementSource = "list-management-curated";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Source { get; init; } = ListManagementSource;
    public MarketCode Market { get; init; }
    public IReadOnlyList<CanonicalArchiveSymbolUniverseEntryV1> Entries { get; init; }
        = Array.Empty<CanonicalArchiveSymbolUniverseEntryV1>();
    /// <summary>
    /// Count is supplied by the sender, not computed, and must equal Entries.Count.
    /// </summary>
    public int Count { get; init; }
    public string SymbolCatalogSha256 { get; init; } = string.Empty;
    public DateTimeOffset GeneratedAtUtc { get; init; }
    public long SourceRevision { get; init; }
    public string SourceAuthorityFingerprint { get; init; } = string.Empty;

    public void EnsureValid()
    {
        // An empty list fails because Count must be positive, and the upper bound is the
        // catalogue's MaximumSymbols. SourceRevision must be at least 1.
        if (SchemaVersion != CurrentSchemaVersion
            || !string.Equals(Source, ListManagementSource, StringComparison.Ordinal)
            || Market is 0 || !Enum.IsDefined(Market)
            || Entries is null
            || Count != Entries.Count
            || Count <= 0
            || Count > CanonicalArchiveSymbolCatalog.MaximumSymbols
            || GeneratedAtUtc == default
            || GeneratedAtUtc.Offset != TimeSpan.Zero
            || SourceRevision <= 0
            || !IsLowerSha256(SourceAuthorityFingerprint))
        {
            throw Invalid("response identity or source attestation is invalid");
        }

        var archiveSymbols = new CanonicalArchiveSymbolV2[Entries.Count];
        for (var index = 0; index < Entries.Count; index++)
        {
            var entry = Entries[index];
            // A null entry, or one belonging to another market, is rejected before normalisation
            // sees it.
            if (entry is null || entry.Market != Market)
            {
                throw Invalid("entry market is invalid");
            }

            archiveSymbols[index] = new CanonicalArchiveSymbolV2
            {
                Symbol = entry.Symbol,
                Market = entry.Market,
                Segment = entry.Segment
            };
        }

        IReadOnlyList<CanonicalArchiveSymbolV2> normalizedSymbols;
        // The InvalidDataException from normalisation is rewrapped with this type's message
        // prefix, and the original is kept as the inner exception.
        try
        {
            normalizedSymbols = CanonicalArchiveSymbolCatalog.Normalize(archiveSymbols, Market);
        }
        catch (InvalidDataException exception)
        {
            throw Invalid("entry identity is invalid", exception);
        }

        // If Normalize returns a different number of symbols than were sent, the response fails.
        // The digest is compared ordinally, so it must match CalculateSha256's output character
        // for character.
        if (normalizedSymbols.Count != Entries.Count
            || !string.Equals(
                SymbolCatalogSha256,
                CanonicalArchiveSymbolCatalog.CalculateSha256(normalizedSymbols, Market),
                StringComparison.Ordinal))
        {
            throw Invalid("entry inventory or digest is invalid");
        }
    }

    public IReadOnlyList<CanonicalArchiveSymbolV2> ToArchiveSymbols()
    {
        EnsureValid();
        // Normalisation runs again on fresh copies of the entries instead of reusing the list
        // EnsureValid built.
        return CanonicalArchiveSymbolCatalog.Normalize(
            Entries.Select(entry => new CanonicalArchiveSymbolV2
            {
                Symbol = entry.Symbol,
                Market = entry.Market,
                Segment = entry.Segment
            }),
            Market);
    }

    /// <summary>
    /// This is the same 64-character lowercase hex rule as the shared catalogue validation helper.
    /// </summary>
    private static bool IsLowerSha256(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length == 64
            && value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');

    private static InvalidDataException Invalid(
        string reason,
        Exception? inner = null)
        => new(
            "Canonical archive symbol universe V1 contract violation: " +
            $"{reason}.",
            inner);
}
