/*
 * Holds the shared checks used when building catalog keys and validating the current pointer.
 */
using System.Text.Json;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Archiving;

internal static class LegacyMarketBarCatalogValidation
{
    /// <summary>
    /// The default value is rejected, and the offset must be exactly zero.
    /// </summary>
    internal static bool IsUtc(DateTimeOffset value) =>
        value != default && value.Offset == TimeSpan.Zero;

    /// <summary>
    /// This narrows IsSafeSegment to lowercase ASCII letters and digits, so "-", ".", "_" and
    /// uppercase letters fail.
    /// </summary>
    internal static bool IsSafeMarket(string value) =>
        IsSafeSegment(value)
        && value.All(character => character is >= 'a' and <= 'z' || char.IsAsciiDigit(character));

    /// <summary>
    /// The first character must be a letter or digit, so "." and ".." can never pass as a segment.
    /// </summary>
    internal static bool IsSafeSegment(string value) =>
        !string.IsNullOrWhiteSpace(value)
        && value.Length <= 64
        && char.IsAsciiLetterOrDigit(value[0])
        && value.All(character =>
            char.IsAsciiLetterOrDigit(character)
            || character is '-' or '.' or '_');

    internal static bool IsSafeObjectKey(string value)
    {
        if (string.IsNullOrWhiteSpace(value)
            || value.StartsWith("/", StringComparison.Ordinal)
            || value.Contains('\\'))
        {
            return false;
        }

        // Empty segments fail, so "a//b" and a trailing slash are rejected, as are "." and ".."
        // anywhere.
        return !value.Split('/').Any(segment => segment.Length == 0 || segment is "." or "..");
    }

    /// <summary>
    /// Null and uppercase hex both fail, because only 64 characters drawn from 0-9 and a-f pass.
    /// </summary>
    internal static bool IsLowerSha256(string value) =>
        value is { Length: 64 }
        && value.All(character => character is >= '0' and <= '9' or >= 'a' and <= 'f');

    internal static InvalidDataException Invalid(string reason) =>
        new($"Legacy market-bar catalog V1 contract violation: {reason}.");
}
