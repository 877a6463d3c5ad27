using System.Security.Cryptography;
using System.Text.Json;

namespace PelviTra.Contracts.Caching;

/// <summary>
/// Signed fence for a Redis hot projection. It binds the serving
/// generation to the source sequence, the Merkle root of the
/// window payload, and a signature made with the named key.
/// </summary>
public sealed record HotProjectionAttestationV2
{
    public const int CurrentSchemaVersion = 2;

    /// <summary>
    /// Defaults to the current version, so a JSON payload that omits this field deserializes as
    /// version 2.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string KeyId { get; init; } = string.Empty;
    public string Symbol { get; init; } = string.Empty;
    public string Timeframe { get; init; } = string.Empty;
    public Guid SourceEpoch { get; init; }
    public long SourceSequence { get; init; }
    public long RedisGeneration { get; init; }
    public int Capacity { get; init; }
    public int Count { get; init; }
    public int HeadSlot { get; init; }
    public DateTimeOffset? HeadOpenTimeUtc { get; init; }
    public DateTimeOffset? TailOpenTimeUtc { get; init; }
    /// <summary>
    /// Empty until assigned; this record does no check of root or signature against its other
    /// fields.
    /// </summary>
    public string MerkleRoot { get; init; } = string.Empty;
    public string Signature { get; init; } = string.Empty;
}
