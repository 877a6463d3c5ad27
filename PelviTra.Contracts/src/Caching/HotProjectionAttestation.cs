/*
 * Builds, signs, serializes, parses and verifies a small marker that describes a newest-first list
 * of rendered payloads. CreateSigned normalizes its inputs, hashes the payloads with
 * ComputePayloadSha256, checks invariants in Validate, then HMAC-SHA256 signs the canonical bytes
 * from BuildSignatureInput. SerializeMarker writes the signed record as a JSON object with a fixed
 * property set, and TryParseMarker accepts only that exact shape before rebuilding and validating
 * the record. Parsing checks only the signature's format, so a parsed marker still has to pass
 * Verify, which recomputes the HMAC with the key and compares it in constant time.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Caching;

/// <summary>
/// Immutable optional-writer marker for the exact hot rendered ordered read model.
/// </summary>
public sealed record HotProjectionAttestationV1
{
    /// <summary>
    /// Validate and TryParseMarker reject any other value, and it is the first field written into
    /// the signature input.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string KeyId { get; init; } = string.Empty;

    public string Symbol { get; init; } = string.Empty;

    public string Timeframe { get; init; } = string.Empty;

    /// <summary>
    /// Validate rejects Guid.Empty; it is serialized and signed in the "N" form of 32 hex digits
    /// with no hyphens.
    /// </summary>
    public Guid WarmEpoch { get; init; }

    /// <summary>
    /// Validate requires this and RedisGeneration to be greater than zero.
    /// </summary>
    public long WarmGeneration { get; init; }

    public long RedisGeneration { get; init; }

    /// <summary>
    /// Must be between 1 and 2000, and Count must be between 0 and this value.
    /// </summary>
    public int Capacity { get; init; }

    public int Count { get; init; }

    /// <summary>
    /// Both timestamps are null exactly when Count is zero, both must have a zero offset, and the
    /// head must not be earlier than the tail.
    /// </summary>
    public DateTimeOffset? HeadOpenTimeUtc { get; init; }

    public DateTimeOffset? TailOpenTimeUtc { get; init; }

    /// <summary>
    /// Exactly 64 lowercase hex characters, as produced by ComputePayloadSha256.
    /// </summary>
    public string PayloadSha256 { get; init; } = string.Empty;

    /// <summary>
    /// Unpadded base64url of the 32-byte HMAC; it stays empty until CreateSigned fills it.
    /// </summary>
    public string Signature { get; init; } = string.Empty;
}

/// <summary>
/// Canonical, domain-separated HMAC codec. UTF-8 strings are prefixed with their byte length and
/// timestamps are written as a presence byte plus UTC ticks before the HMAC is encoded with
/// the unpadded base64url alphabet.
/// </summary>
public static class HotProjectionAttestationCodec
{
    /// <summary>
    /// ValidateKey applies this limit in both CreateSigned and Verify.
    /// </summary>
    private const int MinimumSigningKeyBytes = 32;
    /// <summary>
    /// Caps both the number of payloads that can be hashed and the Capacity accepted by Validate.
    /// </summary>
    private const int MaximumCapacity = 2000;
    /// <summary>
    /// The two prefixes differ and end in a NUL byte, so the payload hash and the signature are
    /// computed over inputs that never share a prefix.
    /// </summary>
    private static readonly byte[] PayloadDomain = "pelvitra:hot-ohlc-page:v1\0"u8.ToArray();
    private static readonly byte[] SignatureDomain = "pelvitra:hot-ohlc-attestation:v1\0"u8.ToArray();
    /// <summary>
    /// With throwOnInvalidBytes set, a lone surrogate makes GetBytes throw an ArgumentException
    /// instead of substituting a replacement character, so two different strings cannot encode to
    /// the same bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false,
        throwOnInvalidBytes: true);
    /// <summary>
    /// TryParseMarker requires the same count and only these names, so each name must appear once:
    /// a duplicate would leave some other name missing and its lookup would then fail.
    /// </summary>
    private static readonly HashSet<string> MarkerProperties = new(StringComparer.Ordinal)
    {
        "schemaVersion",
        "keyId",
        "symbol",
        "timeframe",
        "warmEpoch",
        "warmGeneration",
        "redisGeneration",
        "capacity",
        "count",
        "headOpenTimeUtc",
        "tailOpenTimeUtc",
        "payloadSha256",
        "signature"
    };

    /// <summary>
    /// Encodes every payload with strict UTF-8 and delegates. A null payload throws, and all
    /// payloads are encoded before the count limit is checked.
    /// </summary>
    public static string ComputePayloadSha256(IEnumerable<string> newestFirstPayloads)
    {
        ArgumentNullException.ThrowIfNull(newestFirstPayloads);
        return ComputePayloadSha256(newestFirstPayloads.Select(payload =>
        {
            ArgumentNullException.ThrowIfNull(payload);
            return (ReadOnlyMemory<byte>)StrictUtf8.GetBytes(payload);
        }).ToArray());
    }

    /// <summary>
    /// The hash covers the domain prefix, the big-endian item count, then each payload's length and
    /// bytes. For example, ["a","bc"] hashes 00000002, 00000001 'a', 00000002 'b' 'c', so it
    /// differs from ["ab","c"]. Order matters, and an empty list hashes only the prefix and a zero
    /// count.
    /// </summary>
    public static string ComputePayloadSha256(IReadOnlyList<ReadOnlyMemory<byte>> newestFirstPayloads)
    {
        ArgumentNullException.ThrowIfNull(newestFirstPayloads);
        if (newestFirstPayloads.Count > MaximumCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(newestFirstPayloads));
        }

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        hash.AppendData(PayloadDomain);
        // One 4-byte buffer is reused for the count and every length prefix.
        Span<byte> lengthPrefix = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(lengthPrefix, newestFirstPayloads.Count);
        hash.AppendData(lengthPrefix);
        foreach (var payload in newestFirstPayloads)
        {
            BinaryPrimitives.WriteInt32BigEndian(lengthPrefix, payload.Length);
            hash.AppendData(lengthPrefix);
            hash.AppendData(payload.Span);
        }

        // Lowercase hex is required, because Validate rejects uppercase digits.
        return Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
    }

    public static HotProjectionAttestationV1 CreateSigned(
        string keyId,
        ReadOnlySpan<byte> key,
        string symbol,
        string timeframe,
        Guid warmEpoch,
        long warmGeneration,
        long redisGeneration,
        int capacity,
        IReadOnlyList<string> newestFirstPayloads,
        DateTimeOffset? headOpenTimeUtc,
        DateTimeOffset? tailOpenTimeUtc)
    {
        // Count is taken from the list, so a list longer than capacity makes Validate throw.
        ArgumentNullException.ThrowIfNull(newestFirstPayloads);

        var attestation = new HotProjectionAttestationV1
        {
            KeyId = NormalizeKeyId(keyId),
            Symbol = NormalizeSymbol(symbol),
            Timeframe = NormalizeTimeframe(timeframe),
            WarmEpoch = warmEpoch,
            WarmGeneration = warmGeneration,
            RedisGeneration = redisGeneration,
            Capacity = capacity,
            Count = newestFirstPayloads.Count,
            HeadOpenTimeUtc = NormalizeTimestamp(headOpenTimeUtc),
            TailOpenTimeUtc = NormalizeTimestamp(tailOpenTimeUtc),
            PayloadSha256 = ComputePayloadSha256(newestFirstPayloads)
        };
        // Normalizers throw ArgumentException on bad input, and Validate throws
        // InvalidDataException. The signature is still empty here, so it is not required.
        // NormalizeTimestamp gives a zero offset, which satisfies the offset checks.
        Validate(attestation, requireSignature: false);
        ValidateKey(key);
        // The HMAC covers the canonical encoding of every field except Signature. The
        // with-expression then returns a copy that carries the encoded result.
        var signature = HMACSHA256.HashData(key, BuildSignatureInput(attestation));
        return attestation with { Signature = Base64UrlEncode(signature) };
    }

    /// <summary>
    /// Only a null attestation throws. Invalid fields, a short key or a malformed signature all
    /// return false, because the ArgumentException and InvalidDataException raised on those paths
    /// are caught.
    /// </summary>
    public static bool Verify(HotProjectionAttestationV1 attestation, ReadOnlySpan<byte> key)
    {
        ArgumentNullException.ThrowIfNull(attestation);
        try
        {
            Validate(attestation, requireSignature: true);
            ValidateKey(key);
            // The signature must decode to exactly the HMAC-SHA256 output length.
            if (!TryBase64UrlDecode(attestation.Signature, HMACSHA256.HashSizeInBytes, out var actualSignature))
            {
                return false;
            }

            var expectedSignature = HMACSHA256.HashData(key, BuildSignatureInput(attestation));
            // FixedTimeEquals takes the same time wherever the bytes differ.
            return CryptographicOperations.FixedTimeEquals(expectedSignature, actualSignature);
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Throws unless the record is valid and already has a well-formed signature. The anonymous
    /// property names match MarkerProperties exactly.
    /// </summary>
    public static string SerializeMarker(HotProjectionAttestationV1 attestation)
    {
        ArgumentNullException.ThrowIfNull(attestation);
        Validate(attestation, requireSignature: true);

        return JsonSerializer.Serialize(new
        {
            schemaVersion = attestation.SchemaVersion,
            keyId = attestation.KeyId,
            symbol = attestation.Symbol,
            timeframe = attestation.Timeframe,
            warmEpoch = attestation.WarmEpoch.ToString("N"),
            warmGeneration = attestation.WarmGeneration,
            redisGeneration = attestation.RedisGeneration,
            capacity = attestation.Capacity,
            count = attestation.Count,
            headOpenTimeUtc = attestation.HeadOpenTimeUtc?.ToString("O", CultureInfo.InvariantCulture),
            tailOpenTimeUtc = attestation.TailOpenTimeUtc?.ToString("O", CultureInfo.InvariantCulture),
            payloadSha256 = attestation.PayloadSha256,
            signature = attestation.Signature
        });
    }

    /// <summary>
    /// Values are not normalized here, so they must already be canonical: a lowercase symbol such
    /// as "btcusdt" fails Validate's comparison with its uppercase form, and the method returns
    /// false.
    /// </summary>
    public static bool TryParseMarker(string? marker, out HotProjectionAttestationV1? attestation)
    {
        attestation = null;
        if (string.IsNullOrWhiteSpace(marker))
        {
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(marker);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var properties = root.EnumerateObject().ToArray();
            if (properties.Length != MarkerProperties.Count ||
                properties.Any(property => !MarkerProperties.Contains(property.Name)))
            {
                return false;
            }

            // Short-circuits on the first missing or mistyped property. The schema version is
            // checked before any other field is read.
            if (!TryGetInt32(root, "schemaVersion", out var schemaVersion) ||
                schemaVersion != HotProjectionAttestationV1.CurrentSchemaVersion ||
                !TryGetString(root, "keyId", out var keyId) ||
                !TryGetString(root, "symbol", out var symbol) ||
                !TryGetString(root, "timeframe", out var timeframe) ||
                !TryGetString(root, "warmEpoch", out var warmEpochText) ||
                !Guid.TryParseExact(warmEpochText, "N", out var warmEpoch) ||
                !TryGetInt64(root, "warmGeneration", out var warmGeneration) ||
                !TryGetInt64(root, "redisGeneration", out var redisGeneration) ||
                !TryGetInt32(root, "capacity", out var capacity) ||
                !TryGetInt32(root, "count", out var count) ||
                !TryGetNullableTimestamp(root, "headOpenTimeUtc", out var headOpenTimeUtc) ||
                !TryGetNullableTimestamp(root, "tailOpenTimeUtc", out var tailOpenTimeUtc) ||
                !TryGetString(root, "payloadSha256", out var payloadSha256) ||
                !TryGetString(root, "signature", out var signature))
            {
                return false;
            }

            var value = new HotProjectionAttestationV1
            {
                SchemaVersion = schemaVersion,
                KeyId = keyId,
                Symbol = symbol,
                Timeframe = timeframe,
                WarmEpoch = warmEpoch,
                WarmGeneration = warmGeneration,
                RedisGeneration = redisGeneration,
                Capacity = capacity,
                Count = count,
                HeadOpenTimeUtc = headOpenTimeUtc,
                TailOpenTimeUtc = tailOpenTimeUtc,
                PayloadSha256 = payloadSha256,
                Signature = signature
            };
            // Throws on any broken invariant or a malformed signature. The catch blocks turn that
            // into false, leaving attestation null.
            Validate(value, requireSignature: true);
            attestation = value;
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
        catch (ArgumentException)
        {
            return false;
        }
        catch (InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Field order and encoding are fixed, so reordering or adding a field changes every signature.
    /// Strings carry a length prefix, timestamps a presence byte, and the payload hash is written
    /// as its 32 raw bytes.
    /// </summary>
    private static byte[] BuildSignatureInput(HotProjectionAttestationV1 attestation)
    {
        using var stream = new MemoryStream(capacity: 512);
        stream.Write(SignatureDomain);
        WriteInt32(stream, attestation.SchemaVersion);
        WriteString(stream, attestation.KeyId);
        WriteString(stream, attestation.Symbol);
        WriteString(stream, attestation.Timeframe);
        // The epoch is signed as its 32-character "N" string, with a length prefix like any other
        // string.
        WriteString(stream, attestation.WarmEpoch.ToString("N"));
        WriteInt64(stream, attestation.WarmGeneration);
        WriteInt64(stream, attestation.RedisGeneration);
        WriteInt32(stream, attestation.Capacity);
        WriteInt32(stream, attestation.Count);
        WriteTimestamp(stream, attestation.HeadOpenTimeUtc);
        WriteTimestamp(stream, attestation.TailOpenTimeUtc);
        stream.Write(Convert.FromHexString(attestation.PayloadSha256));
        return stream.ToArray();
    }

    /// <summary>
    /// The normalize-and-compare checks accept only values already in canonical form. Because the
    /// normalizers throw ArgumentException for unusable input, callers must catch that as well as
    /// InvalidDataException.
    /// </summary>
    private static void Validate(HotProjectionAttestationV1 value, bool requireSignature)
    {
        if (value.SchemaVersion != HotProjectionAttestationV1.CurrentSchemaVersion)
        {
            throw new InvalidDataException("Unsupported hot projection attestation schema version.");
        }

        if (!string.Equals(value.KeyId, NormalizeKeyId(value.KeyId), StringComparison.Ordinal) ||
            !string.Equals(value.Symbol, NormalizeSymbol(value.Symbol), StringComparison.Ordinal) ||
            !string.Equals(value.Timeframe, NormalizeTimeframe(value.Timeframe), StringComparison.Ordinal) ||
            value.WarmEpoch == Guid.Empty ||
            value.WarmGeneration <= 0 ||
            value.RedisGeneration <= 0 ||
            value.Capacity is < 1 or > MaximumCapacity ||
            value.Count < 0 ||
            value.Count > value.Capacity ||
            (value.Count == 0) != (value.HeadOpenTimeUtc is null && value.TailOpenTimeUtc is null) ||
            (value.Count > 0 && (value.HeadOpenTimeUtc is null || value.TailOpenTimeUtc is null)) ||
            (value.HeadOpenTimeUtc.HasValue && value.HeadOpenTimeUtc.Value.Offset != TimeSpan.Zero) ||
            (value.TailOpenTimeUtc.HasValue && value.TailOpenTimeUtc.Value.Offset != TimeSpan.Zero) ||
            value.HeadOpenTimeUtc < value.TailOpenTimeUtc ||
            value.PayloadSha256.Length != 64 ||
            value.PayloadSha256.Any(character => !IsLowerHex(character)))
        {
            throw new InvalidDataException("Hot projection attestation invariants failed.");
        }

        // Only the format and the decoded length of 32 bytes are checked here; authenticity is
        // checked only in Verify.
        if (requireSignature && !TryBase64UrlDecode(value.Signature, HMACSHA256.HashSizeInBytes, out _))
        {
            throw new InvalidDataException("Hot projection attestation signature is invalid.");
        }
    }

    /// <summary>
    /// Trims first, then allows 1 to 64 ASCII letters, digits, '-', '_' or '.'. Validate therefore
    /// treats a stored id with surrounding spaces as non-canonical.
    /// </summary>
    private static string NormalizeKeyId(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var normalized = value.Trim();
        if (normalized.Length > 64 ||
            normalized.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_' and not '.'))
        {
            throw new ArgumentException("Attestation key id must use 1-64 safe ASCII characters.", nameof(value));
        }

        return normalized;
    }

    private static string NormalizeSymbol(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Trimming happens before the check, so only inner whitespace, colons or control
        // characters cause a rejection. The result is at most 128 characters and in uppercase.
        var normalized = value.Trim().ToUpperInvariant();
        if (normalized.Length > 128 ||
            normalized.Any(character => character is ':' || char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException("Attestation symbol is not a safe canonical cache key.", nameof(value));
        }

        return normalized;
    }

    private static string NormalizeTimeframe(string value)
    {
        if (!Timeframe.TryParse(value, out var timeframe))
        {
            throw new ArgumentException("Attestation timeframe is not canonical.", nameof(value));
        }

        // The canonical form is whatever Code the Timeframe type returns for the parsed value.
        return timeframe.Code;
    }

    /// <summary>
    /// Keeps the same instant but sets the offset to zero, as Validate requires.
    /// </summary>
    private static DateTimeOffset? NormalizeTimestamp(DateTimeOffset? value) =>
        value?.ToUniversalTime();

    private static void ValidateKey(ReadOnlySpan<byte> key)
    {
        if (key.Length < MinimumSigningKeyBytes)
        {
            throw new ArgumentException("Hot projection attestation key must contain at least 32 bytes.", nameof(key));
        }
    }

    private static void WriteString(Stream stream, string value)
    {
        // May throw ArgumentException for a lone surrogate. Verify catches it and returns false.
        var bytes = StrictUtf8.GetBytes(value);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes);
    }

    /// <summary>
    /// Writes 0 for null, or 1 followed by the 8 big-endian bytes of UtcTicks.
    /// </summary>
    private static void WriteTimestamp(Stream stream, DateTimeOffset? value)
    {
        if (value is null)
        {
            stream.WriteByte(0);
            return;
        }

        stream.WriteByte(1);
        WriteInt64(stream, value.Value.UtcTicks);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(int)];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(long)];
        BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static bool TryGetString(JsonElement root, string property, out string value)
    {
        value = string.Empty;
        // The assignment inside the expression stores the text; GetString does not return null for
        // an element of kind String.
        return root.TryGetProperty(property, out var element) &&
               element.ValueKind == JsonValueKind.String &&
               (value = element.GetString()!) is not null;
    }

    private static bool TryGetInt32(JsonElement root, string property, out int value)
    {
        value = 0;
        // TryGetInt32 fails for fractional or out-of-range numbers such as 2.5 or 3000000000, so
        // the marker is rejected.
        return root.TryGetProperty(property, out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetInt32(out value);
    }

    private static bool TryGetInt64(JsonElement root, string property, out long value)
    {
        value = 0;
        return root.TryGetProperty(property, out var element) &&
               element.ValueKind == JsonValueKind.Number &&
               element.TryGetInt64(out value);
    }

    private static bool TryGetNullableTimestamp(JsonElement root, string property, out DateTimeOffset? value)
    {
        value = null;
        // A missing property fails, while an explicit JSON null succeeds with a null value.
        if (!root.TryGetProperty(property, out var element))
        {
            return false;
        }

        if (element.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        // Only round-trip "O" text with a zero offset is accepted, matching what SerializeMarker
        // writes.
        if (element.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParseExact(element.GetString(), "O", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var timestamp) ||
            timestamp.Offset != TimeSpan.Zero)
        {
            return false;
        }

        value = timestamp;
        return true;
    }

    /// <summary>
    /// For a 32-byte HMAC, standard base64 gives 44 characters ending in one '='. Trimming leaves
    /// 43 characters, with '+' and '/' swapped for '-' and '_'.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> value) =>
        Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static bool TryBase64UrlDecode(string value, int expectedLength, out byte[] decoded)
    {
        decoded = [];
        // Padding, '+' and '/' are rejected, so only the unpadded URL alphabet passes.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) && character is not '-' and not '_'))
        {
            return false;
        }

        var padded = value.Replace('-', '+').Replace('_', '/');
        // Restores padding: 43 characters give 43 % 4 = 3, then (4 - 3) % 4 = 1 '=', making 44. A
        // length where length % 4 == 1 cannot be valid, so FromBase64String throws and the method
        // returns false.
        padded = padded.PadRight(padded.Length + (4 - padded.Length % 4) % 4, '=');
        try
        {
            decoded = Convert.FromBase64String(padded);
            return decoded.Length == expectedLength;
        }
        catch (FormatException)
        {
            decoded = [];
            return false;
        }
    }

    /// <summary>
    /// Uppercase 'A'-'F' are rejected, so hashes must use lowercase hex.
    /// </summary>
    private static bool IsLowerHex(char value) =>
        value is >= '0' and <= '9' or >= 'a' and <= 'f';
}
