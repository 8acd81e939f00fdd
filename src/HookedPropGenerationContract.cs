/*
 * Builds one sealed contract per hooked prop generation marker in a biome's root prefab. Each
 * contract pairs the marker with the prop spawner or grouper that runs it, a list of allowed
 * prefab ordinals, and a SHA-256 identity. CreateAll validates every candidate, rejects
 * overlapping source roots and duplicate identities, and returns the prefab catalog alongside the
 * contracts. Validate re-checks a contract against the template before sealing, and WriteManifest
 * serializes it. Resolve maps a contract onto a spawned instance, yielding a HookedPropTarget that
 * carries the runtime grouper, the spawn transform and a batch key.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class HookedPropGenerationContract
{
    private readonly AuthoringBindingOwner Owner;
    private readonly ComponentBinding<JalletixHookedPropGenerationAuthoring> Authoring;
    private readonly ExecutionSource Runner;
    /// <summary>
    /// AllowsPrefab finds entries with Array.BinarySearch, so this array must be sorted ascending
    /// for lookups to be correct.
    /// </summary>
    private readonly int[] PrefabOrdinals;
    /// <summary>
    /// SHA-256 digest of the target identity; its hex form without separators is StableTargetKey.
    /// </summary>
    private readonly byte[] TargetHash;

    private HookedPropGenerationContract(
        AuthoringBindingOwner Owner,
        JalletixHookedPropGenerationAuthoring Authoring,
        ExecutionSource Runner,
        int[] PrefabOrdinals,
        BiomeId Id)
    {
        this.Owner = Owner;
        this.Authoring = ComponentBinding<JalletixHookedPropGenerationAuthoring>.Create(Owner.BindingRoot, Authoring);
        this.Runner = Runner;
        this.PrefabOrdinals = PrefabOrdinals;
        // EmitHook and GenerateOnLoad are captured here so that Validate can detect a marker
        // edited between construction and sealing.
        GenerateOnLoad = Authoring.GenerateOnLoad;
        EmitHook = Authoring.EmitHook;
        using var identity = new MemoryStream();
        // Strict UTF-8 without a BOM keeps the string bytes deterministic and throws on invalid
        // characters. leaveOpen keeps the stream readable after the writer flushes on dispose.
        using (var writer = new BinaryWriter(identity, new UTF8Encoding(false, true), true))
        {
            // The format version and domain string come first, so a change of layout or a
            // different kind of identity yields a different hash.
            writer.Write(1);
            writer.Write("JALLETIX/HookedPropGenerationTarget/v1");
            writer.Write(Id.Value);
            // Every field that places the target goes into the hash: owner generation state,
            // candidate index, both component paths and the runner kind. Changing any one gives a
            // new key.
            writer.Write(Owner.Generated);
            writer.Write(Owner.CandidateIndex);
            writer.Write(DeterministicObjectIdentity.RelativeComponentPath<JalletixHookedPropGenerationAuthoring>(Authoring, Owner.BindingRoot, 0));
            writer.Write(Runner.Kind);
            writer.Write(DeterministicObjectIdentity.CanonicalRelativeComponentPath(0, DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(Runner.Target, Owner.BindingRoot)));
        }
        using var hashAlgorithm = SHA256.Create();
        // GetBuffer can be longer than the written data, so only Length bytes are hashed. The
        // checked cast throws rather than wrapping if the stream exceeds int range.
        TargetHash = hashAlgorithm.ComputeHash(identity.GetBuffer(), 0, checked((int)identity.Length));
        // BitConverter yields uppercase pairs joined by dashes, such as "0A-FF"; stripping the
        // dashes leaves a 64-character key for the 32-byte digest.
        StableTargetKey = BitConverter.ToString(TargetHash).Replace("-", "");
    }

    internal string StableTargetKey { get; }
    internal string EmitHook { get; }
    internal bool GenerateOnLoad { get; }
    internal ReadOnlySpan<byte> TargetKeyHash => TargetHash;
    internal bool AllowsPrefab(int Ordinal) => Array.BinarySearch(PrefabOrdinals, Ordinal) >= 0;
    internal Transform SourceRoot => Authoring.Source.transform;
    internal JalletixHookedPropGenerationAuthoring Source => Authoring.Source;

    /// <summary>
    /// Works in two passes. First every candidate's runner and root are checked, then the catalog
    /// is prepared from all roots. Contracts are built only after that, since each one needs the
    /// per-root prefab ordinals the catalog returns.
    /// </summary>
    internal static HookedPropGenerationContract[] CreateAll(
        JalletixBiomeDefinition Definition,
        AuthoringCandidateGraph Graph,
        out GeneratedPropAssetCatalog Catalog)
    {
        var Id = Definition.BiomeId;
        var templateRoot = Definition.RootPrefab.transform;
        var candidates = AuthoringBindingOwner.GraphComponents<JalletixHookedPropGenerationAuthoring>(
            templateRoot,
            Id,
            Graph,
            "Hooked prop generation source");
        // The cap is 256 targets. With zero candidates the loops do nothing and an empty array is
        // returned alongside the catalog prepared from no roots.
        if (candidates.Count > 256)
        {
            throw new ArgumentException($"Biome '{Id}' has more than 256 Hooked generation targets.");
        }
        var roots = new Transform[candidates.Count];
        var runners = new ExecutionSource[candidates.Count];
        // The unstable root list is only built when there is at least one candidate.
        var stableRoots = candidates.Count == 0
            ? Array.Empty<Transform>()
            : JalletixHookedPropGenerationSourceContract.UnstableRoots(Definition);
        for (var index = 0; index < candidates.Count; index++)
        {
            var candidate = candidates[index];
            // Only stable owners can be targets; a generated owner fails the whole biome.
            if (candidate.Item1.Generated) throw new ArgumentException($"Biome '{Id}' Hooked generation target must be a stable source.");
            runners[index] = ValidateSource(Definition, candidate.Item3, stableRoots);
            roots[index] = candidate.Item3.transform;
            // Each new root is compared with all earlier ones, so every pair is checked once.
            // Under the 256 cap that is at most 32,640 comparisons.
            for (var previous = 0; previous < index; previous++)
            {
                if (TransformOwnership.Overlaps(roots[previous], roots[index]))
                {
                    throw new ArgumentException($"Biome '{Id}' Hooked generation sources overlap.");
                }
            }
        }
        // prefabOrdinals is indexed like roots, so entry i belongs to candidate i.
        Catalog = Definition.PrepareGeneratedPropAssetCatalog(roots, Graph, out var prefabOrdinals);
        var result = new HookedPropGenerationContract[candidates.Count];
        var keys = new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal);
        for (var index = 0; index < result.Length; index++)
        {
            var candidate = candidates[index];
            var contract = new HookedPropGenerationContract(candidate.Item1, candidate.Item3, runners[index], prefabOrdinals[index], Id);
            // Two candidates hashing to the same key fail the biome; ordinal comparison makes the
            // check exact and case-sensitive.
            if (!keys.Add(contract.StableTargetKey)) throw new ArgumentException($"Biome '{Id}' has duplicate Hooked generation target identities.");
            result[index] = contract;
        }
        return result;
    }

    /// <summary>
    /// Rebinds the authoring marker and the runner onto a spawned copy of the template. Occurrence
    /// and TargetIndex pass through to the target's batch key.
    /// </summary>
    internal HookedPropTarget Resolve(Transform RuntimeRoot, BiomeId Id, FeatureOccurrence Occurrence, int TargetIndex)
    {
        var authoring = Authoring.Resolve(RuntimeRoot, Id, "Hooked generation source");
        var runner = Runner.Resolve(RuntimeRoot, Id);
        return new HookedPropTarget(this, authoring, runner.Grouper, runner.Spawn, Occurrence, TargetIndex);
    }

    internal void Validate(Transform Template, BiomeId Id, AuthoringCandidateGraph Graph)
    {
        Owner.Validate(Template, Graph, Authoring.Source.transform, Id, "Hooked generation source");
        Authoring.Validate(Template, Id, "Hooked generation source");
        Runner.Validate(Template, Id);
        // The binding checks above do not compare field values, so the two captured settings are
        // checked directly against the marker.
        if (Authoring.Source.EmitHook != EmitHook || Authoring.Source.GenerateOnLoad != GenerateOnLoad)
        {
            throw new InvalidOperationException($"Biome '{Id}' changed its Hooked generation source before sealing.");
        }
    }

    /// <summary>
    /// Field order here defines the manifest layout, and a reader must consume the same sequence.
    /// The ordinal count is written before the ordinals.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Owner.WriteManifest(Writer);
        Authoring.WriteManifest(Writer);
        Writer.Write(Runner.Kind);
        Runner.WriteManifest(Writer);
        Writer.Write(EmitHook);
        Writer.Write(GenerateOnLoad);
        Writer.Write(TargetHash);
        Writer.Write(PrefabOrdinals.Length);
        foreach (var ordinal in PrefabOrdinals) Writer.Write(ordinal);
    }

    /// <summary>
    /// Checks the hook name, then asks the source contract for the runner. A null spawner in the
    /// result means the grouper runs on its own.
    /// </summary>
    private static ExecutionSource ValidateSource(
        JalletixBiomeDefinition Definition,
        JalletixHookedPropGenerationAuthoring Marker,
        System.Collections.Generic.IReadOnlyList<Transform> UnstableRoots)
    {
        var hook = Marker.EmitHook;
        HookedPropRuntime.ValidateHook(hook, nameof(Marker.EmitHook));
        // The lambda matches components of the listed types and is passed to the source contract
        // together with the marker and the unstable roots.
        var runner = JalletixHookedPropGenerationSourceContract.Validate(
            Definition, Marker, true, UnstableRoots, component => component is IGenConfigStep or Peak.Island.GloomVoiceConfuser or FakeItem or ISpawner or IInteractible or TornadoSpawner or NetworkedObjectSpawner or MushroomZombieSpawner or Condor or SpiderManager);
        var root = Definition.RootPrefab.transform;
        // Kind compares exact runtime types: PropSpawner is 0, PropSpawner_Line is 1, and any
        // other spawner type, subclasses included, is 2. GrouperSource always reports 3.
        return runner.Item1 is null
            ? new GrouperSource(root, runner.Item2)
            : new SpawnerSource(root, runner.Item1, runner.Item2, runner.Item1.GetType() == typeof(PropSpawner) ? (byte)0 : runner.Item1.GetType() == typeof(PropSpawner_Line) ? (byte)1 : (byte)2);
    }

    /// <summary>
    /// Abstracts the two ways a hooked target runs. It gives a kind byte for the identity and the
    /// manifest, the component whose path is hashed, and template validation and runtime
    /// resolution.
    /// </summary>
    private abstract class ExecutionSource
    {
        internal abstract byte Kind { get; }
        internal abstract Component Target { get; }
        internal abstract (PropGrouper Grouper, Transform Spawn) Resolve(Transform Root, BiomeId Id);
        internal abstract void Validate(Transform Root, BiomeId Id);
        internal abstract void WriteManifest(BinaryWriter Writer);
    }

    private sealed class SpawnerSource : ExecutionSource
    {
        private readonly ComponentBinding<PropSpawner> Spawner;
        private readonly ComponentBinding<PropGrouper> Grouper;
        private readonly byte RunnerKind;

        internal SpawnerSource(Transform Root, PropSpawner Spawner, PropGrouper Grouper, byte Kind)
        {
            this.Spawner = ComponentBinding<PropSpawner>.Create(Root, Spawner);
            this.Grouper = ComponentBinding<PropGrouper>.Create(Root, Grouper);
            RunnerKind = Kind;
        }

        internal override byte Kind => RunnerKind;
        internal override Component Target => Spawner.Source;
        /// <summary>
        /// The spawn transform is the spawner's own; the grouper comes from its separate binding.
        /// </summary>
        internal override (PropGrouper Grouper, Transform Spawn) Resolve(Transform Root, BiomeId Id)
            => (Grouper.Resolve(Root, Id, "Hooked generation grouper"), Spawner.Resolve(Root, Id, "Hooked generation spawner").transform);
        internal override void Validate(Transform Root, BiomeId Id)
        {
            Spawner.Validate(Root, Id, "Hooked generation spawner");
            Grouper.Validate(Root, Id, "Hooked generation grouper");
        }

        internal override void WriteManifest(BinaryWriter Writer)
        {
            Spawner.WriteManifest(Writer);
            Grouper.WriteManifest(Writer);
        }
    }

    private sealed class GrouperSource : ExecutionSource
    {
        private readonly ComponentBinding<PropGrouper> Grouper;

        internal GrouperSource(Transform Root, PropGrouper Grouper) => this.Grouper = ComponentBinding<PropGrouper>.Create(Root, Grouper);

        internal override byte Kind => 3;
        internal override Component Target => Grouper.Source;
        /// <summary>
        /// Without a spawner, the grouper's own transform doubles as the spawn transform.
        /// </summary>
        internal override (PropGrouper Grouper, Transform Spawn) Resolve(Transform Root, BiomeId Id)
        {
            var grouper = Grouper.Resolve(Root, Id, "Hooked generation grouper");
            return (grouper, grouper.transform);
        }
        internal override void Validate(Transform Root, BiomeId Id) => Grouper.Validate(Root, Id, "Hooked generation grouper");
        internal override void WriteManifest(BinaryWriter Writer) => Grouper.WriteManifest(Writer);
    }
}

/// <summary>
/// Pairs a contract with the instance components it resolved to for one feature occurrence. The
/// occurrence's request index and the target index form its batch key.
/// </summary>
internal sealed class HookedPropTarget
{
    internal HookedPropTarget(
        HookedPropGenerationContract Contract,
        JalletixHookedPropGenerationAuthoring Authoring,
        PropGrouper Grouper,
        Transform Root,
        FeatureOccurrence Occurrence,
        int TargetIndex)
    {
        this.Contract = Contract;
        this.Authoring = Authoring;
        this.Grouper = Grouper;
        this.Root = Root;
        this.Occurrence = Occurrence;
        this.TargetIndex = TargetIndex;
        // Roots wraps only the resolved spawn transform.
        Roots = new NativeFeatureGeneration.FeatureRoots(new[] { Root });
    }

    internal HookedPropGenerationContract Contract { get; }
    internal JalletixHookedPropGenerationAuthoring Authoring { get; }
    internal PropGrouper Grouper { get; }
    internal Transform Root { get; }
    internal NativeFeatureGeneration.FeatureRoots Roots { get; }
    internal FeatureOccurrence Occurrence { get; }
    internal int TargetIndex { get; }
    internal GeneratedBatchKey BatchKey => GeneratedBatchKey.Hooked(Occurrence.RequestIndex, TargetIndex);
}
