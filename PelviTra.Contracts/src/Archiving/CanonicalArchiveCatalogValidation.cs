/*
 * Holds the shared checks for catalogue records and key builders: the catalogue identity rules,
 * the object-key shape, the lowercase hex digest form, and one factory so all failures share a
 * message prefix.
 */
using System.IO;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

internal static class CanonicalArchiveCatalogValidation
{
    /// <summary>
    /// The schema version is the catalogue's (and manifest's), separate from the pointer's.
    /// Throws InvalidDataException on any failure.
    /// </summary>
    internal static void ValidateIdentity(
        int schemaVersion,
        string format,
        Guid generationId,
        MarketCode market,
        string timeframe,
        DateTimeOffset createdAtUtc)
    {
        if (schemaVersion != CanonicalArchiveCatalogV2.CurrentSchemaVersion
            || !string.Equals(
                format,
                BarArchiveFormats.CanonicalEventParquetV2,
                StringComparison.Ordinal)
            || generationId == Guid.Empty
            || market is 0 || !Enum.IsDefined(market)
            || !Primitives.Timeframe.TryParse(timeframe, out _)
            || createdAtUtc.Offset != TimeSpan.Zero
            || createdAtUtc == default)
        {
            throw Invalid("catalog identity is invalid");
        }
    }

    /// <summary>
    /// Examples: "a/b" passes; "/a", "a//b", "a/./b", "a/../b" and "a\\b" fail, and "a/" also fails
    /// because Split yields an empty last segment.
    /// </summary>
    internal static bool IsSafeObjectKey(string? value)
    {
        return !string.IsNullOrWhiteSpace(value)
            && !value.StartsWith("/", StringComparison.Ordinal)
            && !value.Contains('\\')
            && !value.Split('/').Any(
                segment => segment.Length == 0 || segment is "." or "..");
    }

    /// <summary>
    /// Requires exactly 64 lowercase hex characters, the length of a hex SHA-256 digest; uppercase
    /// is rejected so later ordinal comparisons of digests match exactly.
    /// </summary>
    internal static bool IsLowerSha256(string? value)
        => !string.IsNullOrEmpty(value)
            && value.Length == 64
            && value.All(character =>
                character is >= '0' and <= '9' or >= 'a' and <= 'f');

    /// <summary>
    /// The reason is appended after a fixed prefix and ends with a period.
    /// </summary>
    internal static InvalidDataException Invalid(string reason)
        => new(
            "Canonical archive catalog V2 contract violation: " +
            $"{reason}.");
}
