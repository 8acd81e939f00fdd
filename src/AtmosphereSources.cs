/*
 * Binds biome authoring data to the template hierarchy and to the candidate prefabs it can spawn,
 * so the same component can be found again and re-checked at runtime. AuthoringCandidateGraph
 * walks outward from the template through spawner props, child-prop authoring and authored zone
 * prefabs, fixing a discovery order and rejecting cycles. AuthoringBindingOwner uses that order to
 * decide whether a transform belongs to the template or to exactly one candidate. ComponentBinding
 * and ObjectBinding add a path and component position; Validate re-checks everything before
 * sealing, and WriteManifest serialises it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Records which root owns an authored transform: the template itself (CandidateIndex -1, no
/// fingerprint) or one candidate prefab, identified by its position in the graph's Ordered list and
/// a hierarchy fingerprint taken when the owner was created.
/// </summary>
internal sealed class AuthoringBindingOwner {
    private readonly ReadOnlyMemory<byte> CandidateFingerprint;
    private AuthoringBindingOwner(
        GameObject sourceRoot,
        int candidateIndex,
        ReadOnlyMemory<byte> CandidateFingerprint) {
        SourceRoot = sourceRoot;
        CandidateIndex = candidateIndex;
        this.CandidateFingerprint = CandidateFingerprint;
    }
    internal GameObject SourceRoot { get; }
    internal Transform BindingRoot => SourceRoot.transform;
    /// <summary>
    /// Template ownership is encoded as index -1, so any non-negative index means the source lives
    /// in a candidate prefab.
    /// </summary>
    internal bool Generated => CandidateIndex >= 0;
    internal int CandidateIndex { get; }
    /// <summary>
    /// Collects every T under the template and under each candidate root, inactive objects
    /// included, with its owner and its path relative to that owner. A component is kept only when
    /// its resolved owner is the root currently being scanned. Create throws for destroyed,
    /// ambiguous or unowned components, so one bad component fails the whole collection instead of
    /// being skipped.
    /// </summary>
    internal static List<(AuthoringBindingOwner Owner, string Path, T Source)> GraphComponents<T>(
        Transform Template,
        BiomeId Id,
        AuthoringCandidateGraph Graph,
        string Name)
        where T : Component {
        List<(AuthoringBindingOwner Owner, string Path, T Source)> Result = new List<(AuthoringBindingOwner Owner, string Path, T Source)>();
        T[] templateValues = Template.GetComponentsInChildren<T>(true);
        for (int i = 0; i < templateValues.Length; i++) {
            if (!templateValues[i]) {
                throw new ArgumentException($"Biome '{Id}' contains a destroyed {Name}.", nameof(Template));
            }
            AuthoringBindingOwner Owner = Create(Template, Graph, templateValues[i].transform, Id, Name);
            if (ReferenceEquals(Owner.SourceRoot, Template.gameObject)) {
                Result.Add((Owner, DeterministicObjectIdentity.RelativeComponentPath(
                    templateValues[i],
                    Owner.BindingRoot,
                    0), templateValues[i]));
            }
        }
        foreach (GameObject GraphRoot in Graph.Ordered) {
            T[] candidateValues = GraphRoot.GetComponentsInChildren<T>(true);
            for (int i = 0; i < candidateValues.Length; i++) {
                if (!candidateValues[i]) {
                    throw new ArgumentException($"Biome '{Id}' contains a destroyed {Name}.", nameof(Template));
                }
                AuthoringBindingOwner Owner = Create(Template, Graph, candidateValues[i].transform, Id, Name);
                if (ReferenceEquals(Owner.SourceRoot, GraphRoot)) {
                    Result.Add((Owner, DeterministicObjectIdentity.RelativeComponentPath(
                        candidateValues[i],
                        Owner.BindingRoot,
                        0), candidateValues[i]));
                }
            }
        }
        // Sorts by owner first, so template entries (index -1) come before candidate 0, then
        // candidate 1, and ties within one owner fall back to an ordinal path comparison; the
        // result does not depend on hierarchy enumeration order.
        Result.Sort((Left, Right) => {
            int Order = Left.Owner.CandidateIndex.CompareTo(Right.Owner.CandidateIndex);
            return Order == 0 ? StringComparer.Ordinal.Compare(Left.Path, Right.Path) : Order;
        });
        return Result;
    }
    /// <summary>
    /// Template containment is tested first, so a transform under the template is template-owned
    /// even if a candidate also contains it. Otherwise every candidate is scanned instead of
    /// stopping at the first hit, because a second owner must raise the ambiguity error.
    /// </summary>
    internal static AuthoringBindingOwner Create(
        Transform template,
        AuthoringCandidateGraph graph,
        Transform value,
        BiomeId id,
        string name) {
        if (!value) {
            throw new ArgumentException($"Biome '{id}' contains a destroyed {name}.",
                nameof(value));
        }
        if (TransformOwnership.Contains(template, value)) {
            return new AuthoringBindingOwner(template.gameObject, -1,
                ReadOnlyMemory<byte>.Empty);
        }
        GameObject owner = null;
        int CandidateIndex = -1;
        for (int index = 0; index < graph.Ordered.Count; index++) {
            GameObject candidate = graph.Ordered[index];
            if (candidate && TransformOwnership.Contains(candidate.transform, value)) {
                if (owner) {
                    throw new ArgumentException($"Biome '{id}' {name} is ambiguously owned by candidate prefabs.", nameof(value));
                }
                owner = candidate;
                CandidateIndex = index;
            }
        }
        if (!owner) {
            throw new ArgumentException($"Biome '{id}' {name} is outside its root and reachable candidate graph.", nameof(value));
        }
        return new AuthoringBindingOwner(owner, CandidateIndex,
            graph.CaptureFingerprint(CandidateIndex));
    }
    /// <summary>
    /// Re-checks before sealing that what Create recorded still holds: both objects alive; a
    /// template owner still being this template and containing the value; or a candidate owner
    /// still at the same graph index, still containing the value and still producing the captured
    /// fingerprint.
    /// </summary>
    internal void Validate(
        Transform template,
        AuthoringCandidateGraph graph,
        Transform value,
        BiomeId id,
        string name) {
        if (!SourceRoot || !value) {
            throw new InvalidOperationException(
                $"Biome '{id}' destroyed its {name} owner before sealing.");
        }
        if (!Generated) {
            if (SourceRoot.transform != template || !TransformOwnership.Contains(template, value)) {
                throw new InvalidOperationException($"Biome '{id}' changed its {name} root ownership before sealing.");
            }
        } else if (CandidateIndex < 0 || CandidateIndex >= graph.Ordered.Count
            || !ReferenceEquals(graph.Ordered[CandidateIndex], SourceRoot)
            || !TransformOwnership.Contains(SourceRoot.transform, value)) {
            throw new InvalidOperationException($"Biome '{id}' changed its {name} candidate ownership before sealing.");
        } else if (!graph.CaptureFingerprint(CandidateIndex).Span.SequenceEqual(
            CandidateFingerprint.Span)) {
            throw new InvalidOperationException(
                $"Biome '{id}' changed its {name} candidate before sealing.");
        }
    }
    /// <summary>
    /// Only generated owners can have a runtime root. The current run's hooked generation is asked
    /// first; when it is absent or does not know the value, the native output capture is consulted
    /// with the same source root.
    /// </summary>
    internal bool TryGetAdmittedGeneratedRoot(Transform Value, out Transform Root) {
        Root = null;
        if (!Generated || !Value) {
            return false;
        }
        HookedPropGeneration hookedGeneration = Map.CurrentRun?.HookedGeneration;
        return hookedGeneration != null && hookedGeneration.TryGetGeneratedRoot(Value,
            SourceRoot, out Root)
            || GeneratedPropOutputCapture.TryGetNativeGeneratedRoot(Value,
                SourceRoot, out Root);
    }
    internal bool TryGetGeneratedRoot(Transform value, out Transform root) {
        root = null;
        if (!Generated || !value) {
            return false;
        }
        HookedPropGeneration hook = Map.CurrentRun?.HookedGeneration;
        if (hook != null && hook.TryGetGeneratedRoot(value, SourceRoot, out root)) {
            return true;
        }
        // The first ancestor, or the value itself, whose parent carries a PropSpawner is taken as
        // the spawned root. Only that level is checked: a name mismatch ends the search with false
        // instead of climbing further. The loop ends at a hierarchy root, where parent is null.
        for (Transform current = value; current && current.parent; current = current.parent) {
            if (!current.parent.GetComponent<PropSpawner>()) continue;
            if (!SameRuntimeName(current.name, SourceRoot.name)) return false;
            root = current; return true;
        }
        return false;
    }
    /// <summary>
    /// Template owners write only the flag and index. Candidate owners add the prefab name and the
    /// fingerprint, with the length written first because BinaryWriter writes a span as raw bytes
    /// without a length prefix.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer) {
        writer.Write(Generated);
        writer.Write(CandidateIndex);
        if (!Generated) {
            return;
        }
        writer.Write(SourceRoot.name ?? string.Empty);
        writer.Write(CandidateFingerprint.Length);
        writer.Write(CandidateFingerprint.Span);
    }
    /// <summary>
    /// Unity names an instantiated copy with a '(Clone)' suffix, so a source named 'Rock' matches
    /// 'Rock' or 'Rock(Clone)' but not 'Rock (1)' or a different casing.
    /// </summary>
    private static bool SameRuntimeName(string runtime, string source) =>
        string.Equals(runtime, source, StringComparison.Ordinal)
        || string.Equals(runtime, source + "(Clone)", StringComparison.Ordinal);
}

/// <summary>
/// Locates one component by its GameObject's path (TransformBinding) plus its position among
/// same-type components there and the number of such components; a changed count counts as a
/// changed binding.
/// </summary>
internal sealed class ComponentBinding<T>
    where T : Component {
    private readonly TransformBinding transform;
    private readonly int ordinal;
    private readonly int count;
    private ComponentBinding(T source, TransformBinding transform, int ordinal, int count) {
        Source = source;
        this.transform = transform;
        this.ordinal = ordinal;
        this.count = count;
    }
    internal T Source { get; }
    /// <summary>
    /// Example: a GameObject carrying two T components, where source is the second, gives ordinal 1
    /// and count 2; a runtime copy carrying only one T then fails Resolve.
    /// </summary>
    internal static ComponentBinding<T> Create(Transform template, T source) {
        if (!source) {
            throw new ArgumentException("An authoring component was destroyed.", nameof(source));
        }
        T[] values = source.GetComponents<T>();
        int ordinal = Array.IndexOf(values, source);
        if (ordinal < 0) {
            throw new ArgumentException(
                "The authoring component is not attached to its GameObject.",
                nameof(source));
        }
        return new ComponentBinding<T>(source,
            TransformBinding.Create(template, source.transform), ordinal, values.Length);
    }
    /// <summary>
    /// Succeeds only when the owner yields a generated root and resolving this binding under that
    /// root returns exactly Source. A binding mismatch thrown by Resolve is swallowed and reported
    /// as false, with Root cleared.
    /// </summary>
    internal bool TryMatchGenerated(AuthoringBindingOwner Owner, T Source, BiomeId Id, string Name,
        out Transform Root) {
        Root = null;
        if (!Source || !Owner.TryGetGeneratedRoot(Source.transform, out Root)) {
            return false;
        }
        try {
            if (ReferenceEquals(Source, Resolve(Root, Id, Name))) {
                return true;
            }
        } catch (InvalidOperationException) {
        }
        Root = null;
        return false;
    }
    /// <summary>
    /// Resolves the path under root, then requires the same number of T components as at creation
    /// and a live component at the stored ordinal; otherwise it throws InvalidOperationException,
    /// which TryMatchGenerated treats as no match.
    /// </summary>
    internal T Resolve(Transform root, BiomeId id, string name) {
        Transform owner = transform.ResolveValidated(root, id.Value, name);
        T[] values = owner.GetComponents<T>();
        if (values.Length != count || ordinal >= values.Length || !values[ordinal]) {
            throw new InvalidOperationException(
                $"Biome '{id}' runtime changed its {name} component binding.");
        }
        return values[ordinal];
    }
    /// <summary>
    /// Checks the authoring side before sealing: the component is alive, its path still validates,
    /// and it still sits at the same ordinal among an unchanged number of T components.
    /// </summary>
    internal void Validate(Transform root, BiomeId id, string name) {
        if (!Source) throw new InvalidOperationException(
            $"Biome '{id}' destroyed its {name} component.");
        transform.Validate(root, id.Value, name);
        T[] values = Source.GetComponents<T>();
        if (values.Length != count || ordinal >= values.Length ||
            !ReferenceEquals(values[ordinal], Source)) {
            throw new InvalidOperationException(
                $"Biome '{id}' changed its {name} component binding before sealing.");
        }
    }
    internal void WriteManifest(BinaryWriter writer) {
        transform.WriteManifest(writer);
        writer.Write(ordinal);
        writer.Write(count);
    }
}

internal sealed class ObjectBinding {
    private readonly TransformBinding transform;
    private ObjectBinding(GameObject source, TransformBinding transform) {
        Source = source;
        this.transform = transform;
    }
    internal GameObject Source { get; }
    internal static ObjectBinding Create(Transform template, GameObject source) {
        if (!source) {
            throw new ArgumentException("An authoring root was destroyed.", nameof(source));
        }
        return new ObjectBinding(source, TransformBinding.Create(template, source.transform));
    }
    internal GameObject Resolve(Transform root, BiomeId id, string name) =>
        transform.ResolveValidated(root, id.Value, name).gameObject;
    internal void Validate(Transform root, BiomeId id, string name) {
        if (!Source) throw new InvalidOperationException(
            $"Biome '{id}' destroyed its {name}.");
        transform.Validate(root, id.Value, name);
    }
    internal void WriteManifest(BinaryWriter writer) => transform.WriteManifest(writer);
}

/// <summary>
/// Breadth-first graph of candidate prefabs reachable from a template. Ordered holds candidates in
/// discovery order and never includes the template, so an index into it serves as a candidate id;
/// References maps each visited object, template included, to its outgoing prefabs.
/// </summary>
internal sealed class AuthoringCandidateGraph {
    private readonly Dictionary<GameObject, GameObject[]> References;
    /// <summary>
    /// Lazily filled hash per Ordered index; an empty entry means not computed yet.
    /// </summary>
    private readonly ReadOnlyMemory<byte>[] CandidateFingerprints;
    private AuthoringCandidateGraph(
        GameObject Root,
        GameObject[] ordered,
        Dictionary<GameObject, GameObject[]> References) {
        Ordered = ordered;
        this.References = References;
        CandidateFingerprints = new ReadOnlyMemory<byte>[ordered.Length];
        SourceRoot = Root;
    }
    internal IReadOnlyList<GameObject> Ordered { get; }
    internal GameObject SourceRoot { get; }
    internal bool Contains(GameObject value) =>
        value && value != SourceRoot && References.ContainsKey(value);
    internal IReadOnlyList<GameObject> CandidatesFrom(GameObject Root) =>
        References[Root];
    /// <summary>
    /// The first call for an index hashes that candidate's hierarchy and caches it; later calls
    /// return the stored bytes.
    /// </summary>
    internal ReadOnlyMemory<byte> CaptureFingerprint(int CandidateIndex) {
        if (CandidateFingerprints[CandidateIndex].IsEmpty) {
            CandidateFingerprints[CandidateIndex] = DeterministicObjectIdentity.HashObjectHierarchy(
                Ordered[CandidateIndex].transform, "JALLETIX/AuthoringCandidate/v1");
        }
        return CandidateFingerprints[CandidateIndex];
    }
    /// <summary>
    /// The template is processed first, then each queued candidate, until the queue drains; a
    /// depth-first pass then rejects cycles. Throws ArgumentException for a missing template,
    /// destroyed spawners, missing prefabs, misconfigured staged spawners or cycles.
    /// </summary>
    internal static AuthoringCandidateGraph Create(Transform template, BiomeId id) {
        if (!template) {
            throw new ArgumentException(
                $"Biome '{id}' candidate graph has no template root.",
                nameof(template));
        }
        List<GameObject> ordered = [];
        Queue<GameObject> pending = new Queue<GameObject>();
        // The template is marked seen before any reference is added, so a reference back to it is
        // recorded as an edge but never becomes a candidate.
        HashSet<GameObject> seen = [template.gameObject];
        Dictionary<GameObject, GameObject[]> references = new Dictionary<GameObject, GameObject[]>();
        ValidateGraphOwner(template.gameObject);
        while (pending.Count != 0) {
            ValidateGraphOwner(pending.Dequeue());
        }
        ValidateReachableGraph(template.gameObject);
        return new AuthoringCandidateGraph(template.gameObject, ordered.ToArray(), references);

        // Runs once per owner, since seen admits each prefab to the queue only once, and records
        // its outgoing edges. Candidate prefabs may not carry NativeModifiers anywhere in their
        // hierarchy; the template may.
        void ValidateGraphOwner(GameObject owner) {
            if (owner != template.gameObject && owner.GetComponentInChildren<NativeModifiers>(
                true)) {
                throw new ArgumentException(
                    "NativeModifiers cannot occur in a candidate prefab.",
                    nameof(template));
            }
            List<GameObject> outgoing = [];
            foreach (PropSpawner spawner in owner.GetComponentsInChildren<PropSpawner>(true)) {
                if (!spawner) throw new ArgumentException(
                    $"Biome '{id}' candidate graph contains a destroyed PropSpawner.",
                    nameof(template));
                GameObject[] spawnerProps = NativePrefabContracts.EffectiveProps(spawner);
                if (spawnerProps != null) {
                    // All timed candidates of one spawner must agree on timing. Candidates without
                    // JalletixChildPropAuthoring do not constrain it.
                    JalletixChildPropTiming? missionTiming = null;
                    foreach (GameObject value in spawnerProps) {
                        AddReference(value, "PropSpawner", outgoing);
                        // Only a component on the candidate's root object is read, not one in its
                        // children.
                        JalletixChildPropAuthoring timing = value.GetComponent<JalletixChildPropAuthoring>();
                        if (timing) {
                            if (missionTiming.HasValue && missionTiming.Value != timing.Timing) {
                                throw new ArgumentException($"Biome '{id}' PropSpawner '{spawner.name}' selects child-prop candidates with conflicting timings.", nameof(template));
                            }
                            missionTiming = timing.Timing;
                        }
                    }
                    // The staged mechanism must match the agreed timing: Immediate needs exactly
                    // one PSM_ChildSpawners modifier and no PSB_ChildSpawners behaviour, Late the
                    // reverse, and a muted child-spawner entry fails both. Example: Late with one
                    // of each gives Immediate == 1 and is rejected.
                    if (missionTiming.HasValue) {
                        int Immediate = 0, Late = 0; var muted = false;
                        foreach (PropSpawnerMod validated in spawner.modifiers
                            ?? (IEnumerable<PropSpawnerMod>)[]) {
                            if (validated is PSM_ChildSpawners) { Immediate++; muted |= validated.mute; }
                        }
                        foreach (PostSpawnBehavior validated in spawner.postSpawnBehaviors
                            ?? (IEnumerable<PostSpawnBehavior>)[]) {
                            if (validated is PSB_ChildSpawners) { Late++; muted |= validated.mute; }
                        }
                        bool valid = !muted && (missionTiming == JalletixChildPropTiming.Immediate
                        ? Immediate == 1 && Late == 0
                        : missionTiming == JalletixChildPropTiming.Late
                            && Immediate == 0 && Late == 1);
                        if (!valid) throw new ArgumentException($"Biome '{id}' PropSpawner '{spawner.name}' has an invalid staged child-spawner mechanism.",
                            nameof(template));
                    }
                }
            }
            foreach (JalletixChildPropAuthoring timing in owner.GetComponentsInChildren<JalletixChildPropAuthoring>(true)) {
                if (!timing) {
                    throw new ArgumentException($"Biome '{id}' candidate graph contains destroyed child-prop authoring.", nameof(template));
                }
                foreach (GameObject value in timing.Props) {
                    AddReference(value, "child-prop authoring", outgoing);
                }
            }
            foreach (JalletixEntityZoneAuthoring authoring in owner.GetComponentsInChildren<JalletixEntityZoneAuthoring>(true)) {
                if (authoring.Source is JalletixAuthoredEntityZoneSource source) {
                    AddReference(source.Prefab, "authored Entity Zone", outgoing);
                }
            }
            foreach (JalletixHazardZoneAuthoring authoring in owner.GetComponentsInChildren<JalletixHazardZoneAuthoring>(true)) {
                if (authoring.Source is JalletixAuthoredHazardZoneSource source) {
                    AddReference(source.Prefab, "authored Hazard Zone", outgoing);
                }
            }
            references.Add(owner, outgoing.ToArray());
        }

        // Every reference becomes an edge of the current owner, duplicates included, but only a
        // prefab's first sighting appends it to ordered and queues it, so candidate indices follow
        // breadth-first discovery order.
        void AddReference(
            GameObject value,
            string source,
            ICollection<GameObject> outgoing) {
            if (!value) {
                throw new ArgumentException($"Biome '{id}' {source} contains a missing candidate prefab.",
                    nameof(template));
            }
            outgoing.Add(value);
            if (seen.Add(value)) {
                ordered.Add(value);
                pending.Enqueue(value);
            }
        }

        // Depth-first colouring: state 1 marks an object on the current path, state 2 one fully
        // explored. Meeting a state-1 object again is a cycle, e.g. A → B → A throws at A; meeting
        // a state-2 object is a shared subgraph and is allowed.
        void ValidateReachableGraph(GameObject root) {
            Dictionary<GameObject, byte> states = new Dictionary<GameObject, byte>();
            Walk(root);

            void Walk(GameObject value) {
                if (states.TryGetValue(value, out byte state)) {
                    if (state == 1) {
                        throw new ArgumentException($"Biome '{id}' reachable candidate graph contains a cycle at '{value.name}'.", nameof(template));
                    }
                    return;
                }
                states.Add(value, 1);
                foreach (GameObject candidate in references[value]) {
                    Walk(candidate);
                }
                states[value] = 2;
            }
        }
    }
}
