/*
 * Captures the game's native visual presets, tracked and effect particle sources and tornado
 * spawner settings, and turns each into a deterministic binary manifest, and for some of them a
 * fingerprint, so that separate captures can be compared. NativeVisualSeal drives the flow.
 * Prepare asks its inventory for a NativeVisualSources batch. Commit checks that batch against
 * everything already committed and merges it. Complete checks the accumulated requirement masks
 * against the expected ones and hands back the final set. After Complete or Release, further
 * Prepare, Commit and Complete calls throw. The network prefab helpers load Photon-backed actor
 * prefabs, validate them and serialize their structure.
 */
using System.Collections.Generic;
using System;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Immutable snapshot of one preset interval: the day-night profile, the entry, exit and axis
/// geometry, the tracked particle bindings and an optional special-day snapshot.
/// </summary>
internal sealed class NativeVisualSource
{
    private readonly NativeTrackedParticleSource[] ParticleSources;
    /// <summary>
    /// ProfileFingerprint hashes the serialized DayNightProfile. BaseFingerprint covers the
    /// manifest with particles excluded, and Fingerprint covers it with them included.
    /// </summary>
    private readonly byte[] ProfileFingerprint, BaseFingerprint, Fingerprint;
    private NativeVisualSource(JalletixNativeVisualPreset Preset, DayNightProfile DayNightProfile, Vector3 IntervalEntryPosition, Vector3 IntervalExitPosition, Vector3 ProgressionAxis,
        NativeTrackedParticleSource[] Particles, NativeSpecialDaySnapshot SpecialDay, byte[] ProfileFingerprint) {
        this.Preset = Preset; this.DayNightProfile = DayNightProfile; this.IntervalEntryPosition = IntervalEntryPosition; this.IntervalExitPosition = IntervalExitPosition;
        // ParticleSources keeps the raw array for manifest writing, while Particles exposes a
        // read-only wrapper over that same array.
        this.ProgressionAxis = ProgressionAxis; ParticleSources = Particles; this.Particles = Array.AsReadOnly(Particles); this.SpecialDay = SpecialDay; this.ProfileFingerprint = ProfileFingerprint;
        // The fingerprints are built last because CreateFingerprint reads every field assigned
        // above through WriteManifest. With no particles, both manifests write a zero count and
        // are byte-identical, so the base hash is reused.
        BaseFingerprint = CreateFingerprint(false); Fingerprint = Particles.Length == 0 ? BaseFingerprint : CreateFingerprint(true);
    }
    internal JalletixNativeVisualPreset Preset { get; }
    internal DayNightProfile DayNightProfile { get; }
    internal Vector3 IntervalEntryPosition { get; }
    internal Vector3 IntervalExitPosition { get; }
    internal Vector3 ProgressionAxis { get; }
    internal IReadOnlyList<NativeTrackedParticleSource> Particles { get; }
    internal NativeSpecialDaySnapshot SpecialDay { get; }

    /// <summary>
    /// Takes preset and geometry from the interval and throws if the interval's source no longer
    /// has a DayNightProfile. The profile hash is tagged with its own domain string.
    /// </summary>
    internal static NativeVisualSource Capture(NativeVisualInterval Interval, NativeTrackedParticleSource[] Particles, NativeSpecialDaySnapshot SpecialDay) {
        DayNightProfile Profile = Interval.Source.DayNightProfile ?? throw new InvalidOperationException($"PEAK's native visual preset '{Interval.Preset}' lost its DayNightProfile.");
        return new(Interval.Preset, Profile, Interval.EntryPosition, Interval.ExitPosition, Interval.Axis, Particles, SpecialDay,
            VisualFingerprintWriter.HashSerializedObject(Profile, "JALLETIX/NativeDayNightProfile/v1"));
    }

    /// <summary>
    /// The base fingerprints must always match; the particle-inclusive ones are compared only when
    /// IncludeParticles is set. Two captures that differ only in particle bindings therefore count
    /// as compatible when particles are excluded.
    /// </summary>
    internal bool CompatibleWith(NativeVisualSource Other, bool IncludeParticles)
        => DeterministicObjectIdentity.SameHash(BaseFingerprint, Other.BaseFingerprint) && (!IncludeParticles || DeterministicObjectIdentity.SameHash(Fingerprint, Other.Fingerprint));

    /// <summary>
    /// The field order here defines the manifest format, and any change alters every fingerprint
    /// built from it. The profile hash is length-prefixed. When particles are excluded, a zero
    /// count is still written so the layout stays fixed. A presence flag comes before the optional
    /// special-day body.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer, bool IncludeParticles) {
        Writer.Write((byte)Preset); ManifestEncoding.WriteVector(Writer, IntervalEntryPosition); ManifestEncoding.WriteVector(Writer, IntervalExitPosition);
        ManifestEncoding.WriteVector(Writer, ProgressionAxis); Writer.Write(ProfileFingerprint.Length); Writer.Write(ProfileFingerprint);
        Writer.Write(IncludeParticles ? ParticleSources.Length : 0);
        if (IncludeParticles) foreach (NativeTrackedParticleSource Binding in ParticleSources) Binding.WriteManifest(Writer);
        Writer.Write(SpecialDay is not null); SpecialDay?.WriteManifest(Writer);
    }

    /// <summary>
    /// Hashes a domain tag followed by the manifest with SHA-256. The encoding has no byte-order
    /// mark and throws on invalid text. The writer leaves the stream open so it can still be read
    /// after the writer is disposed.
    /// </summary>
    private byte[] CreateFingerprint(bool IncludeParticles) {
        using MemoryStream Stream = new();
        using (BinaryWriter Writer = new(Stream, new System.Text.UTF8Encoding(false, true), true)) {
            Writer.Write("JALLETIX/NativeVisualSource/v1"); WriteManifest(Writer, IncludeParticles);
        }
        // The writer block has already closed here, so all buffered bytes have been flushed into
        // the stream.
        using var Hash = System.Security.Cryptography.SHA256.Create();
        // GetBuffer can be longer than the written data, so only Stream.Length bytes are hashed.
        // The checked cast throws rather than wraps if the length exceeds int range.
        return Hash.ComputeHash(Stream.GetBuffer(), 0, checked((int)Stream.Length));
    }
}

/// <summary>
/// Records one player-tracking particle effect: its fx object, axis flags, offset, reposition
/// distance and the fx world position at capture, together with the interval entry it was captured
/// against.
/// </summary>
internal sealed class NativeTrackedParticleSource
{
    private readonly string StructuralPath;
    private readonly ParticleVisualGraph Graph;
    private NativeTrackedParticleSource(string StructuralPath, GameObject Fx, bool X, bool Y, bool Z, Vector3 PositionOffset, float RepositionDistance,
        Vector3 SourcePosition, Vector3 IntervalEntryPosition, ParticleVisualGraph Graph) {
        this.StructuralPath = StructuralPath; this.Fx = Fx; this.X = X; this.Y = Y; this.Z = Z; this.PositionOffset = PositionOffset;
        this.RepositionDistance = RepositionDistance; this.SourcePosition = SourcePosition; this.IntervalEntryPosition = IntervalEntryPosition; this.Graph = Graph;
    }
    internal GameObject Fx { get; }
    internal bool X { get; }
    internal bool Y { get; }
    internal bool Z { get; }
    internal Vector3 PositionOffset { get; }
    internal float RepositionDistance { get; }
    internal Vector3 SourcePosition { get; }
    internal Vector3 IntervalEntryPosition { get; }
    /// <summary>
    /// Moves the captured position by how far this occurrence's entry lies from the captured entry.
    /// For example, a source at (10,5,0) with a captured entry of (0,0,0) and an occurrence entry
    /// of (100,0,0) gives (110,5,0).
    /// </summary>
    internal Vector3 PreparePosition(Vector3 OccurrenceEntry) => SourcePosition + OccurrenceEntry - IntervalEntryPosition;
    /// <summary>
    /// A null or destroyed clone tests false, so Resolve receives a null transform instead of
    /// touching a dead object.
    /// </summary>
    internal ResolvedParticleGraph ResolveClone(GameObject Clone) => Graph.Resolve(Clone, Clone ? Clone.transform : null, null);

    /// <summary>
    /// Rejects a missing fx, a non-finite offset or position, and a reposition delta that is
    /// non-finite or negative. A delta of zero is accepted. The source position is read from the fx
    /// transform at this moment.
    /// </summary>
    internal static NativeTrackedParticleSource Capture(PlayerTrackParticles Source, NativeVisualInterval Interval, string StructuralPath) {
        if (!Source.fx) throw new InvalidOperationException("A native tracked-particle source has no fx graph.");
        if (!UnityValueContract.Finite(Source.positionOffset) || !float.IsFinite(Source.repositionDelta) || Source.repositionDelta < 0 || !UnityValueContract.Finite(Source.fx.transform.position))
            throw new InvalidOperationException("A native tracked-particle source has invalid tracking values.");
        return new(StructuralPath, Source.fx, Source.x, Source.y, Source.z, Source.positionOffset, Source.repositionDelta, Source.fx.transform.position,
            Interval.EntryPosition, ParticleVisualGraph.Capture(Source.fx, Source.fx.transform));
    }

    internal void WriteManifest(BinaryWriter Writer) {
        // The write order is part of the manifest format and must stay aligned with
        // NativeVisualSource.WriteManifest, which embeds this output.
        Writer.Write(StructuralPath); Writer.Write(X); Writer.Write(Y); Writer.Write(Z); ManifestEncoding.WriteVector(Writer, PositionOffset);
        ManifestEncoding.WriteScalar(Writer, RepositionDistance); ManifestEncoding.WriteVector(Writer, SourcePosition); ManifestEncoding.WriteVector(Writer, IntervalEntryPosition);
        Graph.WriteManifest(Writer);
    }
}

/// <summary>
/// Holds a private staging copy of one particle-system object under the pool root, and stamps out
/// inactive, cleared clones from that copy.
/// </summary>
internal sealed class NativeEffectParticleSource
{
    internal const int SupportedMask = 14;
    private readonly NativeParticlePrototypePool Owner;
    private readonly GameObject Prototype;
    private readonly ParticleVisualGraph Graph;
    private readonly JalletixNativeEffectParticles Choice;
    private readonly string StructuralPath;
    private NativeEffectParticleSource(NativeParticlePrototypePool Owner, GameObject Prototype, ParticleVisualGraph Graph, JalletixNativeEffectParticles Choice,
        string StructuralPath, ParticleSystemRenderer Renderer) {
        this.Owner = Owner; this.Prototype = Prototype; this.Graph = Graph; this.Choice = Choice; this.StructuralPath = StructuralPath; this.Renderer = Renderer;
    }
    internal ParticleSystemRenderer Renderer { get; }

    /// <summary>
    /// The source must have a renderer, no children and exactly three components, and its callbacks
    /// must pass validation. The graph is captured from the staging copy rather than the source, so
    /// the prototype and its graph describe the same object.
    /// </summary>
    internal static NativeEffectParticleSource Capture(NativeParticlePrototypePool Owner, JalletixNativeEffectParticles Choice, ParticleSystem Particle, string StructuralPath) {
        GameObject Source = Particle.gameObject;
        var Renderer = Source.GetComponent<ParticleSystemRenderer>();
        if (!Renderer || Source.transform.childCount != 0 || Source.GetComponents<Component>().Length != 3)
            throw new InvalidOperationException("PEAK's native campfire effect must be one pure particle-system graph.");
        ParticleVisualGraphCapture.ValidateCallbacks(Particle);
        GameObject Staging = null;
        try {
            Staging = UnityEngine.Object.Instantiate(Source, Owner.RequireRoot().transform, false);
            Staging.name = Source.name;
            var Graph = ParticleVisualGraph.Capture(Staging, Staging.transform);
            var Result = new NativeEffectParticleSource(Owner, Staging, Graph, Choice, StructuralPath, Staging.GetComponent<ParticleSystemRenderer>());
            // Nulling Staging hands ownership to the result, so the finally block destroys the
            // copy only when an exception left it unclaimed.
            Staging = null; return Result;
        } finally { if (Staging) UnityEngine.Object.Destroy(Staging); }
    }

    /// <summary>
    /// The clone is created under the staging root, resolved, and has every particle system stopped
    /// and cleared. It is then deactivated and reparented with its local transform kept. The same
    /// ownership hand-off as Capture destroys the clone if any step throws.
    /// </summary>
    internal NativeEffectParticleClone Instantiate(Transform Parent) {
        if (!Parent) throw new ArgumentNullException(nameof(Parent));
        GameObject Clone = null;
        try {
            Clone = UnityEngine.Object.Instantiate(Prototype, Owner.StagingRoot.transform, false);
            var Graph = this.Graph.Resolve(Clone, Clone.transform, null);
            foreach (ParticleSystem Particle in Graph.AllParticles)
                Particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            Clone.SetActive(false);
            Clone.transform.SetParent(Parent, false);
            var Result = new NativeEffectParticleClone(Clone, Graph, Clone.GetComponent<ParticleSystemRenderer>());
            Clone = null; return Result;
        } finally { if (Clone) UnityEngine.Object.Destroy(Clone); }
    }

    internal void WriteManifest(BinaryWriter Writer) {
        Writer.Write((byte)Choice); Writer.Write(StructuralPath); Graph.WriteManifest(Writer);
    }
}

/// <summary>
/// Result of Instantiate. The caller owns Root and must destroy it when done.
/// </summary>
internal readonly struct NativeEffectParticleClone(GameObject Root, ResolvedParticleGraph Graph, ParticleSystemRenderer Renderer)
{
    internal GameObject Root { get; } = Root;
    internal ResolvedParticleGraph Graph { get; } = Graph;
    internal ParticleSystemRenderer Renderer { get; } = Renderer;
}

/// <summary>
/// Accumulates compatible capture batches until Complete. The committed dictionaries and fog
/// persist across Commit calls, and the three masks are OR-ed from every batch. Completed blocks
/// any further use.
/// </summary>
internal sealed class NativeVisualSeal
{
    private readonly NativeVisualCatalog.Inventory Inventory;
    private readonly Dictionary<JalletixNativeVisualPreset, NativeVisualSource> Committed = [];
    private readonly Dictionary<JalletixNativeEffectParticles, NativeEffectParticleSource> CommittedEffectParticles = [];
    private NativeFogSource CommittedFog;
    private int RequiredMask, RequiredParticleMask, RequiredEffectParticleMask;
    private bool Completed;

    /// <summary>
    /// Materials are captured as soon as the inventory exists, before any batch is prepared.
    /// </summary>
    internal NativeVisualSeal(MapHandler Handler, IReadOnlyDictionary<string, LayoutSegmentSource> Sources) {
        Inventory = new(Handler, Sources);
        NativeContentTools.CaptureMaterials(Inventory);
    }

    internal NativeVisualSources Prepare(int Required, int RequiredParticles, bool RequireFog, int RequiredEffects = 0) {
        if (Completed) throw new InvalidOperationException("The native visual source seal is complete.");
        return Inventory.Prepare(Required, RequiredParticles, RequireFog, RequiredEffects);
    }

    /// <summary>
    /// Validation runs before the merge, and ValidateCompatible changes nothing, so a rejected
    /// batch leaves the committed state untouched. Both calls receive the particle mask from before
    /// this batch; it is widened only afterwards. The first non-null fog committed is kept.
    /// </summary>
    internal void Commit(NativeVisualSources Batch) {
        if (Batch is null) throw new ArgumentNullException(nameof(Batch)); if (Completed) throw new InvalidOperationException("The native visual source seal is complete.");
        Batch.ValidateCompatible(Committed, RequiredParticleMask, CommittedFog, CommittedEffectParticles); Batch.MergeInto(Committed, RequiredParticleMask, CommittedEffectParticles);
        CommittedFog ??= Batch.Fog; RequiredMask |= Batch.RequiredMask; RequiredParticleMask |= Batch.RequiredParticleMask; RequiredEffectParticleMask |= Batch.RequiredEffectParticleMask;
    }

    /// <summary>
    /// Masks must match exactly, not merely cover the expected bits. For example, a committed mask
    /// of 6 against an expected 14 throws and reports 6 in the message. The returned set gets fresh
    /// copies of both dictionaries.
    /// </summary>
    internal NativeVisualSources Complete(int ExpectedMask, int ExpectedParticleMask, int ExpectedEffectParticleMask = 0) {
        if (Completed) throw new InvalidOperationException("The native visual source seal is already complete.");
        if (RequiredMask != ExpectedMask || RequiredParticleMask != ExpectedParticleMask || RequiredEffectParticleMask != ExpectedEffectParticleMask)
            throw new InvalidOperationException($"The retained native visual source masks are {RequiredMask}/{RequiredParticleMask}/{RequiredEffectParticleMask}, " +
                $"expected {ExpectedMask}/{ExpectedParticleMask}/{ExpectedEffectParticleMask}.");
        Completed = true; return new(new(Committed), RequiredMask, RequiredParticleMask, CommittedFog, new(CommittedEffectParticles), RequiredEffectParticleMask);
    }

    /// <summary>
    /// Completed is set first so the seal cannot be reused. The inventory is released even if the
    /// fog runtime release throws.
    /// </summary>
    internal void Release() {
        Completed = true;
        try { NativeFogRenderRuntime.Release(); } finally { Inventory.Release(); }
    }

    /// <summary>
    /// Not gated by Completed, so this can run at any point in the seal's life.
    /// </summary>
    internal void PrepareFogRendering(IEnumerable<JalletixFogShaderAdapter> ContentShaders) => NativeFogRenderRuntime.Prepare(Inventory.Scene, ContentShaders);

    internal NativeMaterialCatalog Materials => Inventory.Materials;
}

/// <summary>
/// A batch produced by Prepare, or the final set returned by Complete, with its requirement masks.
/// </summary>
internal sealed class NativeVisualSources
{
    private readonly Dictionary<JalletixNativeVisualPreset, NativeVisualSource> Sources;
    private readonly Dictionary<JalletixNativeEffectParticles, NativeEffectParticleSource> EffectParticles;
    internal NativeVisualSources(Dictionary<JalletixNativeVisualPreset, NativeVisualSource> Sources, int RequiredMask, int RequiredParticleMask, NativeFogSource Fog,
        Dictionary<JalletixNativeEffectParticles, NativeEffectParticleSource> EffectParticles, int RequiredEffectParticleMask) {
        this.Sources = Sources; this.RequiredMask = RequiredMask; this.RequiredParticleMask = RequiredParticleMask; this.Fog = Fog;
        this.EffectParticles = EffectParticles; this.RequiredEffectParticleMask = RequiredEffectParticleMask;
    }
    internal int RequiredMask { get; }
    internal int RequiredParticleMask { get; }
    internal NativeFogSource Fog { get; }
    internal int RequiredEffectParticleMask { get; }
    /// <summary>
    /// Throws for a preset that never made it into this set, rather than returning null.
    /// </summary>
    internal NativeVisualSource Require(JalletixNativeVisualPreset Preset) => Sources.TryGetValue(Preset, out NativeVisualSource Value) ? Value
        : throw new InvalidOperationException($"PEAK's native visual preset '{Preset}' was not sealed.");
    internal NativeEffectParticleSource RequireEffectParticles(JalletixNativeEffectParticles Choice) =>
        EffectParticles.TryGetValue(Choice, out NativeEffectParticleSource Value) ? Value : throw new InvalidOperationException($"PEAK's native effect particles '{Choice}' were not sealed.");

    /// <summary>
    /// Presets 1 to 11 and effects 1 to 3 are walked in numeric order, not dictionary order, which
    /// keeps the output deterministic. A preset writes its particles only when its own bit is set.
    /// For example, a particle mask of 6 includes particles for presets 1 and 2.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer) {
        Writer.Write(RequiredMask); Writer.Write(RequiredParticleMask); Writer.Write(Sources.Count);
        for (int Value = 1; Value <= 11; Value++)
            if (Sources.TryGetValue((JalletixNativeVisualPreset)(byte)Value, out NativeVisualSource Source)) Source.WriteManifest(Writer, (RequiredParticleMask & 1 << Value) != 0);
        Writer.Write(RequiredEffectParticleMask); Writer.Write(EffectParticles.Count);
        for (int Value = 1; Value <= 3; Value++)
            if (EffectParticles.TryGetValue((JalletixNativeEffectParticles)(byte)Value, out NativeEffectParticleSource Source)) Source.WriteManifest(Writer);
    }

    /// <summary>
    /// A preset's particles are compared only when both this batch and the committed state require
    /// them for that bit. Presets not yet committed pass. Fog is compared only when both sides have
    /// one. Effect sources must be the very same instance, not just equal.
    /// </summary>
    internal void ValidateCompatible(IReadOnlyDictionary<JalletixNativeVisualPreset, NativeVisualSource> Committed, int CommittedParticleMask, NativeFogSource CommittedFog,
        IReadOnlyDictionary<JalletixNativeEffectParticles, NativeEffectParticleSource> CommittedEffectParticles) {
        foreach (var Source in Sources) {
            int Bit = 1 << (byte)Source.Key;
            bool IncludeParticles = (RequiredParticleMask & Bit) != 0 && (CommittedParticleMask & Bit) != 0;
            if (Committed.TryGetValue(Source.Key, out NativeVisualSource Existing) && !Existing.CompatibleWith(Source.Value, IncludeParticles))
                throw new InvalidOperationException($"PEAK's live native visual preset '{Source.Key}' changed during compatibility sealing.");
        }
        if (CommittedFog is not null && Fog is not null && !CommittedFog.Matches(Fog)) throw new InvalidOperationException("PEAK's live native Caldera fog source changed during compatibility sealing.");
        foreach (var Effect in EffectParticles)
            if (CommittedEffectParticles.TryGetValue(Effect.Key, out NativeEffectParticleSource Existing) && !ReferenceEquals(Existing, Effect.Value))
                throw new InvalidOperationException("PEAK's native effect-particle source changed during compatibility sealing.");
    }

    /// <summary>
    /// New presets are added. An existing preset is replaced only when this batch requires its
    /// particles and the committed state did not yet, so the particle-bearing capture wins. Effect
    /// entries are overwritten, which validation has already limited to the same instance.
    /// </summary>
    internal void MergeInto(IDictionary<JalletixNativeVisualPreset, NativeVisualSource> Committed, int CommittedParticleMask,
        IDictionary<JalletixNativeEffectParticles, NativeEffectParticleSource> CommittedEffectParticles) {
        foreach (var Source in Sources) {
            if (!Committed.TryGetValue(Source.Key, out NativeVisualSource Existing)) Committed.Add(Source.Key, Source.Value);
            else {
                int Bit = 1 << (byte)Source.Key;
                if ((RequiredParticleMask & Bit) != 0 && (CommittedParticleMask & Bit) == 0) Committed[Source.Key] = Source.Value;
            }
        }
        foreach (var Effect in EffectParticles) CommittedEffectParticles[Effect.Key] = Effect.Value;
    }
}

/// <summary>
/// Shared helpers for loading, validating and serializing network actor prefabs.
/// </summary>
internal static class NativeNetworkPrefabGraph
{
    /// <summary>
    /// Accepts counts up to MAX_VIEW_IDS minus one; a count equal to or above MAX_VIEW_IDS throws.
    /// </summary>
    internal static void AdmitAliveCount(int Count) { if (Count >= Photon.Pun.PhotonNetwork.MAX_VIEW_IDS) throw new InvalidOperationException($"The hazard alive count {Count} exceeds the native PhotonView capacity {Photon.Pun.PhotonNetwork.MAX_VIEW_IDS - 1}."); }
    /// <summary>
    /// If Photon's default pool already caches this address, the cached prefab must be the object
    /// just loaded; otherwise the call throws.
    /// </summary>
    internal static GameObject Resource(string Address) {
        GameObject Prefab = Resources.Load<GameObject>(Address); if (!Prefab) throw new InvalidOperationException($"PEAK's native actor resource '{Address}' is missing.");
        if (Photon.Pun.PhotonNetwork.PrefabPool is Photon.Pun.DefaultPool Pool && Pool.ResourceCache.TryGetValue(Address, out GameObject Cached) && Cached != Prefab) throw new InvalidOperationException($"Photon resource '{Address}' no longer refers to PEAK's native actor.");
        return Prefab;
    }
    /// <summary>
    /// Returns raw bytes without hashing them. The output holds the domain, a hierarchy hash, each
    /// PhotonView's sync mode, ownership and observed-component paths, each skinned renderer's bone
    /// paths, and finally the caller's policy. Component enumeration order determines the layout.
    /// </summary>
    internal static byte[] Fingerprint(GameObject Prefab, string Domain, Action<BinaryWriter> WritePolicy) {
        using MemoryStream Stream = new(); using (BinaryWriter Writer = new(Stream, System.Text.Encoding.UTF8, true)) {
            Writer.Write(Domain); byte[] Structure = DeterministicObjectIdentity.HashObjectHierarchy(Prefab.transform, Domain); Writer.Write(Structure.Length); Writer.Write(Structure);
            foreach (Photon.Pun.PhotonView View in Prefab.GetComponentsInChildren<Photon.Pun.PhotonView>(true)) {
                Writer.Write((int)View.Synchronization); Writer.Write((int)View.OwnershipTransfer); Writer.Write(View.ObservedComponents.Count);
                foreach (Component Observed in View.ObservedComponents) Writer.Write(DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(Observed, Prefab.transform));
            }
            foreach (SkinnedMeshRenderer Renderer in Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) { Writer.Write(Renderer.bones.Length); foreach (Transform Bone in Renderer.bones) Writer.Write(DeterministicObjectIdentity.RelativeComponentStructuralPath(Bone, Prefab.transform)); }
            WritePolicy(Writer);
        }
        return Stream.ToArray();
    }
    /// <summary>
    /// Every skinned renderer must have a mesh whose bindpose count matches its bone count, with
    /// all bones inside the prefab. At least one renderer must have exactly BoneCount bones. For
    /// example, renderers with 20 and 30 bones pass for BoneCount 30.
    /// </summary>
    internal static void RequireSkin(GameObject Prefab, int BoneCount) {
        bool Found = false;
        foreach (SkinnedMeshRenderer Renderer in Prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true)) {
            if (!Renderer.sharedMesh || Renderer.bones.Length != Renderer.sharedMesh.bindposes.Length) throw new InvalidOperationException("PEAK's native actor has an incomplete skinned mesh.");
            foreach (Transform Bone in Renderer.bones) if (!Bone || !TransformOwnership.Contains(Prefab.transform, Bone)) throw new InvalidOperationException("PEAK's native actor skeleton leaves its owning graph.");
            Found |= Renderer.bones.Length == BoneCount;
        }
        if (!Found) throw new InvalidOperationException($"PEAK's native actor has no complete {BoneCount}-bone renderer.");
    }
    internal static void WriteCurve(BinaryWriter Writer, AnimationCurve Curve) {
        // Writes both wrap modes and the key count, then six scalars plus the weighted mode for
        // each key, so the keys can be compared exactly.
        Writer.Write((int)Curve.preWrapMode); Writer.Write((int)Curve.postWrapMode); Keyframe[] Keys = Curve.keys; Writer.Write(Keys.Length);
        foreach (Keyframe Key in Keys) { ManifestEncoding.WriteScalar(Writer, Key.time); ManifestEncoding.WriteScalar(Writer, Key.value); ManifestEncoding.WriteScalar(Writer, Key.inTangent); ManifestEncoding.WriteScalar(Writer, Key.outTangent); ManifestEncoding.WriteScalar(Writer, Key.inWeight); ManifestEncoding.WriteScalar(Writer, Key.outWeight); Writer.Write((int)Key.weightedMode); }
    }
}

/// <summary>
/// Captured tornado spawner timers, plus a fingerprint of the tornado prefab and its tuning.
/// </summary>
internal sealed class NativeTornadoSource
{
    private readonly byte[] Fingerprint; private readonly float FirstMinimum, FirstMaximum, RepeatMinimum, RepeatMaximum;
    private NativeTornadoSource(TornadoSpawner Source, GameObject Prefab) {
        FirstMinimum = Source.minSpawnTimeFirst; FirstMaximum = Source.maxSpawnTimeFirst; RepeatMinimum = Source.minSpawnTime; RepeatMaximum = Source.maxSpawnTime;
        // The policy lambda runs synchronously inside Fingerprint during construction. The timer
        // fields are assigned above so the values it writes are the captured ones.
        Fingerprint = NativeNetworkPrefabGraph.Fingerprint(Prefab, "JALLETIX/NativeTornado/v1", Writer => {
            ManifestEncoding.WriteScalar(Writer, FirstMinimum); ManifestEncoding.WriteScalar(Writer, FirstMaximum); ManifestEncoding.WriteScalar(Writer, RepeatMinimum); ManifestEncoding.WriteScalar(Writer, RepeatMaximum);
            var Actor = Prefab.GetComponent<Tornado>(); ManifestEncoding.WriteScalar(Writer, Actor.force); ManifestEncoding.WriteScalar(Writer, Actor.range); ManifestEncoding.WriteScalar(Writer, Actor.captureDistance);
            ManifestEncoding.WriteScalar(Writer, Actor.tornadoLifetimeMin); ManifestEncoding.WriteScalar(Writer, Actor.tornadoLifetimeMax); NativeNetworkPrefabGraph.WriteCurve(Writer, Actor.inStrC); NativeNetworkPrefabGraph.WriteCurve(Writer, Actor.upStrC);
        });
    }
    internal static NativeTornadoSource Capture(NativeSegmentCatalog Catalog) {
        // The spawner is looked up on a fixed path under the Mesa segment. Each lookup is
        // null-propagated so the single validation below reports any missing piece.
        Transform SpawnerTransform = Catalog.RequireOrdinary("Mesa").SegmentParent.transform.Find("Misc/Tornados"); TornadoSpawner Spawner = SpawnerTransform ? SpawnerTransform.GetComponent<TornadoSpawner>() : null; Transform Points = SpawnerTransform ? SpawnerTransform.Find("TornadoPoints") : null;
        GameObject Prefab = NativeNetworkPrefabGraph.Resource("Tornado"); Tornado Actor = Prefab.GetComponent<Tornado>(); Photon.Pun.PhotonView View = Prefab.GetComponent<Photon.Pun.PhotonView>();
        // The first-spawn and repeat minimums must both be positive, and each maximum must be at
        // least its minimum. A minimum of 0 throws, while a minimum equal to its maximum is
        // accepted.
        if (!Spawner || !Points || Points.childCount == 0 || !SpawnerTransform.GetComponent<Photon.Pun.PhotonView>() || !Actor || !Actor.tornadoSFX || !View || View.OwnershipTransfer != Photon.Pun.OwnershipOption.Fixed ||
            Prefab.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length != 1 || !Prefab.GetComponent<Photon.Pun.PhotonTransformView>() || !Prefab.GetComponent<Peak.PhotonCleanupHelper>() ||
            Spawner.minSpawnTimeFirst <= 0 || Spawner.maxSpawnTimeFirst < Spawner.minSpawnTimeFirst ||
            Spawner.minSpawnTime <= 0 || Spawner.maxSpawnTime < Spawner.minSpawnTime) throw new InvalidOperationException("PEAK's native Tornado source has an incomplete timer, point or actor graph.");
        return new(Spawner, Prefab);
    }
    /// <summary>
    /// Copies only the four timer values; the prefab and the fingerprinted tuning are left
    /// unchanged on the target.
    /// </summary>
    internal void Copy(TornadoSpawner Target) {
        Target.minSpawnTimeFirst = FirstMinimum;
        Target.maxSpawnTimeFirst = FirstMaximum;
        Target.minSpawnTime = RepeatMinimum;
        Target.maxSpawnTime = RepeatMaximum;
    }
    /// <summary>
    /// Length-prefixed so a reader can skip or compare the fingerprint without knowing its size in
    /// advance.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer) { Writer.Write(Fingerprint.Length); Writer.Write(Fingerprint); }
}
