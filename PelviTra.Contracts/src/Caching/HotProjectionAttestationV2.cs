/*
 * Builds and checks keyed Merkle trees over the fixed-size ring of slots in a hot OHLC frame, and
 * signs, verifies, serializes and parses the attestation marker that carries the tree root.
 * Payloads arrive newest first and are placed into physical slots by rotating from HeadSlot. Every
 * slot up to the next power of two gets an HMAC-SHA256 leaf tagged with its slot, and internal
 * nodes are domain-prefixed SHA-256 over their two children. The tree is one flat byte array in
 * heap order (node 0 is the root, the children of i are 2i+1 and 2i+2, leaves come last), so its
 * first leafCount-1 nodes form the internal-node sidecar that root checks and in-place updates
 * use. A marker is made with CreateSigned, written by SerializeMarker and read by TryParseMarker,
 * which checks shape and invariants but not the signature, so Verify or VerifyPage must follow.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using PelviTra.Contracts.Primitives;

namespace PelviTra.Contracts.Caching;

/// <summary>
/// Generic, authenticated marker and Merkle tree over every physical slot in a hot OHLC frame.
/// </summary>
public sealed record HotProjectionAttestationV2
{
    /// <summary>
    /// Validate rejects any value but 2, and TryParseMarker refuses other versions before building
    /// a record.
    /// </summary>
    public int SchemaVersion { get; init; } = 2;

    /// <summary>
    /// Must already be canonical, meaning trimmed, at most 64 characters, and only ASCII letters,
    /// digits, '-', '.' or '_'. Validate compares it with its normalized form.
    /// </summary>
    public required string KeyId { get; init; }

    /// <summary>
    /// Stored upper-cased and trimmed. A parsed lower-case symbol fails Validate because it differs
    /// from its normalized form, for example "abc" against "ABC".
    /// </summary>
    public required string Symbol { get; init; }

    public required string Timeframe { get; init; }

    /// <summary>
    /// Guid.Empty is rejected. The value is signed and serialized in the 32-digit "N" form.
    /// </summary>
    public required Guid SourceEpoch { get; init; }

    /// <summary>
    /// Must be positive, as must RedisGeneration. Both are signed as big-endian 64-bit integers.
    /// </summary>
    public required long SourceSequence { get; init; }

    public required long RedisGeneration { get; init; }

    /// <summary>
    /// Must be between 1 and MaximumCapacity. It fixes the tree size: capacity 5 pads to 8 leaves
    /// and 15 nodes.
    /// </summary>
    public required int Capacity { get; init; }

    public required int Count { get; init; }

    /// <summary>
    /// Physical slot of the newest entry, logical index 0. VerifyPage rotates newest-first payloads
    /// from here, so a wrong head yields a different root.
    /// </summary>
    public required int HeadSlot { get; init; }

    /// <summary>
    /// Null exactly when Count is 0. Otherwise both times need a zero offset, must be equal when
    /// Count is 1, and the head must be strictly later than the tail when Count is above 1.
    /// </summary>
    public DateTimeOffset? HeadOpenTimeUtc { get; init; }

    public DateTimeOffset? TailOpenTimeUtc { get; init; }

    /// <summary>
    /// Exactly 64 lower-case hex characters, the 32-byte root. It is signed as raw bytes, not as
    /// text.
    /// </summary>
    public required string MerkleRoot { get; init; }

    /// <summary>
    /// Empty until CreateSigned fills it with the unpadded base64url form of a 32-byte HMAC, which
    /// is 43 characters.
    /// </summary>
    public string Signature { get; init; } = string.Empty;
}

public static class HotProjectionAttestationV2Codec
{
    /// <summary>
    /// SHA-256 and HMAC-SHA256 output size. Every tree node occupies exactly this many bytes in the
    /// flat array.
    /// </summary>
    public const int HashBytes = 32;
    /// <summary>
    /// Pads to 2048 leaves, so the largest full tree is 4095 nodes or 131040 bytes, and its sidecar
    /// is 2047 nodes or 65504 bytes.
    /// </summary>
    public const int MaximumCapacity = 2_000;
    private const int MinimumSigningKeyBytes = 32;

    /// <summary>
    /// Each hash kind gets its own prefix, so a payload leaf, an empty leaf, an internal node and a
    /// signature input can never share a preimage.
    /// </summary>
    private static readonly byte[] PayloadLeafDomain = "pelvitra:hot-ohlc-merkle-leaf:v2\0"u8.ToArray();
    private static readonly byte[] EmptyLeafDomain = "pelvitra:hot-ohlc-merkle-empty:v2\0"u8.ToArray();
    private static readonly byte[] InternalNodeDomain = "pelvitra:hot-ohlc-merkle-node:v2\0"u8.ToArray();
    private static readonly byte[] SignatureDomain = "pelvitra:hot-ohlc-attestation:v2\0"u8.ToArray();
    /// <summary>
    /// No byte-order mark, and it throws on unpaired surrogates instead of substituting. The
    /// resulting EncoderFallbackException derives from ArgumentException, so verifiers that catch
    /// ArgumentException report false.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// The exact JSON property names a marker must have. TryParseMarker rejects objects with any
    /// other name or a different property count.
    /// </summary>
    private static readonly HashSet<string> MarkerProperties = new(StringComparer.Ordinal)
    {
        "schemaVersion",
        "keyId",
        "symbol",
        "timeframe",
        "sourceEpoch",
        "sourceSequence",
        "redisGeneration",
        "capacity",
        "count",
        "headSlot",
        "headOpenTimeUtc",
        "tailOpenTimeUtc",
        "merkleRoot",
        "signature"
    };

    /// <summary>
    /// Returns the smallest power of two not below capacity by doubling from 1. Capacity 1 gives 1,
    /// 5 gives 8, 2000 gives 2048.
    /// </summary>
    public static int ResolveLeafCount(int capacity)
    {
        ValidateCapacity(capacity);

        var value = 1;
        while (value < capacity)
        {
            value <<= 1;
        }

        return value;
    }

    /// <summary>
    /// A perfect binary tree with L leaves has 2L-1 nodes. checked() turns any overflow into an
    /// exception instead of a wrapped size.
    /// </summary>
    public static int ResolveFullNodeCount(int capacity)
        => checked(ResolveLeafCount(capacity) * 2 - 1);

    /// <summary>
    /// Zero for capacity 1, where the single leaf is itself the root and no sidecar exists.
    /// </summary>
    public static int ResolveInternalNodeCount(int capacity)
        => ResolveLeafCount(capacity) - 1;

    public static int ResolveFullTreeByteLength(int capacity)
        => checked(ResolveFullNodeCount(capacity) * HashBytes);

    public static int ResolveInternalNodeByteLength(int capacity)
        => checked(ResolveInternalNodeCount(capacity) * HashBytes);

    public static int ResolveNodeByteOffset(int nodeIndex)
    {
        if (nodeIndex < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(nodeIndex));
        }

        return checked(nodeIndex * HashBytes);
    }

    /// <summary>
    /// Maps a newest-first position to a ring slot. For head 3 and capacity 5, logical 4 gives
    /// (3+4)%5 = 2.
    /// </summary>
    public static int ResolvePhysicalSlot(int headSlot, int logicalIndex, int capacity)
    {
        ValidateCapacity(capacity);
        ValidatePhysicalSlot(headSlot, capacity, nameof(headSlot));

        if (logicalIndex is < 0 || logicalIndex >= capacity)
        {
            throw new ArgumentOutOfRangeException(nameof(logicalIndex));
        }

        return (headSlot + logicalIndex) % capacity;
    }

    /// <summary>
    /// Leaves follow the leafCount-1 internal nodes in heap order. For capacity 5, slot 2 is node
    /// 7+2 = 9.
    /// </summary>
    public static int ResolveLeafNodeIndex(int capacity, int physicalSlot)
    {
        ValidateCapacity(capacity);
        ValidatePhysicalSlot(physicalSlot, capacity, nameof(physicalSlot));
        var leafCount = ResolveLeafCount(capacity);
        return leafCount - 1 + physicalSlot;
    }

    /// <summary>
    /// Walks from the leaf up to the root and collects each level's sibling, leaf level first. Odd
    /// heap indices are left children, so their sibling is index+1, and even ones take index-1. For
    /// capacity 5 and slot 2: node 9 gives sibling 10 and parent 4, then sibling 3 and parent 1,
    /// then sibling 2, which yields [10, 3, 2].
    /// </summary>
    public static IReadOnlyList<int> ResolveProofNodeIndices(int capacity, int physicalSlot)
    {
        var index = ResolveLeafNodeIndex(capacity, physicalSlot);
        var indices = new List<int>();

        while (index > 0)
        {
            indices.Add((index & 1) == 0 ? index - 1 : index + 1);
            index = (index - 1) / 2;
        }

        return indices;
    }

    /// <summary>
    /// Keeps only siblings stored in the sidecar. In the capacity 5, slot 2 case, 10 is a leaf and
    /// is dropped, leaving [3, 2].
    /// </summary>
    public static IReadOnlyList<int> ResolveInternalProofNodeIndices(int capacity, int physicalSlot)
    {
        var internalCount = ResolveInternalNodeCount(capacity);
        return ResolveProofNodeIndices(capacity, physicalSlot).Where(index => index < internalCount).ToArray();
    }

    /// <summary>
    /// Lists the ancestors that change when a leaf changes, from parent to root. Slot 2 at capacity
    /// 5 gives [4, 1, 0].
    /// </summary>
    public static IReadOnlyList<int> ResolveUpdateNodeIndices(int capacity, int physicalSlot)
    {
        var index = ResolveLeafNodeIndex(capacity, physicalSlot);
        var indices = new List<int>();

        while (index > 0)
        {
            index = (index - 1) / 2;
            indices.Add(index);
        }

        return indices;
    }

    /// <summary>
    /// Converts the ring view into a slot map. Logical index i goes to (headSlot+i)%capacity, so
    /// with at most capacity payloads no two share a slot and Dictionary.Add cannot meet a
    /// duplicate.
    /// </summary>
    public static byte[] BuildTree(
        ReadOnlySpan<byte> signingKey,
        int capacity,
        int headSlot,
        IReadOnlyList<string> newestFirstPayloads)
    {
        ArgumentNullException.ThrowIfNull(newestFirstPayloads);
        ValidateCapacity(capacity);
        ValidatePhysicalSlot(headSlot, capacity, nameof(headSlot));

        if (newestFirstPayloads.Count > capacity)
        {
            throw new ArgumentOutOfRangeException(nameof(newestFirstPayloads));
        }

        var slotPayloads = new Dictionary<int, string>(newestFirstPayloads.Count);
        for (var logicalIndex = 0; logicalIndex < newestFirstPayloads.Count; logicalIndex++)
        {
            var payload = newestFirstPayloads[logicalIndex];
            ArgumentNullException.ThrowIfNull(payload);
            slotPayloads.Add(ResolvePhysicalSlot(headSlot, logicalIndex, capacity), payload);
        }

        return BuildTree(signingKey, capacity, slotPayloads);
    }

    /// <summary>
    /// Hashes every leaf position, not only occupied ones, so the root commits to which slots are
    /// empty as well as to their contents.
    /// </summary>
    public static byte[] BuildTree(
        ReadOnlySpan<byte> signingKey,
        int capacity,
        IReadOnlyDictionary<int, string> slotPayloads)
    {
        ArgumentNullException.ThrowIfNull(slotPayloads);
        ValidateKey(signingKey);
        ValidateCapacity(capacity);

        if (slotPayloads.Count > capacity)
        {
            throw new ArgumentOutOfRangeException(nameof(slotPayloads));
        }

        var leafCount = ResolveLeafCount(capacity);
        var tree = new byte[ResolveFullTreeByteLength(capacity)];

        // All slots and payloads are checked before any hashing, so bad input throws before work
        // is done.
        foreach (var (slot, payload) in slotPayloads)
        {
            ValidatePhysicalSlot(slot, capacity, nameof(slotPayloads));
            ArgumentNullException.ThrowIfNull(payload);
        }

        // Slots at or above capacity are padding and always take the empty-leaf hash for their own
        // slot number. ComputeEmptyLeafHash accepts them because its bound is 2048, not capacity.
        for (var slot = 0; slot < leafCount; slot++)
        {
            var hash = slot < capacity && slotPayloads.TryGetValue(slot, out var payload)
                ? ComputeLeafHash(signingKey, slot, payload)
                : ComputeEmptyLeafHash(signingKey, slot);
            hash.CopyTo(WritableNode(tree, leafCount - 1 + slot));
        }

        // Children of node n sit at 2n+1 and 2n+2, which are always higher indices. Filling from
        // leafCount-2 down to 0 therefore finds both children already hashed. Capacity 5 fills
        // nodes 6 through 0 from leaves 7 through 14.
        for (var node = leafCount - 2; node >= 0; node--)
        {
            ComputeInternalHash(
                ReadOnlyNode(tree, (node * 2) + 1),
                ReadOnlyNode(tree, (node * 2) + 2))
                .CopyTo(WritableNode(tree, node));
        }

        return tree;
    }

    /// <summary>
    /// Builds the whole tree and then keeps only the leading internal nodes, which in heap order
    /// form one contiguous prefix. Capacity 1 yields an empty array.
    /// </summary>
    public static byte[] BuildInternalNodes(
        ReadOnlySpan<byte> signingKey,
        int capacity,
        int headSlot,
        IReadOnlyList<string> newestFirstPayloads)
        => BuildTree(signingKey, capacity, headSlot, newestFirstPayloads)
            .AsSpan(0, ResolveInternalNodeByteLength(capacity))
            .ToArray();

    public static byte[] ComputeRoot(
        ReadOnlySpan<byte> signingKey,
        int capacity,
        int headSlot,
        IReadOnlyList<string> newestFirstPayloads)
        => ReadRoot(BuildTree(signingKey, capacity, headSlot, newestFirstPayloads));

    /// <summary>
    /// Leaf preimage: domain, signed physical slot, then strict UTF-8 payload.
    /// </summary>
    public static byte[] ComputeLeafHash(
        ReadOnlySpan<byte> signingKey,
        int physicalSlot,
        string rawPayload)
    {
        ArgumentNullException.ThrowIfNull(rawPayload);
        ValidateKey(signingKey);
        // Accepts any slot below 2048 rather than a given capacity, so padding slots can be hashed
        // too.
        ValidateLogicalLeafSlot(physicalSlot);

        return ComputeLeafHashCore(
            signingKey,
            PayloadLeafDomain,
            physicalSlot,
            StrictUtf8.GetBytes(rawPayload));
    }

    /// <summary>
    /// Uses the same slot encoding as a payload leaf but a different domain. An empty payload "" at
    /// slot 3 and an empty slot 3 therefore hash differently.
    /// </summary>
    public static byte[] ComputeEmptyLeafHash(ReadOnlySpan<byte> signingKey, int physicalSlot)
    {
        ValidateKey(signingKey);
        ValidateLogicalLeafSlot(physicalSlot);
        return ComputeLeafHashCore(
            signingKey,
            EmptyLeafDomain,
            physicalSlot,
            ReadOnlySpan<byte>.Empty);
    }

    /// <summary>
    /// The check keeps the preimage at a fixed length of domain plus 64 bytes, so left and right
    /// boundaries cannot shift.
    /// </summary>
    public static byte[] ComputeInternalHash(ReadOnlySpan<byte> left, ReadOnlySpan<byte> right)
    {
        if (left.Length != HashBytes || right.Length != HashBytes)
        {
            throw new ArgumentException("Merkle child hashes must be SHA-256 digests.");
        }

        var buffer = new byte[InternalNodeDomain.Length + (HashBytes * 2)];
        InternalNodeDomain.CopyTo(buffer, 0);
        left.CopyTo(buffer.AsSpan(InternalNodeDomain.Length, HashBytes));
        right.CopyTo(buffer.AsSpan(InternalNodeDomain.Length + HashBytes, HashBytes));
        return SHA256.HashData(buffer);
    }

    /// <summary>
    /// The root is node 0, the first 32 bytes. Only the length shape is checked here, not whether
    /// it fits a given capacity.
    /// </summary>
    public static byte[] ReadRoot(ReadOnlySpan<byte> fullTree)
    {
        if (fullTree.Length < HashBytes || fullTree.Length % HashBytes != 0)
        {
            throw new ArgumentException("Merkle tree bytes are invalid.", nameof(fullTree));
        }

        return fullTree[..HashBytes].ToArray();
    }

    public static string RootHex(ReadOnlySpan<byte> fullTree)
        => Convert.ToHexString(ReadRoot(fullTree)).ToLowerInvariant();

    /// <summary>
    /// The sidecar also starts at node 0, so its first 32 bytes are the root. Capacity 1 passes the
    /// length check with 0 bytes and is then refused, because that tree's root is its leaf.
    /// </summary>
    public static byte[] ReadInternalRoot(ReadOnlySpan<byte> internalNodes, int capacity)
    {
        ValidateInternalNodes(internalNodes, capacity);
        if (ResolveInternalNodeCount(capacity) == 0)
        {
            throw new ArgumentException(
                "A single-leaf tree has no internal-node sidecar.",
                nameof(internalNodes));
        }

        return internalNodes[..HashBytes].ToArray();
    }

    /// <summary>
    /// A short expected root and every ArgumentException from length or capacity checks, including
    /// ArgumentOutOfRangeException, become false. A match is compared in fixed time.
    /// </summary>
    public static bool VerifyInternalRoot(
        ReadOnlySpan<byte> internalNodes,
        int capacity,
        ReadOnlySpan<byte> expectedRoot)
    {
        if (expectedRoot.Length != HashBytes)
        {
            return false;
        }

        try
        {
            return CryptographicOperations.FixedTimeEquals(
                ReadInternalRoot(internalNodes, capacity),
                expectedRoot);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns sibling hashes in leaf-to-root order, the order ComputeRootFromProof consumes them.
    /// The tree must be exactly the full length for the capacity.
    /// </summary>
    public static IReadOnlyList<byte[]> ExtractProof(
        ReadOnlySpan<byte> fullTree,
        int capacity,
        int physicalSlot)
    {
        ValidateFullTree(fullTree, capacity);
        var indices = ResolveProofNodeIndices(capacity, physicalSlot);
        var siblings = new byte[indices.Count][];

        for (var depth = 0; depth < indices.Count; depth++)
        {
            siblings[depth] = ReadOnlyNode(fullTree, indices[depth]).ToArray();
        }

        return siblings;
    }

    public static byte[] ComputeRootFromProof(
        int capacity,
        int physicalSlot,
        ReadOnlySpan<byte> leafHash,
        IReadOnlyList<byte[]> siblings)
    {
        ArgumentNullException.ThrowIfNull(siblings);

        // Also validates capacity, which makes the slot check that follows meaningful.
        var leafCount = ResolveLeafCount(capacity);
        ValidatePhysicalSlot(physicalSlot, capacity, nameof(physicalSlot));

        if (leafHash.Length != HashBytes)
        {
            throw new ArgumentException("A Merkle leaf must be a SHA-256 digest.", nameof(leafHash));
        }

        // Tree height is log2 of the leaf count: 8 leaves give depth 3, and capacity 1 gives depth
        // 0, where the leaf hash is returned as the root with no siblings.
        var depth = 0;
        for (var value = leafCount; value > 1; value >>= 1)
        {
            depth++;
        }

        if (siblings.Count != depth ||
            siblings.Any(sibling => sibling is null || sibling.Length != HashBytes))
        {
            throw new ArgumentException("Merkle proof depth is invalid.", nameof(siblings));
        }

        var current = leafHash.ToArray();
        // Tracks the node's position within its level rather than its heap index, so an even
        // position means the current hash is the left child. Slot 2 goes left at level 0, right at
        // level 1 (position 1) and left at level 2 (position 0).
        var nodeIndex = physicalSlot;

        foreach (var sibling in siblings)
        {
            current = (nodeIndex & 1) == 0
                ? ComputeInternalHash(current, sibling)
                : ComputeInternalHash(sibling, current);
            nodeIndex >>= 1;
        }

        return current;
    }

    /// <summary>
    /// Any malformed proof, wrong depth or bad slot makes this return false instead of throwing.
    /// </summary>
    public static bool VerifyProof(
        int capacity,
        int physicalSlot,
        ReadOnlySpan<byte> leafHash,
        IReadOnlyList<byte[]> siblings,
        ReadOnlySpan<byte> expectedRoot)
    {
        if (expectedRoot.Length != HashBytes)
        {
            return false;
        }

        try
        {
            var actualRoot = ComputeRootFromProof(capacity, physicalSlot, leafHash, siblings);
            return CryptographicOperations.FixedTimeEquals(actualRoot, expectedRoot);
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Recomputes the path from one changed leaf to the root inside a sidecar, which holds no
    /// leaves. The caller therefore supplies the sibling leaf hash. The new root is returned.
    /// </summary>
    public static byte[] UpdateInternalNodesInPlace(
        Span<byte> internalNodes,
        int capacity,
        int physicalSlot,
        ReadOnlySpan<byte> updatedLeafHash,
        ReadOnlySpan<byte> siblingLeafHash)
    {
        ValidateInternalNodes(internalNodes, capacity);
        ValidatePhysicalSlot(physicalSlot, capacity, nameof(physicalSlot));

        if (updatedLeafHash.Length != HashBytes)
        {
            throw new ArgumentException("The updated Merkle leaf must be a SHA-256 digest.");
        }

        var leafCount = ResolveLeafCount(capacity);
        // A single-leaf tree has an empty sidecar and its root is the leaf itself, so nothing is
        // written and siblingLeafHash is never checked.
        if (leafCount == 1)
        {
            return updatedLeafHash.ToArray();
        }

        if (siblingLeafHash.Length != HashBytes)
        {
            throw new ArgumentException("The sibling Merkle leaf must be a SHA-256 digest.");
        }

        var leafNode = leafCount - 1 + physicalSlot;
        // Because leafCount-1 is odd, leaf node leafCount-1+slot is a left child exactly when the
        // slot is even, which matches the order BuildTree hashes pairs in.
        var active = (physicalSlot & 1) == 0
            ? ComputeInternalHash(updatedLeafHash, siblingLeafHash)
            : ComputeInternalHash(siblingLeafHash, updatedLeafHash);
        var nodeIndex = (leafNode - 1) / 2;
        active.CopyTo(WritableNode(internalNodes, nodeIndex));

        // From here on, parity is on heap indices, where an odd index is a left child. For
        // capacity 5 and slot 2 the loop writes node 4, then node 1 from (3, 4), then node 0 from
        // (1, 2).
        while (nodeIndex > 0)
        {
            var siblingIndex = (nodeIndex & 1) == 0 ? nodeIndex - 1 : nodeIndex + 1;
            var sibling = ReadOnlyNode(internalNodes, siblingIndex);
            active = (nodeIndex & 1) == 1
                ? ComputeInternalHash(active, sibling)
                : ComputeInternalHash(sibling, active);
            nodeIndex = (nodeIndex - 1) / 2;
            active.CopyTo(WritableNode(internalNodes, nodeIndex));
        }

        return active;
    }

    /// <summary>
    /// Normalizes key id, symbol and timeframe, moves both times to a zero offset, and stores the
    /// root as lower-case hex. It then runs the same invariant check a parsed marker gets before
    /// signing.
    /// </summary>
    public static HotProjectionAttestationV2 CreateSigned(
        string keyId,
        ReadOnlySpan<byte> key,
        string symbol,
        string timeframe,
        Guid sourceEpoch,
        long sourceSequence,
        long redisGeneration,
        int capacity,
        int count,
        int headSlot,
        DateTimeOffset? headOpenTimeUtc,
        DateTimeOffset? tailOpenTimeUtc,
        ReadOnlySpan<byte> merkleRoot)
    {
        ValidateKey(key);
        if (merkleRoot.Length != HashBytes)
        {
            throw new ArgumentException("Merkle root must be SHA-256.", nameof(merkleRoot));
        }

        var unsigned = new HotProjectionAttestationV2
        {
            KeyId = NormalizeKeyId(keyId),
            Symbol = NormalizeSymbol(symbol),
            Timeframe = NormalizeTimeframe(timeframe),
            SourceEpoch = sourceEpoch,
            SourceSequence = sourceSequence,
            RedisGeneration = redisGeneration,
            Capacity = capacity,
            Count = count,
            HeadSlot = headSlot,
            HeadOpenTimeUtc = headOpenTimeUtc?.ToUniversalTime(),
            TailOpenTimeUtc = tailOpenTimeUtc?.ToUniversalTime(),
            MerkleRoot = Convert.ToHexString(merkleRoot).ToLowerInvariant()
        };
        // Throws InvalidDataException if the frame fields break an invariant, for example Count
        // above Capacity or the head time not after the tail time.
        Validate(unsigned, requireSignature: false);
        // The MAC covers the binary encoding from BuildSignatureInput, not the JSON text, so
        // reformatting the marker does not change its signature.
        var signature = HMACSHA256.HashData(key, BuildSignatureInput(unsigned));
        return unsigned with { Signature = Base64UrlEncode(signature) };
    }

    /// <summary>
    /// A null attestation throws before the try block. Any other structural, key or encoding
    /// failure returns false.
    /// </summary>
    public static bool Verify(HotProjectionAttestationV2 attestation, ReadOnlySpan<byte> key)
    {
        ArgumentNullException.ThrowIfNull(attestation);

        try
        {
            Validate(attestation, requireSignature: true);
            ValidateKey(key);

            // The stored signature must decode to exactly 32 bytes, so padded or truncated strings
            // are rejected before any MAC is computed.
            if (!TryBase64UrlDecode(attestation.Signature, HMACSHA256.HashSizeInBytes, out var actual))
            {
                return false;
            }

            var expected = HMACSHA256.HashData(key, BuildSignatureInput(attestation));
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Authenticates the marker and then checks that the given page rebuilds the same root.
    /// Payloads must be newest first and their count must equal attestation.Count exactly.
    /// </summary>
    public static bool VerifyPage(
        HotProjectionAttestationV2 attestation,
        ReadOnlySpan<byte> key,
        IReadOnlyList<string> newestFirstPayloads)
    {
        ArgumentNullException.ThrowIfNull(newestFirstPayloads);
        if (!Verify(attestation, key) || newestFirstPayloads.Count != attestation.Count)
        {
            return false;
        }

        try
        {
            // Rebuilding needs the same key because leaves are HMACs. Payloads that cannot be
            // strict-UTF-8 encoded throw an ArgumentException subclass and end up as false.
            var root = ComputeRoot(
                key,
                attestation.Capacity,
                attestation.HeadSlot,
                newestFirstPayloads);
            return FixedHexEquals(Convert.ToHexString(root).ToLowerInvariant(), attestation.MerkleRoot);
        }
        catch (Exception exception) when (exception is ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Refuses to serialize unless the record passes every invariant and carries a well-formed
    /// signature. The property names match MarkerProperties so TryParseMarker can read the result
    /// back.
    /// </summary>
    public static string SerializeMarker(HotProjectionAttestationV2 value)
    {
        ArgumentNullException.ThrowIfNull(value);
        Validate(value, requireSignature: true);

        var canonical = new
        {
            schemaVersion = value.SchemaVersion,
            keyId = value.KeyId,
            symbol = value.Symbol,
            timeframe = value.Timeframe,
            sourceEpoch = value.SourceEpoch.ToString("N"),
            sourceSequence = value.SourceSequence,
            redisGeneration = value.RedisGeneration,
            capacity = value.Capacity,
            count = value.Count,
            headSlot = value.HeadSlot,
            headOpenTimeUtc = value.HeadOpenTimeUtc?.ToString("O", CultureInfo.InvariantCulture),
            tailOpenTimeUtc = value.TailOpenTimeUtc?.ToString("O", CultureInfo.InvariantCulture),
            merkleRoot = value.MerkleRoot,
            signature = value.Signature
        };

        return JsonSerializer.Serialize(canonical);
    }

    /// <summary>
    /// Builds a record only when the JSON has exactly the fourteen known properties with the
    /// expected types, and the record passes Validate. The signature is only checked for form here;
    /// callers still need Verify.
    /// </summary>
    public static bool TryParseMarker(string marker, out HotProjectionAttestationV2? value)
    {
        value = null;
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
            // The count check plus the membership check rule out unknown or extra names. Each
            // TryGet call then requires its own name to be present with the right JSON kind.
            if (properties.Length != MarkerProperties.Count ||
                properties.Any(property => !MarkerProperties.Contains(property.Name)) ||
                !TryGetInt32(root, "schemaVersion", out var schemaVersion) ||
                schemaVersion != 2 ||
                !TryGetString(root, "keyId", out var keyId) ||
                !TryGetString(root, "symbol", out var symbol) ||
                !TryGetString(root, "timeframe", out var timeframe) ||
                !TryGetString(root, "sourceEpoch", out var sourceEpochText) ||
                !Guid.TryParseExact(sourceEpochText, "N", out var sourceEpoch) ||
                !TryGetInt64(root, "sourceSequence", out var sequence) ||
                !TryGetInt64(root, "redisGeneration", out var generation) ||
                !TryGetInt32(root, "capacity", out var capacity) ||
                !TryGetInt32(root, "count", out var count) ||
                !TryGetInt32(root, "headSlot", out var headSlot) ||
                !TryGetNullableTimestamp(root, "headOpenTimeUtc", out var headOpenTime) ||
                !TryGetNullableTimestamp(root, "tailOpenTimeUtc", out var tailOpenTime) ||
                !TryGetString(root, "merkleRoot", out var merkleRoot) ||
                !TryGetString(root, "signature", out var signature))
            {
                return false;
            }

            var parsed = new HotProjectionAttestationV2
            {
                SchemaVersion = schemaVersion,
                KeyId = keyId,
                Symbol = symbol,
                Timeframe = timeframe,
                SourceEpoch = sourceEpoch,
                SourceSequence = sequence,
                RedisGeneration = generation,
                Capacity = capacity,
                Count = count,
                HeadSlot = headSlot,
                HeadOpenTimeUtc = headOpenTime,
                TailOpenTimeUtc = tailOpenTime,
                MerkleRoot = merkleRoot,
                Signature = signature
            };
            // Nothing is normalized here, so a non-canonical key id, symbol or timeframe fails
            // Validate instead of being silently fixed.
            Validate(parsed, requireSignature: true);
            value = parsed;
            return true;
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// The preimage is domain, then the slot as 4 big-endian bytes, then the payload. Binding the
    /// slot means the same candle text in two slots gives two different leaves.
    /// </summary>
    private static byte[] ComputeLeafHashCore(
        ReadOnlySpan<byte> signingKey,
        ReadOnlySpan<byte> domain,
        int slot,
        ReadOnlySpan<byte> payload)
    {
        var buffer = new byte[domain.Length + 4 + payload.Length];
        domain.CopyTo(buffer);
        BinaryPrimitives.WriteInt32BigEndian(buffer.AsSpan(domain.Length, 4), slot);
        payload.CopyTo(buffer.AsSpan(domain.Length + 4));
        return HMACSHA256.HashData(signingKey, buffer);
    }

    /// <summary>
    /// The layout is fixed and positional. Strings carry a 4-byte length prefix, so ("AB","C") and
    /// ("A","BC") encode differently. Reordering or adding a field changes every signature.
    /// </summary>
    private static byte[] BuildSignatureInput(HotProjectionAttestationV2 value)
    {
        using var stream = new MemoryStream(capacity: 512);
        stream.Write(SignatureDomain);
        WriteInt32(stream, value.SchemaVersion);
        WriteString(stream, value.KeyId);
        WriteString(stream, value.Symbol);
        WriteString(stream, value.Timeframe);
        WriteString(stream, value.SourceEpoch.ToString("N"));
        WriteInt64(stream, value.SourceSequence);
        WriteInt64(stream, value.RedisGeneration);
        WriteInt32(stream, value.Capacity);
        WriteInt32(stream, value.Count);
        WriteInt32(stream, value.HeadSlot);
        WriteTimestamp(stream, value.HeadOpenTimeUtc);
        WriteTimestamp(stream, value.TailOpenTimeUtc);
        // Signs the 32 decoded root bytes. The hex text has already passed the 64-lower-case-hex
        // check in Validate.
        stream.Write(Convert.FromHexString(value.MerkleRoot));
        return stream.ToArray();
    }

    /// <summary>
    /// Can throw ArgumentException from the normalizers for empty or non-canonical strings, as well
    /// as InvalidDataException, which is why every caller catches both.
    /// </summary>
    private static void Validate(HotProjectionAttestationV2 value, bool requireSignature)
    {
        var invalid =
            value.SchemaVersion != 2 ||
            !string.Equals(value.KeyId, NormalizeKeyId(value.KeyId), StringComparison.Ordinal) ||
            !string.Equals(value.Symbol, NormalizeSymbol(value.Symbol), StringComparison.Ordinal) ||
            !string.Equals(value.Timeframe, NormalizeTimeframe(value.Timeframe), StringComparison.Ordinal) ||
            value.SourceEpoch == Guid.Empty ||
            value.SourceSequence <= 0 ||
            value.RedisGeneration <= 0 ||
            value.Capacity is < 1 or > MaximumCapacity ||
            value.Count < 0 ||
            value.Count > value.Capacity ||
            value.HeadSlot < 0 ||
            value.HeadSlot >= value.Capacity ||
            ((value.Count == 0) != (value.HeadOpenTimeUtc is null && value.TailOpenTimeUtc is null)) ||
            (value.Count > 0 && value.HeadOpenTimeUtc is null) ||
            (value.Count > 0 && value.TailOpenTimeUtc is null) ||
            (value.HeadOpenTimeUtc is { } head && head.Offset != TimeSpan.Zero) ||
            (value.TailOpenTimeUtc is { } tail && tail.Offset != TimeSpan.Zero) ||
            (value.Count == 1 && value.HeadOpenTimeUtc != value.TailOpenTimeUtc) ||
            (value.Count > 1 &&
                value.HeadOpenTimeUtc is { } headUtc &&
                value.TailOpenTimeUtc is { } tailUtc &&
                headUtc <= tailUtc) ||
            value.MerkleRoot.Length != 64 ||
            value.MerkleRoot.Any(static character => !IsLowerHex(character));

        if (invalid)
        {
            throw new InvalidDataException("Hot projection v2 attestation invariants failed.");
        }

        // Only the encoding and the 32-byte length are checked here. Whether the MAC matches is
        // left to Verify.
        if (requireSignature && !TryBase64UrlDecode(value.Signature, HMACSHA256.HashSizeInBytes, out _))
        {
            throw new InvalidDataException("Hot projection v2 signature is invalid.");
        }
    }

    private static void ValidateFullTree(ReadOnlySpan<byte> fullTree, int capacity)
    {
        if (fullTree.Length != ResolveFullTreeByteLength(capacity))
        {
            throw new ArgumentException("Merkle tree length does not match capacity.", nameof(fullTree));
        }
    }

    private static void ValidateInternalNodes(ReadOnlySpan<byte> internalNodes, int capacity)
    {
        if (internalNodes.Length != ResolveInternalNodeByteLength(capacity))
        {
            throw new ArgumentException(
                "Merkle internal-node length does not match capacity.",
                nameof(internalNodes));
        }
    }

    private static void ValidateCapacity(int capacity)
    {
        if (capacity is < 1 or > MaximumCapacity)
        {
            throw new ArgumentOutOfRangeException(nameof(capacity));
        }
    }

    private static void ValidatePhysicalSlot(int slot, int capacity, string parameterName)
    {
        if (slot < 0 || slot >= capacity)
        {
            throw new ArgumentOutOfRangeException(parameterName);
        }
    }

    /// <summary>
    /// The bound is the leaf count of MaximumCapacity, 2048, independent of any particular tree's
    /// capacity.
    /// </summary>
    private static void ValidateLogicalLeafSlot(int slot)
    {
        if (slot < 0 || slot >= ResolveLeafCount(MaximumCapacity))
        {
            throw new ArgumentOutOfRangeException(nameof(slot));
        }
    }

    /// <summary>
    /// Only length is enforced, at least 32 bytes. Longer keys are used as given by HMACSHA256.
    /// </summary>
    private static void ValidateKey(ReadOnlySpan<byte> key)
    {
        if (key.Length < MinimumSigningKeyBytes)
        {
            throw new ArgumentException(
                $"Hot projection attestation key must contain at least {MinimumSigningKeyBytes} bytes.",
                nameof(key));
        }
    }

    /// <summary>
    /// Each node is the 32-byte slice at nodeIndex*32. An index past the buffer makes Slice throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static Span<byte> WritableNode(Span<byte> tree, int nodeIndex)
        => tree.Slice(ResolveNodeByteOffset(nodeIndex), HashBytes);

    private static ReadOnlySpan<byte> ReadOnlyNode(ReadOnlySpan<byte> tree, int nodeIndex)
        => tree.Slice(ResolveNodeByteOffset(nodeIndex), HashBytes);

    private static string NormalizeKeyId(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        var normalized = value.Trim();
        // Length is checked after trimming, so surrounding whitespace does not count toward the
        // 64-character limit.
        if (normalized.Length > 64 || normalized.Any(static character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '.' or '_')))
        {
            throw new ArgumentException("Attestation key id is not canonical.", nameof(value));
        }

        return normalized;
    }

    private static string NormalizeSymbol(string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(value);
        // Upper-casing uses the invariant culture, so the canonical symbol does not depend on the
        // machine's locale.
        var normalized = value.Trim().ToUpperInvariant();
        if (normalized.Length > 128 || normalized.Any(static character =>
                character == ':' || char.IsWhiteSpace(character) || char.IsControl(character)))
        {
            throw new ArgumentException("Attestation symbol is not canonical.", nameof(value));
        }

        return normalized;
    }

    /// <summary>
    /// Canonical form is whatever Timeframe.TryParse accepts, rendered back through its Code.
    /// </summary>
    private static string NormalizeTimeframe(string value)
    {
        if (!Timeframe.TryParse(value, out var timeframe))
        {
            throw new ArgumentException("Attestation timeframe is not canonical.", nameof(value));
        }

        return timeframe.Code;
    }

    private static void WriteString(Stream stream, string value)
    {
        var bytes = StrictUtf8.GetBytes(value);
        WriteInt32(stream, bytes.Length);
        stream.Write(bytes);
    }

    /// <summary>
    /// Writes a presence byte, 0 for null or 1 followed by UtcTicks as 8 big-endian bytes, so a
    /// null time can never collide with any real time.
    /// </summary>
    private static void WriteTimestamp(Stream stream, DateTimeOffset? value)
    {
        if (value is not { } timestamp)
        {
            stream.WriteByte(0);
            return;
        }

        stream.WriteByte(1);
        WriteInt64(stream, timestamp.UtcTicks);
    }

    private static void WriteInt32(Stream stream, int value)
    {
        Span<byte> buffer = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static void WriteInt64(Stream stream, long value)
    {
        Span<byte> buffer = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        stream.Write(buffer);
    }

    private static bool TryGetString(JsonElement root, string name, out string value)
    {
        value = string.Empty;
        return root.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.String &&
               property.GetString() is { } text &&
               (value = text) is not null;
    }

    private static bool TryGetInt32(JsonElement root, string name, out int value)
    {
        value = 0;
        return root.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt32(out value);
    }

    private static bool TryGetInt64(JsonElement root, string name, out long value)
    {
        value = 0;
        return root.TryGetProperty(name, out var property) &&
               property.ValueKind == JsonValueKind.Number &&
               property.TryGetInt64(out value);
    }

    /// <summary>
    /// Returns true for an explicit JSON null but false for a missing property. The property must
    /// be present either way.
    /// </summary>
    private static bool TryGetNullableTimestamp(
        JsonElement root,
        string name,
        out DateTimeOffset? value)
    {
        value = null;
        if (!root.TryGetProperty(name, out var property))
        {
            return false;
        }

        if (property.ValueKind == JsonValueKind.Null)
        {
            return true;
        }

        if (property.ValueKind != JsonValueKind.String ||
            !DateTimeOffset.TryParseExact(
                property.GetString(),
                "O",
                CultureInfo.InvariantCulture,
                DateTimeStyles.None,
                out var timestamp) ||
            timestamp.Offset != TimeSpan.Zero)
        {
            return false;
        }

        value = timestamp;
        return true;
    }

    /// <summary>
    /// Converts to unpadded URL-safe Base64. A 32-byte MAC encodes to 44 standard characters ending
    /// in one '=', which trims to 43.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> value)
        => Convert.ToBase64String(value, Base64FormattingOptions.None)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    private static bool TryBase64UrlDecode(string value, int expectedLength, out byte[] decoded)
    {
        decoded = [];
        // Only the URL-safe alphabet is allowed, so '=', '+' and '/' in the input make it fail.
        if (string.IsNullOrWhiteSpace(value) ||
            value.Any(static character =>
                !char.IsAsciiLetterOrDigit(character) && character is not ('-' or '_')))
        {
            return false;
        }

        var standard = value.Replace('-', '+').Replace('_', '/');
        // Restores padding to a multiple of four: 43 characters take one '='. A length with
        // remainder 1 takes three, which FromBase64String rejects, and that path returns false.
        standard = standard.PadRight(standard.Length + ((4 - (standard.Length % 4)) % 4), '=');
        try
        {
            decoded = Convert.FromBase64String(standard);
            return decoded.Length == expectedLength;
        }
        catch (FormatException)
        {
            decoded = [];
            return false;
        }
    }

    /// <summary>
    /// Returns false early on different lengths or non-ASCII characters. Equal-length ASCII strings
    /// are compared in fixed time.
    /// </summary>
    private static bool FixedHexEquals(string left, string right)
    {
        if (left.Length != right.Length ||
            !left.All(char.IsAscii) ||
            !right.All(char.IsAscii))
        {
            return false;
        }

        var leftBytes = Encoding.ASCII.GetBytes(left);
        var rightBytes = Encoding.ASCII.GetBytes(right);
        return CryptographicOperations.FixedTimeEquals(leftBytes, rightBytes);
    }

    /// <summary>
    /// Upper-case hex is rejected, so a root written as "AB…" fails Validate.
    /// </summary>
    private static bool IsLowerHex(char value)
        => value is >= '0' and <= '9' or >= 'a' and <= 'f';
}
