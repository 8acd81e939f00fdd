/*
 * Packs a view batch into a 12-element object array and validates such an array when it comes
 * back. ToPropertyValue puts the constant protocol revision at index 1, between the epoch and the
 * layout revision. TryParse reads the same positions in order against the expected epoch, revision
 * and seed, and reports the first mismatch as a ParseFailure.
 */
using System;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal readonly struct ViewBatchEnvelope(
    string EpochValue, int RevisionValue, int SeedValue, byte[] ViewHash,
    int[] ViewIdentifiers, byte[] ReplayFingerprint, byte[] FakeHash, int[] FakeIdentifiers,
    bool ReplaceFakeRegistry,
    byte[] GeneratedNetworkContractHashValue, int NextFakeIdentifier)
{
    /// <summary>
    /// Length of the array ToPropertyValue builds: the eleven constructor values plus
    /// ProtocolRevision.
    /// </summary>
    internal const int FieldCount = 12;
    /// <summary>
    /// Written at index 1 and required to match exactly when parsing, so an envelope carrying any
    /// other revision fails with Protocol.
    /// </summary>
    private const int ProtocolRevision = 8;
    internal string GenerationEpoch { get; } = EpochValue;
    internal int LayoutRevision { get; } = RevisionValue;
    internal int Seed { get; } = SeedValue;
    internal byte[] ViewPathHash { get; } = ViewHash;
    internal int[] ViewIds { get; } = ViewIdentifiers;
    internal byte[] ReplayCatalogFingerprint { get; } = ReplayFingerprint;
    internal byte[] FakePathHash { get; } = FakeHash;
    internal int[] FakeIds { get; } = FakeIdentifiers;
    internal bool ReplaceFakeItems { get; } = ReplaceFakeRegistry;
    internal byte[] GeneratedNetworkContractHash { get; } = GeneratedNetworkContractHashValue;
    internal int NextFakeId { get; } = NextFakeIdentifier;
    /// <summary>
    /// This element order is the layout that TryParse reads back; moving an element means changing
    /// both methods, and adding one also means changing FieldCount.
    /// </summary>
    internal object[] ToPropertyValue()
    {
        return [GenerationEpoch, ProtocolRevision, LayoutRevision, Seed, ViewPathHash,
            ViewIds, ReplayCatalogFingerprint, FakePathHash, FakeIds, ReplaceFakeItems,
            GeneratedNetworkContractHash, NextFakeId];
    }
    internal enum ParseFailure
    {
        None,
        Shape,
        GenerationEpoch,
        Protocol,
        LayoutRevision,
        Seed,
        ViewIds,
        ViewPathHash,
        ReplayCatalogFingerprint,
        FakeIds,
        FakePathHash,
        ReplaceFakeItems,
        GeneratedNetworkContractHash,
        NextFakeId
    }
    /// <summary>
    /// Checks run in array order and stop at the first failure, which leaves Envelope at default.
    /// The epoch is compared ordinally, and revision and seed must equal the caller's values. Each
    /// hash must be exactly 32 bytes. The id arrays may have any length, but a null value fails its
    /// type pattern. NextFakeId must be non-negative. For example, an array whose index 1 holds 7
    /// fails with Protocol whatever the later fields hold.
    /// </summary>
    internal static bool TryParse(object Value, string EpochValue, int RevisionValue,
        int SeedValue, out ViewBatchEnvelope Envelope, out ParseFailure Failure)
    {
        Envelope = default;
        if (Value is not object[] values || values.Length != FieldCount)
            return Fail(ParseFailure.Shape, out Failure);
        if (values[0] is not string epoch
            || !string.Equals(epoch, EpochValue, StringComparison.Ordinal))
            return Fail(ParseFailure.GenerationEpoch, out Failure);
        if (values[1] is not int protocol || protocol != ProtocolRevision)
            return Fail(ParseFailure.Protocol, out Failure);
        if (values[2] is not int revision || revision != RevisionValue)
            return Fail(ParseFailure.LayoutRevision, out Failure);
        if (values[3] is not int seed || seed != SeedValue)
            return Fail(ParseFailure.Seed, out Failure);
        if (values[4] is not byte[] viewHash || viewHash.Length != 32)
            return Fail(ParseFailure.ViewPathHash, out Failure);
        if (values[5] is not int[] viewIds)
            return Fail(ParseFailure.ViewIds, out Failure);
        if (values[6] is not byte[] replayFingerprint || replayFingerprint.Length != 32)
            return Fail(ParseFailure.ReplayCatalogFingerprint, out Failure);
        if (values[7] is not byte[] fakeHash || fakeHash.Length != 32)
            return Fail(ParseFailure.FakePathHash, out Failure);
        if (values[8] is not int[] fakeIds)
            return Fail(ParseFailure.FakeIds, out Failure);
        if (values[9] is not bool replaceFakeRegistry)
            return Fail(ParseFailure.ReplaceFakeItems, out Failure);
        if (values[10] is not byte[] networkHash || networkHash.Length != 32)
            return Fail(ParseFailure.GeneratedNetworkContractHash, out Failure);
        if (values[11] is not int nextFakeId || nextFakeId < 0)
            return Fail(ParseFailure.NextFakeId, out Failure);
        Envelope = new ViewBatchEnvelope(epoch, revision, seed,
            viewHash, viewIds, replayFingerprint, fakeHash, fakeIds,
            replaceFakeRegistry, networkHash, nextFakeId);
        Failure = ParseFailure.None;
        return true;
    }
    /// <summary>
    /// Sets Failure and returns false, so each check can fail in a single return statement.
    /// </summary>
    private static bool Fail(ParseFailure Value, out ParseFailure Failure)
    {
        Failure = Value;
        return false;
    }
}
