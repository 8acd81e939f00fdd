/*
 * Pairs a candidate GameObject template with its native flow sources and fingerprints the
 * template's hierarchy when constructed. Validate rehashes the hierarchy and compares it with that
 * fingerprint, then has each source validate against the template. Resolve builds one runtime per
 * source, and WriteManifest serializes the fingerprint and then each source in array order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class GeneratedNativeFlowContract
{
    private const string CandidateFingerprintDomain = "JALLETIX/NativeFlowCandidate/v1";

    private readonly NativeFlowContract[] Sources;
    private readonly byte[] CandidateFingerprint;

    internal IReadOnlyList<NativeFlowContract> FlowSources => Sources;
    internal GameObject CandidateTemplate { get; }

    internal GeneratedNativeFlowContract(GameObject CandidateTemplate,
        NativeFlowContract[] Sources)
    {
        this.CandidateTemplate = CandidateTemplate;
        this.Sources = Sources;
        // Taken once here so Validate can detect any hierarchy change made after construction.
        CandidateFingerprint = DeterministicObjectIdentity.HashObjectHierarchy(
            CandidateTemplate.transform, CandidateFingerprintDomain);
    }

    internal int NativeSourceMask
    {
        get
        {
            // Bitwise OR of every source's mask, so source masks 1 and 4 give 5; with no sources
            // the result is 0.
            int Mask = 0;
            foreach (NativeFlowContract Source in Sources)
                Mask |= Source.NativeSourceMask;
            return Mask;
        }
    }

    internal NativeFlowRuntime[] Resolve(Transform Instance, BiomeId Id,
        GeneratedGeometryBudget Budget, Transform BiomeFrame)
    {
        var Runtimes = new NativeFlowRuntime[Sources.Length];
        int Next = 0;
        try
        {
            for (; Next < Runtimes.Length; Next++)
                Runtimes[Next] = Sources[Next].Resolve(Instance, Id, Budget, BiomeFrame);
            return Runtimes;
        }
        catch
        {
            // Only slots below Next hold runtimes; the slot whose Resolve threw was never
            // assigned, so it is not disposed.
            for (int Rollback = Next - 1; Rollback >= 0; Rollback--)
                Runtimes[Rollback].Dispose();
            throw;
        }
    }

    internal void Validate(BiomeId Id, AuthoringCandidateGraph Graph)
    {
        if (!Graph.Contains(CandidateTemplate))
            throw new InvalidOperationException(
                $"Biome '{Id}' generated flow candidate is no longer reachable.");
        if (!DeterministicObjectIdentity.SameHash(CandidateFingerprint,
            DeterministicObjectIdentity.HashObjectHierarchy(
                CandidateTemplate.transform, CandidateFingerprintDomain)))
            throw new InvalidOperationException(
                $"Biome '{Id}' changed its generated flow candidate before sealing.");
        foreach (NativeFlowContract Source in Sources)
            Source.Validate(CandidateTemplate.transform, Id);
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        // The length prefix comes before the bytes so a reader knows how many fingerprint bytes
        // follow.
        Writer.Write(CandidateFingerprint.Length);
        Writer.Write(CandidateFingerprint);
        Writer.Write(Sources.Length);
        foreach (NativeFlowContract Source in Sources) Source.WriteManifest(Writer);
    }
}

internal sealed class NativeFlowLifetime : MonoBehaviour
{
    internal NativeFlowRuntime Owner;

    /// <summary>
    /// Owner may be unassigned, so nothing is disposed in that case.
    /// </summary>
    private void OnDestroy() => Owner?.Dispose();
}
