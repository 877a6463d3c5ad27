/*
 * Creates a timestamped HMAC-SHA256 proof for a console market-data token, keyed by a 32-byte
 * secret read from configuration. FromConfiguration returns null when no key is configured, so
 * callers must handle a missing proof. The signed text binds a fixed version label, the
 * Unix-seconds timestamp and the token.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using System.Text;

namespace PelviTra.Contracts.MarketData;

public sealed class ConsoleMarketDataGatewayProof
{
    public const string ConfigurationKey = "ConsoleMarketData:GatewayProofKey";
    public const string HeaderName = "X-PelviTra-Console-MarketData-Proof";
    public const int MaximumTokenLength = 16 * 1024;

    private const int KeyLength = 32;
    private const int MaximumAgeSeconds = 30;
    private const int MaximumClockSkewSeconds = 5;

    private readonly byte[] _key;

    private ConsoleMarketDataGatewayProof(byte[] key)
    {
        _key = key;
    }

    public static ConsoleMarketDataGatewayProof? FromConfiguration(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var key = new byte[KeyLength];
        // The buffer is exactly 32 bytes, so longer decodings fail and shorter ones are rejected
        // by the count check.
        if (!Convert.TryFromBase64String(value, key, out var written) || written != KeyLength)
            throw new InvalidOperationException($"{ConfigurationKey} must be a Base64-encoded {KeyLength}-byte key.");

        return new ConsoleMarketDataGatewayProof(key);
    }

    public string Create(string token, DateTimeOffset now)
    {
        var timestamp = now.ToUnixTimeSeconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Yields "<unix seconds>.<44-char Base64 MAC>", because a 32-byte MAC encodes to 44 Base64
        // characters.
        return timestamp + "." + Convert.ToBase64String(Sign(timestamp, token));
    }

    private byte[] Sign(string timestamp, string token)
        => HMACSHA256.HashData(_key, Encoding.UTF8.GetBytes("console-market-data-v1\n" + timestamp + "\n" + token));
}
