/*
 * Implements a two-stage HMAC-SHA256 webhook scheme. URL tokens of the form v2.<payload>.<mac>
 * carry key, route, brokerage and webhook identifiers as JSON; CreateUrlToken signs them, and
 * TryValidateUrlToken checks them with the key selected by the token's own KeyId.
 * TryParseEventIdentity reads an incoming JSON body into an event identity and applies a time
 * window. Two digests are derived from it: CreateExternalDeliveryId, from the exact body bytes,
 * and CreateSemanticEventKey, from the parsed fields. Deliveries are signed and verified over one
 * newline-joined canonical request, and public constants expose header names and size limits.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Security;

public static class TradingViewWebhookSecurityProtocol
{
    /// <summary>
    /// Used as the literal first segment of every URL token and the first line of the delivery
    /// canonical request; the token JSON also carries a numeric Version of 2, which is checked
    /// separately.
    /// </summary>
    public const string Version = "v2";
    public const int MaximumUrlTokenLength = 2048;
    public const int MaximumWebhookBodyBytes = 65536;
    public const string SignatureVersionHeader = "X-PelviTra-Signature-Version";
    public const string KeyIdHeader = "X-PelviTra-Key-Id";
    public const string TimestampHeader = "X-PelviTra-Timestamp";
    public const string NonceHeader = "X-PelviTra-Nonce";
    public const string BodyHashHeader = "X-PelviTra-Body-SHA256";
    public const string SignatureHeader = "X-PelviTra-Signature";
    public const string DeliveryIdHeader = "Idempotency-Key";
    public const string RouteIdHeader = "X-PelviTra-Route-Id";
    public const string TradeIdHeader = "X-PelviTra-Trade-Id";
    public const string CorrelationIdHeader = "X-Correlation-Id";
    public const string GatewayInboxIdHeader = "X-Gateway-Inbox-Id";
    public const string GatewayAttemptHeader = "X-Gateway-Attempt";
    public const string GatewayReceivedAtHeader = "X-Gateway-Received-At";

    /// <summary>
    /// Web defaults give camelCase property names. Disallow makes deserialization throw
    /// JsonException when the token carries any unknown property, so extra fields make validation
    /// fail instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions TokenJsonOptions = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    /// <summary>
    /// Produces "v2.&lt;base64url JSON&gt;.&lt;base64url MAC&gt;". A 32-byte MAC encodes to 43
    /// characters, and neither segment contains '.', so TryValidateUrlToken can split on '.' into
    /// exactly three parts.
    /// </summary>
    public static string CreateUrlToken(
        string keyId,
        string routeId,
        string brokerageCode,
        string webhookGuid,
        ReadOnlySpan<byte> signingKey)
    {
        // Rejects keys shorter than 32 bytes before any work, the same minimum the validator
        // applies when it looks up a key.
        ValidateKey(signingKey);

        // TokenId is the first 32 hex characters of the lowercase SHA-256 route key, so two GUIDs
        // that differ only in letter case get the same TokenId. Both times are written as 0, which
        // passes the validator's non-negative check.
        var payload = new TradingViewUrlTokenV2(
            Version: 2,
            KeyId: keyId,
            RouteId: routeId,
            BrokerageCode: brokerageCode,
            WebhookGuid: webhookGuid,
            IssuedAtUnixSeconds: 0,
            ExpiresAtUnixSeconds: 0,
            TokenId: CreateWebhookRouteKey(webhookGuid)[..32]);
        // Runs after the record is built, so TokenId's length (32, within 16..64) is checked along
        // with the caller's fields. An invalid GUID has already thrown inside
        // CreateWebhookRouteKey.
        if (!HasSafeTokenFields(payload))
            throw new ArgumentException("TradingView URL token fields are invalid.");

        var encodedPayload = Base64UrlEncode(JsonSerializer.SerializeToUtf8Bytes(payload, TokenJsonOptions));
        var unsigned = $"{Version}.{encodedPayload}";
        Span<byte> mac = stackalloc byte[HMACSHA256.HashSizeInBytes];
        // The MAC covers the ASCII bytes of "v2.<encoded payload>". The encoded text is the thing
        // signed, so the validator must hash the received segment text, not a re-serialization.
        HMACSHA256.TryHashData(
            signingKey,
            Encoding.ASCII.GetBytes(unsigned),
            mac,
            out _);
        return $"{unsigned}.{Base64UrlEncode(mac)}";
    }

    /// <summary>
    /// Returns false instead of throwing for every malformed input. Checks run from cheapest to
    /// costliest: size and shape, decoding, JSON, field rules, key lookup, MAC, then timestamps.
    /// payload is set only on success.
    /// </summary>
    public static bool TryValidateUrlToken(
        string encodedToken,
        IReadOnlyDictionary<string, byte[]> signingKeys,
        out TradingViewUrlTokenV2? payload)
    {
        payload = null;
        if (string.IsNullOrWhiteSpace(encodedToken) || encodedToken.Length > MaximumUrlTokenLength)
            return false;

        // A payload or MAC containing '.' is impossible in base64url, so any count other than
        // three means the token is malformed.
        var parts = encodedToken.Split('.');
        // The payload may decode to at most 1024 bytes. The MAC must decode to exactly 32; a
        // 43-character segment decodes to 32 bytes.
        if (parts.Length != 3 ||
            !string.Equals(parts[0], Version, StringComparison.Ordinal) ||
            !TryBase64UrlDecode(parts[1], 1024, out var payloadBytes) ||
            !TryBase64UrlDecode(parts[2], HMACSHA256.HashSizeInBytes, out var providedMac) ||
            providedMac.Length != HMACSHA256.HashSizeInBytes)
        {
            return false;
        }

        TradingViewUrlTokenV2? parsed;
        try
        {
            // A JSON literal null yields a null result, which the Version check below treats as
            // failure.
            parsed = JsonSerializer.Deserialize<TradingViewUrlTokenV2>(payloadBytes, TokenJsonOptions);
        }
        catch (JsonException)
        {
            return false;
        }

        // KeyId is read from the still-unverified payload only to pick a key. Nothing from the
        // payload is returned until the MAC below matches.
        if (parsed?.Version != 2 ||
            !HasSafeTokenFields(parsed) ||
            !signingKeys.TryGetValue(parsed.KeyId, out var key) ||
            key.Length < 32)
        {
            return false;
        }

        // Rebuilds the signed text from the received segment exactly as sent, so JSON property
        // order or spacing cannot alter the bytes being checked.
        var unsigned = $"{Version}.{parts[1]}";
        Span<byte> expectedMac = stackalloc byte[HMACSHA256.HashSizeInBytes];
        HMACSHA256.TryHashData(
            key,
            Encoding.ASCII.GetBytes(unsigned),
            expectedMac,
            out _);
        // Both spans are 32 bytes, so the comparison takes the same time wherever the first
        // differing byte is.
        if (!CryptographicOperations.FixedTimeEquals(expectedMac, providedMac))
            return false;

        // Runs only after the MAC passes, so these values are known to come from the key holder.
        if (parsed.IssuedAtUnixSeconds < 0 || parsed.ExpiresAtUnixSeconds < 0)
            return false;
        payload = parsed;
        return true;
    }

    /// <summary>
    /// Returns 64 uppercase hex characters, the form CreateExternalDeliveryId and
    /// BuildDeliveryCanonicalRequest check for; both uppercase their input, so hex case never
    /// changes a signature.
    /// </summary>
    public static string ComputeBodyHashHex(ReadOnlySpan<byte> body)
    {
        return Convert.ToHexString(SHA256.HashData(body));
    }

    /// <summary>
    /// IsSafeIdentifier already excludes whitespace, so only the lowercasing changes the value.
    /// "AB12CD34EF" and "ab12cd34ef" therefore give the same 64-character lowercase hex key.
    /// </summary>
    public static string CreateWebhookRouteKey(string webhookGuid)
    {
        if (!IsSafeIdentifier(webhookGuid, 10, 64))
            throw new ArgumentException("Webhook GUID is invalid.", nameof(webhookGuid));

        var normalized = webhookGuid.Trim().ToLowerInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(normalized))).ToLowerInvariant();
    }

    public static bool TryParseEventIdentity(
        ReadOnlySpan<byte> body,
        long nowUnixMilliseconds,
        out TradingViewWebhookEventIdentity? identity)
    {
        // Convenience overload for callers that need only success and the identity; the failure
        // detail is discarded.
        return TryParseEventIdentity(body, nowUnixMilliseconds, out identity, out _);
    }

    /// <summary>
    /// Checks the body's shape and fields and builds an identity. On any rejection it returns false
    /// with a failure code plus a message; the age and future failures also carry the timestamps,
    /// the allowed difference and the normalized symbol and signal.
    /// </summary>
    public static bool TryParseEventIdentity(
        ReadOnlySpan<byte> body,
        long nowUnixMilliseconds,
        out TradingViewWebhookEventIdentity? identity,
        out TradingViewWebhookEventIdentityParseFailure? failure)
    {
        identity = null;
        failure = null;
        try
        {
            // The span is copied to an array to get memory JsonDocument can parse. Trailing
            // commas, comments and nesting deeper than 16 all raise JsonException, which the outer
            // catch reports as invalid_json.
            using var document = JsonDocument.Parse(body.ToArray(), new JsonDocumentOptions
            {
                AllowTrailingCommas = false,
                CommentHandling = JsonCommentHandling.Disallow,
                MaxDepth = 16
            });

            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                failure = Failure(
                    "payload_not_object",
                    "Webhook gövdesi bir JSON nesnesi olmalıdır.");
                return false;
            }

            string? eventIdText = null;
            string? symbolText = null;
            string? signalText = null;
            DateTimeOffset? eventTime = null;
            // JsonDocument keeps duplicate property names, so each field records whether it was
            // already seen. Names are matched case-sensitively, and unknown properties are
            // ignored.
            foreach (var property in document.RootElement.EnumerateObject())
            {
                switch (property.Name)
                {
                    // The duplicate guard comes before the type guard, so a second "eventId" is
                    // reported as a duplicate even when its value is not a string.
                    case "eventId" when eventIdText is not null:
                        failure = Failure(
                            "duplicate_event_id",
                            "eventId alanı payload içinde birden fazla kez gönderilemez.");
                        return false;
                    case "eventId" when property.Value.ValueKind != JsonValueKind.String:
                        failure = Failure(
                            "invalid_event_id",
                            "eventId alanı metin olmalıdır.");
                        return false;
                    case "eventId":
                        // The value kind is String here, so GetString returns non-null and the
                        // duplicate guard above works for later occurrences.
                        eventIdText = property.Value.GetString();
                        break;
                    case "symbol" when symbolText is not null:
                        failure = Failure(
                            "duplicate_symbol",
                            "symbol alanı payload içinde birden fazla kez gönderilemez.");
                        return false;
                    case "symbol" when property.Value.ValueKind != JsonValueKind.String:
                        failure = Failure(
                            "invalid_symbol",
                            "symbol alanı metin olmalıdır.");
                        return false;
                    case "symbol":
                        symbolText = property.Value.GetString();
                        break;
                    case "signal" when signalText is not null:
                        failure = Failure(
                            "duplicate_signal",
                            "signal alanı payload içinde birden fazla kez gönderilemez.");
                        return false;
                    case "signal" when property.Value.ValueKind != JsonValueKind.String:
                        failure = Failure(
                            "invalid_signal",
                            "signal alanı metin olmalıdır.");
                        return false;
                    case "signal":
                        signalText = property.Value.GetString();
                        break;
                    case "eventTimeUtc" when eventTime is not null:
                        failure = Failure(
                            "duplicate_event_time",
                            "eventTimeUtc alanı payload içinde birden fazla kez gönderilemez.");
                        return false;
                    case "eventTimeUtc" when property.Value.ValueKind != JsonValueKind.String:
                        failure = Failure(
                            "invalid_event_time_format",
                            "eventTimeUtc alanı UTC ISO-8601 metni olmalıdır.");
                        return false;
                    case "eventTimeUtc":
                        var eventTimeText = property.Value.GetString();
                        // Accepts 20 to 35 characters ending in 'Z'. A bare yyyy-MM-ddTHH:mm:ssZ
                        // has exactly 20 characters, and fractional seconds add to that length.
                        // Strings such as "+00:00" offsets or unsuffixed local times are rejected.
                        if (eventTimeText is null ||
                            eventTimeText.Length < 20 ||
                            eventTimeText.Length > 35 ||
                            !eventTimeText.EndsWith("Z", StringComparison.Ordinal) ||
                            !DateTimeOffset.TryParse(
                                eventTimeText,
                                CultureInfo.InvariantCulture,
                                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                                out var parsedEventTime) ||
                            parsedEventTime.Offset != TimeSpan.Zero)
                        {
                            failure = Failure(
                                "invalid_event_time_format",
                                "eventTimeUtc alanı Z ile biten geçerli bir UTC ISO-8601 zamanı olmalıdır.");
                            return false;
                        }

                        eventTime = parsedEventTime;
                        break;
                    // A tsUnix property fails the whole body even when eventTimeUtc is also
                    // present.
                    case "tsUnix":
                        failure = Failure(
                            "unsupported_event_time_field",
                            "tsUnix desteklenmiyor; eventTimeUtc alanı kullanılmalıdır.");
                        return false;
                }
            }

            // eventId is optional, but when present it must be 1 to 64 characters of the
            // event-field set, which also allows ':'.
            if (eventIdText is not null && !IsSafeEventField(eventIdText, 1, 64))
            {
                failure = Failure(
                    "invalid_event_id",
                    "eventId alanı geçerli uzunlukta yazdırılabilir metin olmalıdır.");
                return false;
            }

            // Checks run in a fixed order: eventId, symbol, signal presence, time presence, signal
            // value, age, future. A body missing both symbol and signal therefore reports
            // missing_symbol.
            if (symbolText is null)
            {
                failure = Failure(
                    "missing_symbol",
                    "Webhook payloadında symbol alanı bulunamadı.");
                return false;
            }

            if (!IsSafeEventField(symbolText, 1, 32))
            {
                failure = Failure(
                    "invalid_symbol",
                    "symbol alanı boş olmamalı ve en fazla 32 yazdırılabilir karakter içermelidir.");
                return false;
            }

            if (signalText is null)
            {
                failure = Failure(
                    "missing_signal",
                    "Webhook payloadında signal alanı bulunamadı.");
                return false;
            }

            if (eventTime is null)
            {
                failure = Failure(
                    "missing_event_time",
                    "Webhook payloadında eventTimeUtc alanı bulunamadı.");
                return false;
            }

            // Trim and lowercase are applied before the set check, so " BUY " is accepted as
            // "buy". The signal has no separate length or character check, since only these four
            // values pass.
            var signal = signalText.Trim().ToLowerInvariant();
            if (signal is not ("buy" or "sell" or "long" or "short"))
            {
                failure = Failure(
                    "invalid_signal",
                    "signal alanı buy, sell, long veya short olmalıdır.");
                return false;
            }

            var eventTimestamp = eventTime.Value.ToUnixTimeMilliseconds();
            // The window is 86,400,000 ms in the past and 300,000 ms in the future. With now = N,
            // an event at N - 86,400,001 is too old and is reported as 86400 seconds old.
            const long maximumAgeMilliseconds = 24L * 60L * 60L * 1000L;
            const long maximumFutureMilliseconds = 5L * 60L * 1000L;
            if (eventTimestamp < nowUnixMilliseconds - maximumAgeMilliseconds)
            {
                var elapsedMilliseconds = nowUnixMilliseconds - eventTimestamp;
                failure = Failure(
                    "event_time_too_old",
                    $"eventTimeUtc={UtcTimestamp(eventTimestamp)}, kabulZamaniUtc=" +
                    $"{UtcTimestamp(nowUnixMilliseconds)}; sinyal {ElapsedSeconds(elapsedMilliseconds)} saniye eski, " +
                    $"izin verilen en fazla geçmiş farkı {maximumAgeMilliseconds / 1000L} saniyedir.",
                    eventTimestamp,
                    nowUnixMilliseconds,
                    maximumAgeMilliseconds,
                    symbolText.Trim().ToUpperInvariant(),
                    signal);
                return false;
            }

            if (eventTimestamp > nowUnixMilliseconds + maximumFutureMilliseconds)
            {
                var elapsedMilliseconds = eventTimestamp - nowUnixMilliseconds;
                failure = Failure(
                    "event_time_too_far_in_future",
                    $"eventTimeUtc={UtcTimestamp(eventTimestamp)}, kabulZamaniUtc=" +
                    $"{UtcTimestamp(nowUnixMilliseconds)}; sinyal {ElapsedSeconds(elapsedMilliseconds)} saniye ileride, " +
                    $"izin verilen en fazla gelecek farkı {maximumFutureMilliseconds / 1000L} saniyedir.",
                    eventTimestamp,
                    nowUnixMilliseconds,
                    maximumFutureMilliseconds,
                    symbolText.Trim().ToUpperInvariant(),
                    signal);
                return false;
            }

            // The symbol is trimmed and uppercased, so bodies that differ only in symbol case
            // yield the same identity and semantic key.
            identity = new TradingViewWebhookEventIdentity(
                eventIdText?.Trim(),
                eventTimestamp,
                symbolText.Trim().ToUpperInvariant(),
                signal);
            return true;
        }
        catch (JsonException)
        {
            failure = Failure(
                "invalid_json",
                "Webhook gövdesi geçerli JSON olarak ayrıştırılamadı.");
            return false;
        }
    }

    /// <summary>
    /// Central constructor for failures; the optional values are filled only for the time-window
    /// failures.
    /// </summary>
    private static TradingViewWebhookEventIdentityParseFailure Failure(
        string code,
        string safeDetail,
        long? eventTimestampUnixMilliseconds = null,
        long? referenceTimestampUnixMilliseconds = null,
        long? allowedDifferenceMilliseconds = null,
        string? observedSymbol = null,
        string? observedSignal = null)
    {
        return new TradingViewWebhookEventIdentityParseFailure(
            code,
            safeDetail,
            eventTimestampUnixMilliseconds,
            referenceTimestampUnixMilliseconds,
            allowedDifferenceMilliseconds,
            observedSymbol,
            observedSignal);
    }

    /// <summary>
    /// Integer division truncates toward zero, so 86,400,999 ms reports 86400 seconds; Math.Max
    /// keeps the figure non-negative.
    /// </summary>
    private static long ElapsedSeconds(long elapsedMilliseconds)
    {
        return Math.Max(0, elapsedMilliseconds / 1000L);
    }

    /// <summary>
    /// Formats as round-trip "O" text; the offset is zero, so the text ends in "+00:00".
    /// </summary>
    private static string UtcTimestamp(long timestampUnixMilliseconds)
    {
        return DateTimeOffset.FromUnixTimeMilliseconds(timestampUnixMilliseconds)
            .ToString("O", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Result is "tvd-" plus 48 uppercase hex characters, 52 in total. That fits the 16..64
    /// deliveryId limit in BuildDeliveryCanonicalRequest. It depends on the exact body hash, so any
    /// byte change in the body gives a new id.
    /// </summary>
    public static string CreateExternalDeliveryId(string tokenId, string webhookGuid, string bodyHashHex)
    {
        if (!IsSafeIdentifier(tokenId, 16, 64) ||
            !IsSafeIdentifier(webhookGuid, 10, 64) ||
            bodyHashHex.Length != 64 ||
            !bodyHashHex.All(Uri.IsHexDigit))
        {
            throw new ArgumentException("Webhook delivery identity is invalid.");
        }

        // None of the inputs can contain '\n', so the newline separators keep field boundaries
        // unambiguous. The hash is uppercased so hex case does not change the id.
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(
            $"{tokenId}\n{webhookGuid}\n{bodyHashHex.ToUpperInvariant()}"));
        return "tvd-" + Convert.ToHexString(digest)[..48];
    }

    /// <summary>
    /// Unlike the delivery id, this key comes from parsed fields. Bodies that differ only in
    /// whitespace, field order or ignored properties map to the same "tve-" key for a given GUID.
    /// </summary>
    public static string CreateSemanticEventKey(
        string webhookGuid,
        TradingViewWebhookEventIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(identity);
        if (!IsSafeIdentifier(webhookGuid, 10, 64))
            throw new ArgumentException("Webhook GUID is invalid.", nameof(webhookGuid));

        // An absent EventId is written as "-". The timestamp is in invariant culture, so the key
        // does not depend on the current culture.
        var canonical = string.Join(
            '\n',
            webhookGuid,
            identity.EventId ?? "-",
            identity.TimestampUnixMilliseconds.ToString(CultureInfo.InvariantCulture),
            identity.Symbol,
            identity.Signal);
        return "tve-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..48];
    }

    /// <summary>
    /// Throws on a short key and, through BuildDeliveryCanonicalRequest, on any malformed field;
    /// the result is a 43-character base64url MAC.
    /// </summary>
    public static string CreateDeliverySignature(
        ReadOnlySpan<byte> signingKey,
        string keyId,
        string routeId,
        long timestamp,
        string nonce,
        string method,
        string pathAndQuery,
        string bodyHashHex,
        string deliveryId)
    {
        ValidateKey(signingKey);
        var canonical = BuildDeliveryCanonicalRequest(
            keyId,
            routeId,
            timestamp,
            nonce,
            method,
            pathAndQuery,
            bodyHashHex,
            deliveryId);
        return Base64UrlEncode(HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(canonical)));
    }

    /// <summary>
    /// Mirrors CreateDeliverySignature but returns false instead of throwing: for a short key, a
    /// signature that is not 32 decoded bytes, or fields the canonical builder rejects.
    /// </summary>
    public static bool VerifyDeliverySignature(
        ReadOnlySpan<byte> signingKey,
        string keyId,
        string routeId,
        long timestamp,
        string nonce,
        string method,
        string pathAndQuery,
        string bodyHashHex,
        string deliveryId,
        string providedSignature)
    {
        if (signingKey.Length < 32 ||
            !TryBase64UrlDecode(providedSignature, HMACSHA256.HashSizeInBytes, out var provided) ||
            provided.Length != HMACSHA256.HashSizeInBytes)
        {
            return false;
        }

        string canonical;
        try
        {
            canonical = BuildDeliveryCanonicalRequest(
                keyId,
                routeId,
                timestamp,
                nonce,
                method,
                pathAndQuery,
                bodyHashHex,
                deliveryId);
        }
        catch (ArgumentException)
        {
            return false;
        }

        // The fresh MAC and the decoded signature are both 32 bytes, so the comparison runs in
        // constant time.
        return CryptographicOperations.FixedTimeEquals(
            HMACSHA256.HashData(signingKey, Encoding.UTF8.GetBytes(canonical)),
            provided);
    }

    /// <summary>
    /// Both signing and verification build the same nine newline-separated lines. The method and
    /// body hash are uppercased, so "post" and "POST" sign identically. The timestamp is bound into
    /// the MAC without any clock comparison in this method.
    /// </summary>
    public static string BuildDeliveryCanonicalRequest(
        string keyId,
        string routeId,
        long timestamp,
        string nonce,
        string method,
        string pathAndQuery,
        string bodyHashHex,
        string deliveryId)
    {
        // Identifiers cannot contain '\n', and the path must start with "/" and be at most 2048
        // characters. Nonces must be 16 to 128 characters.
        if (!IsSafeIdentifier(keyId, 1, 32) ||
            !IsSafeIdentifier(routeId, 1, 64) ||
            !IsSafeIdentifier(nonce, 16, 128) ||
            !IsSafeIdentifier(deliveryId, 16, 64) ||
            bodyHashHex.Length != 64 ||
            !bodyHashHex.All(Uri.IsHexDigit) ||
            string.IsNullOrWhiteSpace(method) ||
            string.IsNullOrWhiteSpace(pathAndQuery) ||
            pathAndQuery.Length > MaximumUrlTokenLength ||
            !pathAndQuery.StartsWith("/", StringComparison.Ordinal))
        {
            throw new ArgumentException("Signed delivery fields are invalid.");
        }

        return string.Join(
            '\n',
            Version,
            keyId,
            routeId,
            timestamp.ToString(CultureInfo.InvariantCulture),
            nonce,
            method.ToUpperInvariant(),
            pathAndQuery,
            bodyHashHex.ToUpperInvariant(),
            deliveryId);
    }

    /// <summary>
    /// Null gives false. Only ASCII letters, digits, '-', '.' and '_' pass, which excludes
    /// whitespace, newlines and ':' from every identifier field.
    /// </summary>
    public static bool IsSafeIdentifier(string? value, int minimumLength, int maximumLength)
    {
        return value is not null &&
               value.Length >= minimumLength &&
               value.Length <= maximumLength &&
               value.All(character => char.IsAsciiLetterOrDigit(character) ||
                                     character is '-' or '.' or '_');
    }

    /// <summary>
    /// Converts to the URL-safe alphabet and drops '=' padding; TryBase64UrlDecode rejects '=', so
    /// only unpadded text round-trips.
    /// </summary>
    public static string Base64UrlEncode(ReadOnlySpan<byte> value)
    {
        return Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    /// <summary>
    /// The length cap allows a few characters beyond the encoded size of maximumBytes: 48
    /// characters for 32 bytes, and 1372 for 1024.
    /// </summary>
    private static bool TryBase64UrlDecode(string value, int maximumBytes, out byte[] bytes)
    {
        bytes = [];
        if (string.IsNullOrWhiteSpace(value) ||
            value.Length > ((maximumBytes + 2) / 3 * 4) + 4 ||
            value.Any(character => !char.IsAsciiLetterOrDigit(character) &&
                                   character is not '-' and not '_'))
        {
            return false;
        }

        var normalized = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: 43 characters get one '=', and 42 get two. A
        // length of 41 gets three, which is not valid base64 and fails in the decode below.
        normalized = normalized.PadRight(normalized.Length + ((4 - normalized.Length % 4) % 4), '=');
        // One spare byte makes oversized input detectable. Decoding either fails for lack of space
        // or writes more than maximumBytes, and both cases return false.
        var buffer = new byte[maximumBytes + 1];
        if (!Convert.TryFromBase64String(normalized, buffer, out var written) ||
            written > maximumBytes)
        {
            return false;
        }

        bytes = buffer[..written];
        return true;
    }

    /// <summary>
    /// Applies the same length limits to the token fields that the delivery canonical request uses
    /// for keyId and routeId.
    /// </summary>
    private static bool HasSafeTokenFields(TradingViewUrlTokenV2 payload)
    {
        return IsSafeIdentifier(payload.KeyId, 1, 32) &&
               IsSafeIdentifier(payload.RouteId, 1, 64) &&
               IsSafeIdentifier(payload.BrokerageCode, 1, 64) &&
               IsSafeIdentifier(payload.WebhookGuid, 10, 64) &&
               IsSafeIdentifier(payload.TokenId, 16, 64);
    }

    /// <summary>
    /// Same rule as IsSafeIdentifier, but ':' is also allowed, so a symbol in prefix:ticker form is
    /// accepted.
    /// </summary>
    private static bool IsSafeEventField(string? value, int minimumLength, int maximumLength)
    {
        return value is not null &&
               value.Length >= minimumLength &&
               value.Length <= maximumLength &&
               value.All(character => char.IsAsciiLetterOrDigit(character) ||
                                     character is '-' or '.' or ':' or '_');
    }

    /// <summary>
    /// The 32-byte minimum matches the HMAC-SHA256 output size; shorter keys are refused when
    /// creating tokens or signatures.
    /// </summary>
    private static void ValidateKey(ReadOnlySpan<byte> signingKey)
    {
        if (signingKey.Length < 32)
            throw new ArgumentException("HMAC keys must contain at least 32 bytes.");
    }
}

/// <summary>
/// As built by TryParseEventIdentity: EventId is trimmed or null, the timestamp is Unix
/// milliseconds, Symbol is uppercased, and Signal is one of buy, sell, long or short.
/// </summary>
public sealed record TradingViewWebhookEventIdentity(
    string? EventId,
    long TimestampUnixMilliseconds,
    string Symbol,
    string Signal);
