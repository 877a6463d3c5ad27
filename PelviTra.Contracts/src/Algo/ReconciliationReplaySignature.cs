using System.Security.Cryptography;
using System.Text;

namespace PelviTra.Contracts.Algo;

/// <summary>
/// Produces the replay authenticator for an accepted outbox event from its routing key,
/// event id and body digest.
/// </summary>
public static class ReconciliationReplaySignature
{
    public const string MarkerHeader = "x-reconciliation";
    public const string SignatureHeader = "x-reconciliation-signature-v1";
    public const int MinimumSecretBytes = 32;

    public static string Create(
        string secret,
        string routingKey,
        string eventId,
        ReadOnlySpan<byte> body)
    {
        ValidateInputs(secret, routingKey, eventId);

        byte[] key = Encoding.UTF8.GetBytes(secret);
        byte[] canonicalBytes = BuildCanonicalBytes(routingKey, eventId, body);
        return Convert.ToHexString(HMACSHA256.HashData(key, canonicalBytes));
    }

    /// <summary>
    /// Returns false rather than throwing when the secret or any input is missing or malformed.
    /// </summary>
    public static bool Verify(
        string secret,
        string routingKey,
        string eventId,
        ReadOnlySpan<byte> body,
        string signature)
    {
        // Checked here rather than through ValidateInputs so that bad input yields false instead
        // of an exception.
        if (!HasSufficientEntropyBudget(secret) || string.IsNullOrWhiteSpace(routingKey)
            || string.IsNullOrWhiteSpace(eventId) || string.IsNullOrWhiteSpace(signature))
            return false;

        byte[] observed;
        try
        {
            observed = Convert.FromHexString(signature);
        }
        catch (FormatException)
        {
            return false;
        }

        // An HMAC-SHA256 tag is 32 bytes, so a decoded value of any other length cannot match.
        if (observed.Length != HMACSHA256.HashSizeInBytes)
            return false;

        byte[] key = Encoding.UTF8.GetBytes(secret);
        byte[] canonicalBytes = BuildCanonicalBytes(routingKey, eventId, body);
        // Constant-time comparison, so response timing does not show how many leading bytes
        // matched. Bytes are compared, so either hex case is accepted.
        return CryptographicOperations.FixedTimeEquals(
            HMACSHA256.HashData(key, canonicalBytes),
            observed);
    }

    /// <summary>
    /// Checks that the signing secret holds at least <see cref="MinimumSecretBytes"/> UTF-8 bytes.
    /// This deliberately budgets raw secret entropy rather than requiring a particular human format.
    /// </summary>
    public static bool HasSufficientEntropyBudget(string secret)
        => !string.IsNullOrWhiteSpace(secret)
           && Encoding.UTF8.GetByteCount(secret) >= MinimumSecretBytes;

    private static void ValidateInputs(string secret, string routingKey, string eventId)
    {
        // The budget counts UTF-8 bytes, not characters: 32 ASCII characters give 32 bytes, and 11
        // three-byte characters give 33.
        if (!HasSufficientEntropyBudget(secret))
            throw new ArgumentException(
                $"Reconciliation replay signing secret must contain at least {MinimumSecretBytes} UTF-8 bytes.",
                nameof(secret));

        ArgumentException.ThrowIfNullOrWhiteSpace(routingKey);
        ArgumentException.ThrowIfNullOrWhiteSpace(eventId);
    }

    private static byte[] BuildCanonicalBytes(
        string routingKey,
        string eventId,
        ReadOnlySpan<byte> body)
    {
        // Only the body's SHA-256 digest is signed, as hex, so the canonical input stays text of a
        // fixed shape.
        string bodyDigest = Convert.ToHexString(SHA256.HashData(body));
        // Changing the prefix, the field order or the separators makes every signature issued
        // before the change fail to verify.
        return Encoding.UTF8.GetBytes(
            $"pelvitra-reconciliation-replay-v1\n{routingKey}\n{eventId}\n{bodyDigest}");
    }
}
