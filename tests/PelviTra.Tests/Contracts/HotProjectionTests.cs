/*
 * Covers two signed attestations of a cached OHLC projection. The first version signs a digest
 * over the ordered payload list with a 32-byte key and round-trips through a text marker. The
 * second builds a hash tree over a fixed number of slots, so a single payload can be proven
 * against the root and one slot can be updated without a rebuild. Key, Tail and Payloads are
 * shared inputs. Every fact checks that tampering with data, the key or a signed field makes
 * verification fail.
 */
using PelviTra.Contracts.Caching;

namespace PelviTra.Tests.Contracts;

public class HotProjectionTests
{
    /// <summary>
    /// A fixed 32-byte key; a 16-byte slice of it is refused when signing.
    /// </summary>
    private static readonly byte[] Key = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
    private static readonly DateTimeOffset Tail = new(2026, 3, 2, 7, 0, 0, TimeSpan.Zero);
    private static readonly string[] Payloads = ["{\"c\":3}", "{\"c\":2}", "{\"c\":1}"];

    [Fact]
    public void V1_attestation_signs_verifies_round_trips_and_detects_tampering()
    {
        var attestation = HotProjectionAttestationCodec.CreateSigned("k1", Key, "btcusdt", "1m", Guid.NewGuid(), 4, 9, 5,
            Payloads, Tail.AddMinutes(2), Tail);

        Assert.True(HotProjectionAttestationCodec.Verify(attestation, Key));
        Assert.Equal(HotProjectionAttestationCodec.ComputePayloadSha256(Payloads), attestation.PayloadSha256);
        // The payload digest depends on order, so the reversed list gives a different digest.
        Assert.NotEqual(attestation.PayloadSha256, HotProjectionAttestationCodec.ComputePayloadSha256(Payloads.Reverse()));
        Assert.True(HotProjectionAttestationCodec.TryParseMarker(HotProjectionAttestationCodec.SerializeMarker(attestation), out var parsed));
        Assert.Equal(attestation, parsed);

        // Changing a signed field after signing breaks verification, and so does verifying with
        // another key.
        Assert.False(HotProjectionAttestationCodec.Verify(attestation with { RedisGeneration = 10 }, Key));
        Assert.False(HotProjectionAttestationCodec.Verify(attestation, Key.Reverse().ToArray()));
        // A marker holding only a schema version is incomplete and does not parse.
        Assert.False(HotProjectionAttestationCodec.TryParseMarker("{\"schemaVersion\":1}", out _));
        Assert.ThrowsAny<Exception>(() => HotProjectionAttestationCodec.CreateSigned("k1", Key[..16], "BTCUSDT", "1m", Guid.NewGuid(), 4, 9, 5,
            Payloads, Tail.AddMinutes(2), Tail));
    }

    [Fact]
    public void V2_tree_proofs_verify_leaves_and_in_place_updates_match_a_rebuild()
    {
        const int capacity = 5;
        // Capacity 5 rounds up to 8 leaves. That gives a full tree of 8 + 7 = 15 nodes and 480
        // bytes, which is 32 bytes per node. A single leaf needs no internal nodes.
        Assert.Equal(8, HotProjectionAttestationV2Codec.ResolveLeafCount(capacity));
        Assert.Equal(15, HotProjectionAttestationV2Codec.ResolveFullNodeCount(capacity));
        Assert.Equal(480, HotProjectionAttestationV2Codec.ResolveFullTreeByteLength(capacity));
        Assert.Equal(0, HotProjectionAttestationV2Codec.ResolveInternalNodeCount(1));

        var tree = HotProjectionAttestationV2Codec.BuildTree(Key, capacity, headSlot: 3, Payloads);
        var root = HotProjectionAttestationV2Codec.ReadRoot(tree);
        Assert.Equal(root, HotProjectionAttestationV2Codec.ComputeRoot(Key, capacity, 3, Payloads));

        // Maps logical position 1, counted from head slot 3, to a physical slot in a ring of
        // capacity 5. Proofs and leaf hashes use that physical slot.
        var slot = HotProjectionAttestationV2Codec.ResolvePhysicalSlot(3, 1, capacity);
        var proof = HotProjectionAttestationV2Codec.ExtractProof(tree, capacity, slot);
        var leaf = HotProjectionAttestationV2Codec.ComputeLeafHash(Key, slot, Payloads[1]);
        Assert.True(HotProjectionAttestationV2Codec.VerifyProof(capacity, slot, leaf, proof, root));
        // The same proof combined with a different payload's leaf does not reach the root.
        Assert.False(HotProjectionAttestationV2Codec.VerifyProof(capacity, slot,
            HotProjectionAttestationV2Codec.ComputeLeafHash(Key, slot, "{\"c\":9}"), proof, root));

        // Replacing one slot in the sidecar gives the root a full rebuild gives.
        var changed = Payloads.ToArray();
        changed[1] = "{\"c\":9}";
        var internalNodes = HotProjectionAttestationV2Codec.BuildInternalNodes(Key, capacity, 3, Payloads);
        // Leaves pair on their lowest bit, so XOR 1 gives the slot that shares the parent node.
        var siblingSlot = slot ^ 1;
        // The sibling is the hash of whichever payload sits in that slot, or the empty-leaf hash
        // when none does. Single asserts that exactly one value results.
        var siblingLeaf = Enumerable.Range(0, Payloads.Length)
            .Where(i => HotProjectionAttestationV2Codec.ResolvePhysicalSlot(3, i, capacity) == siblingSlot)
            .Select(i => HotProjectionAttestationV2Codec.ComputeLeafHash(Key, siblingSlot, Payloads[i]))
            .DefaultIfEmpty(HotProjectionAttestationV2Codec.ComputeEmptyLeafHash(Key, siblingSlot)).Single();
        // Only the path from the changed leaf to the root is recomputed, inside internalNodes.
        var updatedRoot = HotProjectionAttestationV2Codec.UpdateInternalNodesInPlace(internalNodes, capacity, slot,
            HotProjectionAttestationV2Codec.ComputeLeafHash(Key, slot, changed[1]), siblingLeaf);
        Assert.Equal(HotProjectionAttestationV2Codec.ComputeRoot(Key, capacity, 3, changed), updatedRoot);
        Assert.True(HotProjectionAttestationV2Codec.VerifyInternalRoot(internalNodes, capacity, updatedRoot));
    }

    [Fact]
    public void V2_marker_signs_verifies_a_page_round_trips_and_detects_tampering()
    {
        var root = HotProjectionAttestationV2Codec.ComputeRoot(Key, 5, 3, Payloads);
        // The root passed in is what the signature covers, so the page check below can compare
        // payloads against it.
        var attestation = HotProjectionAttestationV2Codec.CreateSigned("k1", Key, "btcusdt", "1m", Guid.NewGuid(), 7, 2, 5, 3, 3,
            Tail.AddMinutes(2), Tail, root);

        Assert.True(HotProjectionAttestationV2Codec.Verify(attestation, Key));
        Assert.True(HotProjectionAttestationV2Codec.VerifyPage(attestation, Key, Payloads));
        // Changing the last payload alters the recomputed root, so the page fails.
        Assert.False(HotProjectionAttestationV2Codec.VerifyPage(attestation, Key, ["{\"c\":3}", "{\"c\":2}", "{\"c\":0}"]));
        Assert.True(HotProjectionAttestationV2Codec.TryParseMarker(HotProjectionAttestationV2Codec.SerializeMarker(attestation), out var parsed));
        Assert.Equal(attestation, parsed);
        // Changing the signed sequence breaks the signature.
        Assert.False(HotProjectionAttestationV2Codec.Verify(attestation with { SourceSequence = 8 }, Key));
        Assert.False(HotProjectionAttestationV2Codec.TryParseMarker("not json", out _));
    }
}
