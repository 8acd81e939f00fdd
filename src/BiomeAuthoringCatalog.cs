/*
 * Stores registered biome authoring contracts keyed by segment ID with ordinal comparison, and
 * AuthoringRuntime.Bind reads them through TryGet. Prepare builds a batch of contracts from
 * definitions and checks it against the registry without changing it. Register and Unregister then
 * add or remove a batch as a whole. After SealRegistry, those three methods throw, while lookups,
 * ClearExternal, the visual mask and manifest writing keep working.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal static class BiomeAuthoringCatalog
{
    private static readonly Dictionary<string, BiomeAuthoringContract> Contracts = new Dictionary<string, BiomeAuthoringContract>(StringComparer.Ordinal);
    private static bool registrySealed;

    /// <summary>
    /// Builds one contract per definition, in input order, and shares one fluid contract table
    /// across the batch. A definition with no entry in dependencySeals gets a null seal rather than
    /// an error. Duplicate biome IDs in the batch, and segment IDs already registered, are
    /// rejected.
    /// </summary>
    internal static BiomeAuthoringContract[] Prepare(IReadOnlyList<JalletixBiomeDefinition> definitions, IReadOnlyDictionary<BiomeId, byte[]> dependencySeals)
    {
        if (registrySealed) throw new InvalidOperationException("The biome authoring catalog is sealed.");
        if (dependencySeals == null) throw new ArgumentNullException(nameof(dependencySeals));
        ClimbSurfaceAuthoringContract.SealProvider();
        BiomeAuthoringContract[] Prepared = new BiomeAuthoringContract[definitions.Count];
        HashSet<BiomeId> Ids = new HashSet<BiomeId>();
        Dictionary<JalletixFluidDefinition, FluidDefinitionContract> FluidContracts = new Dictionary<JalletixFluidDefinition, FluidDefinitionContract>();
        for (int Index = 0; Index < definitions.Count; Index++)
        {
            JalletixBiomeDefinition Definition = definitions[Index];
            if (!Definition) throw new ArgumentException("A biome definition was destroyed.", nameof(definitions));
            dependencySeals.TryGetValue(Definition.BiomeId, out byte[] DependencySeal);
            Prepared[Index] = BiomeAuthoringContract.Create(Definition, DependencySeal, FluidContracts);
            if (!Ids.Add(Prepared[Index].Id)) throw new InvalidOperationException($"Biome '{Prepared[Index].Id}' occurs more than once in the authoring batch.");
        }
        foreach (BiomeAuthoringContract Contract in Prepared)
            if (Contracts.ContainsKey(Contract.SegmentId)) throw new InvalidOperationException("Segment '" + Contract.SegmentId + "' already has registered authoring metadata.");
        return Prepared;
    }

    /// <summary>
    /// Checks every contract against the registry before adding any, so a segment conflict leaves
    /// the registry unchanged.
    /// </summary>
    internal static void Register(IReadOnlyList<BiomeAuthoringContract> contracts)
    {
        if (registrySealed) throw new InvalidOperationException("The biome authoring catalog is sealed.");
        foreach (BiomeAuthoringContract contract in contracts)
            if (Contracts.ContainsKey(contract.SegmentId)) throw new InvalidOperationException("Segment '" + contract.SegmentId + "' already has registered authoring metadata.");
        foreach (BiomeAuthoringContract contract in contracts) Contracts.Add(contract.SegmentId, contract);
    }

    /// <summary>
    /// Each contract must be the exact instance registered for its segment. Only when all of them
    /// match are they cleared of external state and removed.
    /// </summary>
    internal static void Unregister(IReadOnlyList<BiomeAuthoringContract> contracts)
    {
        if (registrySealed) throw new InvalidOperationException("The biome authoring catalog is sealed.");
        foreach (BiomeAuthoringContract contract in contracts)
            if (!Contracts.TryGetValue(contract.SegmentId, out BiomeAuthoringContract current) || !ReferenceEquals(current, contract))
                throw new InvalidOperationException("Segment '" + contract.SegmentId + "' authoring metadata is not owned by the registration batch.");
        foreach (BiomeAuthoringContract contract in contracts)
        {
            contract.ClearExternal();
            Contracts.Remove(contract.SegmentId);
        }
    }

    /// <summary>
    /// A null segment ID returns false instead of throwing.
    /// </summary>
    internal static bool TryGet(string segmentId, out BiomeAuthoringContract contract)
    {
        contract = null;
        return segmentId != null && Contracts.TryGetValue(segmentId, out contract);
    }

    internal static void ClearExternal()
    {
        foreach (BiomeAuthoringContract contract in Contracts.Values) contract.ClearExternal();
    }

    internal static void SealRegistry() => registrySealed = true;

    /// <summary>
    /// Bitwise OR of every registered contract's mask. Masks 1 and 4 give 5, and an empty registry
    /// gives 0.
    /// </summary>
    internal static int RequiredNativeVisualMask
    {
        get
        {
            int mask = 0;
            foreach (BiomeAuthoringContract contract in Contracts.Values) mask |= contract.RequiredNativeVisualMask;
            return mask;
        }
    }


    /// <summary>
    /// Sorting by segment ID with ordinal comparison makes the bytes independent of dictionary
    /// order. The count is written first, then each contract in that order.
    /// </summary>
    internal static void WriteManifest(BinaryWriter writer)
    {
        BiomeAuthoringContract[] ordered = new BiomeAuthoringContract[Contracts.Count];
        Contracts.Values.CopyTo(ordered, 0);
        Array.Sort(ordered, (left, right) => StringComparer.Ordinal.Compare(left.SegmentId, right.SegmentId));
        writer.Write(ordered.Length);
        foreach (BiomeAuthoringContract contract in ordered) contract.WriteManifest(writer);
    }

    /// <summary>
    /// Uses the same ordering and count prefix as WriteManifest, but writes each contract's source
    /// manifest.
    /// </summary>
    internal static void WriteSourceManifest(BinaryWriter writer)
    {
        BiomeAuthoringContract[] ordered = new BiomeAuthoringContract[Contracts.Count];
        Contracts.Values.CopyTo(ordered, 0);
        Array.Sort(ordered, (left, right) => StringComparer.Ordinal.Compare(left.SegmentId, right.SegmentId));
        writer.Write(ordered.Length);
        foreach (BiomeAuthoringContract contract in ordered) contract.WriteSourceManifest(writer);
    }
}
