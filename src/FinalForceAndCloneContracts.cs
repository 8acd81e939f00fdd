/*
 * Captures authored force-spawn markers, final-generation steps and fog zones from a template
 * hierarchy as sealed contracts, then finds and re-checks the matching objects in runtime
 * templates or clones. ForceMarkerContract and StepBinding record a path key, a component binding
 * and shape rules when created, check them again in Validate, map back to live components in
 * Resolve, and write their recorded state to a BinaryWriter manifest. FogZoneAuthoringContract
 * snapshots a zone's settings and a SHA-256 target hash, and resolves into ResolvedFogZone values.
 * FogZoneState animates each zone's coverage through revisioned transitions, and FogZoneCompositor
 * ticks those states in a fixed sort order and collects the nonzero contributions at a viewpoint.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Peak;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// One force-spawn marker bound at authoring time: its path key under the feature root, its object
/// name, its owning final-generation contract (null when it has none), and a native resolution that
/// stays null until Seal and returns to null after ClearExternal.
/// </summary>
internal sealed class ForceMarkerContract
{
    /// <summary>
    /// Binding used to find the same spawner component again in a template or clone; Validate and
    /// Resolve both go through it with the stored biome.
    /// </summary>
    private readonly ComponentBinding<JALLETIXForceSpawner> marker;
    private readonly BiomeId biomeId;
    private readonly FinalMarkerContract? final;
    /// <summary>
    /// Only mutable field; Resolve, ValidateResolved and WriteExternalFingerprint throw while it is
    /// null.
    /// </summary>
    private NativeSpawnResolution? resolution;

    private ForceMarkerContract(
        JALLETIXForceSpawner source,
        ComponentBinding<JALLETIXForceSpawner> marker,
        BiomeId biomeId,
        int feature,
        FinalMarkerContract? final,
        string key,
        string name)
    {
        Source = source;
        this.marker = marker;
        this.biomeId = biomeId;
        Feature = feature;
        this.final = final;
        Key = key;
        Name = name;
    }

    internal JALLETIXForceSpawner Source { get; }
    internal int Feature { get; }
    internal string Key { get; }
    internal string Name { get; }

    /// <summary>
    /// Checks the marker's name, shape, position and frame, and throws through
    /// FinalForceAuthoringContract.Invalid with the segment id on the first rule broken; the name
    /// is checked before the structural rules, so a bad name is reported first.
    /// </summary>
    internal static ForceMarkerContract Create(
        Transform template,
        Transform featureRoot,
        JALLETIXForceSpawner source,
        int feature,
        FinalMarkerContract? final,
        string id,
        BiomeId biomeId)
    {
        string key = FinalForceAuthoringContract.Key(featureRoot, source);
        if (!ForceObjectNameContract.IsValid(source.ObjectName))
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"force marker '{key}' ObjectName must be 1 to 256 UTF-16 code units, contain a non-whitespace character, contain no control characters, and use only well-formed surrogate pairs");
        Transform transform = source.transform;
        Component[] components = transform.GetComponents<Component>();
        // The marker must be an active, childless object whose only components are its Transform
        // at index 0 and this spawner at index 1, so any extra component, second spawner or child
        // object rejects it.
        if (!transform.gameObject.activeSelf || transform.childCount != 0 ||
            components.Length != 2 || components[0] is not Transform || components[1] != source ||
            transform.GetComponents<JALLETIXForceSpawner>().Length != 1)
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"force marker '{key}' must be an active empty leaf containing only Transform and JALLETIXForceSpawner");
        // A PropSpawner anywhere on the path from the feature root down to the marker rejects it.
        if (TransformOwnership.HasPropSpawnerInPath(featureRoot, transform))
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"force marker '{key}' is beneath a PropSpawner");
        ValidateUnitFrame(transform, id, key);
        return new ForceMarkerContract(
            source,
            ComponentBinding<JALLETIXForceSpawner>.Create(template, source),
            biomeId,
            feature,
            final,
            key,
            source.ObjectName);
    }

    /// <summary>
    /// Re-checks before sealing that the binding still holds, the spawner is not destroyed (Unity's
    /// object bool test), the recomputed path key matches, and the name is unchanged by ordinal
    /// comparison; drift in these throws InvalidOperationException, while a bad frame still throws
    /// the authoring error.
    /// </summary>
    internal void Validate(Transform template, Transform featureRoot, string id)
    {
        marker.Validate(template, biomeId, "force-spawn marker");
        if (!Source || Key != FinalForceAuthoringContract.Key(featureRoot, Source) ||
            !string.Equals(Source.ObjectName, Name, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Registered segment '{id}' changed a force marker binding.");
        ValidateUnitFrame(Source.transform, id, Key);
    }

    /// <summary>
    /// Stores the resolution that Resolve and fingerprint writing require; a second call replaces
    /// it.
    /// </summary>
    internal void Seal(NativeSpawnResolution value) => resolution = value;

    internal void ClearExternal() => resolution = null;

    /// <summary>
    /// Finds the owning final by reference in the feature's list, e.g. list [A, B] with final B
    /// gives 1; a marker without a final gives -1, and a final absent from the list throws.
    /// </summary>
    internal int FinalIndex(IReadOnlyList<FinalMarkerContract> featureFinals)
    {
        if (final is null) return -1;
        for (int index = 0; index < featureFinals.Count; index++)
            if (ReferenceEquals(featureFinals[index], final)) return index;
        throw new InvalidOperationException("A force marker lost its owning final-generation root.");
    }

    /// <summary>
    /// Maps the binding onto a runtime template, then requires a sealed resolution, that the
    /// runtime spawner lies under featureRoot, and that its ObjectName still equals Name; the
    /// target carries the key, the caller's final index and the sealed resolution.
    /// </summary>
    internal ForceSpawnTarget Resolve(
        Transform template,
        Transform featureRoot,
        string id,
        int finalIndex)
    {
        JALLETIXForceSpawner runtime = marker.Resolve(template, biomeId, "force-spawn marker");
        if (resolution is null)
            throw new InvalidOperationException(
                $"Registered segment '{id}' force marker '{Key}' has no live resolution.");
        if (!TransformOwnership.Contains(featureRoot, runtime.transform) ||
            !string.Equals(runtime.ObjectName, Name, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Registered segment '{id}' force marker '{Key}' changed in its occurrence.");
        return new ForceSpawnTarget(runtime, Key, finalIndex, resolution);
    }

    /// <summary>
    /// Repeats the Resolve checks, but instead of building a new target asks the expected one to
    /// confirm it holds this runtime spawner, key and final index.
    /// </summary>
    internal void ValidateResolved(
        Transform Template,
        Transform FeatureRoot,
        string Id,
        int FinalIndexValue,
        ForceSpawnTarget Expected)
    {
        JALLETIXForceSpawner runtime = marker.Resolve(Template, biomeId, "force-spawn marker");
        if (resolution is null)
            throw new InvalidOperationException(
                $"Registered segment '{Id}' force marker '{Key}' has no live resolution.");
        if (!TransformOwnership.Contains(FeatureRoot, runtime.transform) ||
            !string.Equals(runtime.ObjectName, Name, StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Registered segment '{Id}' force marker '{Key}' changed in its occurrence.");
        Expected.ValidateContract(runtime, Key, FinalIndexValue);
    }

    /// <summary>
    /// Writes key, binding, name and final index in that order; reordering changes the manifest
    /// bytes.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer, int finalIndex)
    {
        writer.Write(Key);
        marker.WriteManifest(writer);
        writer.Write(Name);
        writer.Write(finalIndex);
    }

    /// <summary>
    /// Writes the key and then the sealed resolution's fingerprint, so it throws before Seal or
    /// after ClearExternal, with the key already in the stream.
    /// </summary>
    internal void WriteExternalFingerprint(BinaryWriter writer)
    {
        writer.Write(Key);
        (resolution ?? throw new InvalidOperationException(
            "A force marker has no live resolution.")).WriteFingerprint(writer);
    }

    /// <summary>
    /// Requires local scale within 0.0001 of 1 per axis, then inspects the world matrix so a
    /// parent's scale or shear is caught too: each mapped basis axis must be unit length, the three
    /// mutually perpendicular within 0.0001, right-handed (x cross y along z), and aligned with
    /// where the world rotation sends that axis. A parent scaled by 2 keeps localScale at 1 but
    /// makes x length 2, which fails Unit.
    /// </summary>
    private static void ValidateUnitFrame(Transform value, string id, string key)
    {
        Vector3 localScale = value.localScale;
        if (Math.Abs(localScale.x - 1f) > 0.0001f ||
            Math.Abs(localScale.y - 1f) > 0.0001f ||
            Math.Abs(localScale.z - 1f) > 0.0001f)
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"force marker '{key}' must have identity local scale");
        Matrix4x4 l = value.localToWorldMatrix;
        Vector3 x = l.MultiplyVector(Vector3.right);
        Vector3 y = l.MultiplyVector(Vector3.up);
        Vector3 z = l.MultiplyVector(Vector3.forward);
        Quaternion r = value.rotation;
        Vector3 rr = r * Vector3.right;
        Vector3 ru = r * Vector3.up;
        Vector3 rf = r * Vector3.forward;
        if (!Unit(x) || !Unit(y) || !Unit(z) ||
            Math.Abs(Vector3.Dot(x.normalized, y.normalized)) > 0.0001f ||
            Math.Abs(Vector3.Dot(x.normalized, z.normalized)) > 0.0001f ||
            Math.Abs(Vector3.Dot(y.normalized, z.normalized)) > 0.0001f ||
            Vector3.Dot(Vector3.Cross(x.normalized, y.normalized), z.normalized) < 0.9999f ||
            !Aligned(x, rr) || !Aligned(y, ru) || !Aligned(z, rf))
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"force marker '{key}' inherits scale or shear");
    }

    /// <summary>
    /// True when expected is unit length and both directions lie within about 0.81 degrees of each
    /// other (cosine 0.9999).
    /// </summary>
    private static bool Aligned(Vector3 actual, Vector3 expected) =>
        Unit(expected) && Vector3.Dot(actual.normalized, expected.normalized) >= 0.9999f;

    /// <summary>
    /// Every component finite and the length within 0.0001 of 1.
    /// </summary>
    private static bool Unit(Vector3 value) =>
        !float.IsNaN(value.x) && !float.IsInfinity(value.x) &&
        !float.IsNaN(value.y) && !float.IsInfinity(value.y) &&
        !float.IsNaN(value.z) && !float.IsInfinity(value.z) &&
        Math.Abs(value.magnitude - 1f) <= 0.0001f;
}

/// <summary>
/// One LevelGenStep under a final-generation root, recorded by its transform binding, its index
/// among its GameObject's components, the component count and its type name, so a clone must
/// reproduce the same component layout.
/// </summary>
internal sealed class StepBinding
{
    private readonly TransformBinding transform;
    private readonly int componentIndex;
    private readonly int componentCount;
    /// <summary>
    /// Assembly-qualified type name, falling back to full and then simple name; always compared
    /// ordinally.
    /// </summary>
    private readonly string type;

    private StepBinding(
        LevelGenStep source,
        TransformBinding transform,
        int componentIndex,
        int componentCount,
        string type,
        string key)
    {
        Source = source;
        this.transform = transform;
        this.componentIndex = componentIndex;
        this.componentCount = componentCount;
        this.type = type;
        Key = key;
    }

    internal LevelGenStep Source { get; }
    internal string Key { get; }

    /// <summary>
    /// Throws ArgumentException when the step is not among its own GameObject's components;
    /// otherwise a step at index 2 of 4 components records 2 and 4, and the support rules run
    /// before the binding is built.
    /// </summary>
    internal static StepBinding Create(
        Transform template,
        Transform finalRoot,
        LevelGenStep source,
        string id)
    {
        var components = source.GetComponents<Component>();
        int index = Array.IndexOf(components, source);
        if (index < 0) throw new ArgumentException("A final LevelGenStep is detached.", nameof(source));
        string key = FinalForceAuthoringContract.Key(finalRoot, source);
        ValidateSupported(source, id, key);
        return new StepBinding(
            source,
            TransformBinding.Create(template, source.transform),
            index,
            components.Length,
            source.GetType().AssemblyQualifiedName ?? source.GetType().FullName ?? source.GetType().Name,
            key);
    }

    /// <summary>
    /// Checks liveness and path key first, then the transform binding, then that the component
    /// layout still holds this exact instance, and finally the support rules again, since a
    /// PropSpawner's lists or prefabs may have changed since creation.
    /// </summary>
    internal void Validate(Transform template, Transform finalRoot, string id)
    {
        if (!Source || Key != FinalForceAuthoringContract.Key(finalRoot, Source))
            throw new InvalidOperationException($"Registered segment '{id}' changed a final step path.");
        transform.Validate(template, id, "final LevelGenStep");
        ValidateComponents(Source.transform, Source, id);
        ValidateSupported(Source, id, Key);
    }

    /// <summary>
    /// Finds the owner transform in the given template, then demands the same component count, a
    /// LevelGenStep at the recorded index, the same type name and the same path key, so a reordered
    /// component or swapped type in a clone throws before the support rules run.
    /// </summary>
    internal LevelGenStep Resolve(Transform template, Transform finalRoot, string id)
    {
        Transform owner = transform.ResolveValidated(template, id, "final LevelGenStep");
        var components = owner.GetComponents<Component>();
        LevelGenStep runtime;
        if (components.Length != componentCount || componentIndex >= components.Length ||
            components[componentIndex] is not LevelGenStep candidate ||
            !string.Equals(
                candidate.GetType().AssemblyQualifiedName ?? candidate.GetType().FullName ?? candidate.GetType().Name,
                type,
                StringComparison.Ordinal) ||
            Key != FinalForceAuthoringContract.Key(finalRoot, candidate))
            throw new InvalidOperationException(
                $"Registered segment '{id}' clone changed a final LevelGenStep binding.");
        runtime = candidate;
        ValidateSupported(runtime, id, Key);
        return runtime;
    }

    /// <summary>
    /// Resolves again and requires the very instance the caller already holds.
    /// </summary>
    internal void ValidateResolved(
        Transform Template,
        Transform FinalRoot,
        string Id,
        LevelGenStep Expected)
    {
        if (!ReferenceEquals(Resolve(Template, FinalRoot, Id), Expected))
            throw new InvalidOperationException(
                $"Registered segment '{Id}' clone replaced a final LevelGenStep.");
    }

    /// <summary>
    /// Field order is key, transform binding, index, count, type; changing it changes the manifest
    /// bytes.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer)
    {
        writer.Write(Key);
        transform.WriteManifest(writer);
        writer.Write(componentIndex);
        writer.Write(componentCount);
        writer.Write(type);
    }

    /// <summary>
    /// Authoring-side layout check: the recorded slot must hold this exact step by reference, with
    /// the count and type name unchanged.
    /// </summary>
    private void ValidateComponents(Transform owner, LevelGenStep expected, string id)
    {
        var components = owner.GetComponents<Component>();
        if (components.Length != componentCount || componentIndex >= components.Length ||
            !ReferenceEquals(components[componentIndex], expected) ||
            !string.Equals(
                expected.GetType().AssemblyQualifiedName ?? expected.GetType().FullName ?? expected.GetType().Name,
                type,
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                $"Registered segment '{id}' changed a final LevelGenStep component order.");
    }

    /// <summary>
    /// Runs the support rules on a step met at runtime; errors name "runtime occurrence" in place
    /// of a segment id.
    /// </summary>
    internal static void ValidateRuntime(LevelGenStep step, string key) =>
        ValidateSupported(step, "runtime occurrence", key);

    /// <summary>
    /// Accepts only non-abstract types from the assembly defining LevelGenStep; other steps need
    /// nothing more. A PropSpawner must also have every managed list entry from an allowed source
    /// and, unless it is the amulet finalizer, a non-empty effective prefab list whose every prefab
    /// is present and free of the listed roles.
    /// </summary>
    private static void ValidateSupported(LevelGenStep step, string id, string key)
    {
        Type type = step.GetType();
        if (type.IsAbstract || type.Assembly != typeof(LevelGenStep).Assembly)
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"final step '{key}' is not a concrete installed PEAK LevelGenStep");
        if (step is not PropSpawner spawner) return;
        ValidateManaged(spawner.constraints, id, key, "constraint");
        ValidateManaged(spawner.postConstraints, id, key, "post-constraint");
        ValidateManaged(spawner.postSpawnBehaviors, id, key, "post-spawn behavior");
        ValidateManaged(spawner.modifiers, id, key, "modifier");
        // An amulet-statue spawner recognised as the amulet finalizer skips all prefab checks
        // below.
        if (spawner is PropSpawner_AmuletStatues amulet && FinalMarkerContract.IsAmuletFinalizer(amulet)) return;
        GameObject[]? props = NativePrefabContracts.EffectiveProps(spawner);
        if (props is null || props.Length <= 0)
            throw FinalForceAuthoringContract.Invalid(
                id,
                $"final PropSpawner '{key}' has no effective prefab candidates");
        foreach (GameObject prefab in props)
        {
            if (!prefab)
                throw FinalForceAuthoringContract.Invalid(
                    id,
                    $"final PropSpawner '{key}' has a missing prefab candidate");
            // Each candidate, including inactive descendants, may not carry a grouper, any
            // finalizer, a final-generation or force marker, a campfire or a respawn chest.
            if (prefab.GetComponentInChildren<PropGrouper>(true) ||
                prefab.GetComponentInChildren<ILevelGenFinalizer>(true) is not null ||
                prefab.GetComponentInChildren<JALLETIXFinalGeneration>(true) ||
                prefab.GetComponentInChildren<JALLETIXForceSpawner>(true) ||
                prefab.GetComponentInChildren<global::Campfire>(true) ||
                prefab.GetComponentInChildren<RespawnChest>(true))
                throw FinalForceAuthoringContract.Invalid(
                    id,
                    $"final PropSpawner '{key}' has a candidate with a finalizer, nested grouper, force marker, or unique fixture role");
            // A missing script appears as a null entry in the component list, which the Unity null
            // test catches.
            foreach (Component value in prefab.GetComponentsInChildren<Component>(true))
                if (!value)
                    throw FinalForceAuthoringContract.Invalid(
                        id,
                        $"final PropSpawner '{key}' has a candidate containing a missing script");
            // Prefabs holding nested LevelGenSteps pass only when the spawner has exactly one
            // active child-spawner edge.
            LevelGenStep[] childSteps = prefab.GetComponentsInChildren<LevelGenStep>(true);
            if (childSteps.Length != 0 && !HasChildExecution(spawner))
                throw FinalForceAuthoringContract.Invalid(
                    id,
                    $"final PropSpawner '{key}' has child steps without one supported native child-execution edge");
        }
    }

    /// <summary>
    /// A null collection passes and a null element throws; entries from the game's LevelGenStep
    /// assembly pass, entries from this library's assembly pass only as one of the four listed
    /// types, and any other assembly fails.
    /// </summary>
    private static void ValidateManaged(
        System.Collections.IEnumerable? values,
        string id,
        string key,
        string kind)
    {
        if (values is null) return;
        foreach (object? value in values)
        {
            if (value is null)
                throw FinalForceAuthoringContract.Invalid(
                    id,
                    $"final PropSpawner '{key}' contains a missing {kind}");
            Assembly assembly = value.GetType().Assembly;
            if (assembly != typeof(LevelGenStep).Assembly &&
                (assembly != typeof(JALLETIXFinalGeneration).Assembly ||
                 !(value is JalletixNoPropSpawnConstraint || value is JalletixPropZoneConstraint ||
                   value is JalletixSocketTransformModifier || value is JalletixAmuletVolumeConstraint)))
                throw FinalForceAuthoringContract.Invalid(
                    id,
                    $"final PropSpawner '{key}' contains foreign or unsupported {kind} '{value.GetType().FullName}'");
        }
    }

    /// <summary>
    /// Counts unmuted PSM_ChildSpawners modifiers and PSB_ChildSpawners behaviors together, so zero
    /// edges, or one of each kind, returns false.
    /// </summary>
    private static bool HasChildExecution(PropSpawner spawner)
    {
        int count = 0;
        if (spawner.modifiers is not null)
            foreach (PropSpawnerMod value in spawner.modifiers)
                if (value is PSM_ChildSpawners && !value.mute) count++;
        if (spawner.postSpawnBehaviors is not null)
            foreach (PostSpawnBehavior value in spawner.postSpawnBehaviors)
                if (value is PSB_ChildSpawners && !value.mute) count++;
        return count == 1;
    }
}

/// <summary>
/// Snapshot of a fog zone's authored values taken when its contract is built, so later edits to the
/// component can be detected by comparison.
/// </summary>
internal readonly struct FogZoneSettings
{
    internal FogZoneSettings(JalletixFogZoneAuthoring Source)
    {
        Volume = Source.Volume;
        InitiallyEnabled = Source.InitiallyEnabled;
        VisibilityDistance = Source.VisibilityDistance;
        Color = Source.Color;
        BoundaryBlendDistance = Source.BoundaryBlendDistance;
        Priority = Source.Priority;
        Transition = Source.Transition;
    }
    internal JalletixZoneVolume Volume { get; }
    internal bool InitiallyEnabled { get; }
    internal float VisibilityDistance { get; }
    internal Color Color { get; }
    internal float BoundaryBlendDistance { get; }
    internal int Priority { get; }
    internal JalletixPresentationTransition Transition { get; }
}

/// <summary>
/// Sealed record of one fog-zone authoring component: its binding, stable id, settings snapshot and
/// a hashed target key derived from biome and id, resolvable later as stable or generated authoring
/// depending on its owner.
/// </summary>
internal sealed class FogZoneAuthoringContract
{
    internal readonly ComponentBinding<JalletixFogZoneAuthoring> SourceBinding;
    private readonly string StableId;
    private readonly byte[] TargetHash;
    /// <summary>
    /// The target hash is SHA-256 over a version tag, the biome value and the stable id, written
    /// with UTF-8 that has no BOM and throws on invalid text; StableTargetKey is that 32-byte hash
    /// as 64 uppercase hex characters.
    /// </summary>
    private FogZoneAuthoringContract(
        AuthoringBindingOwner Owner,
        JalletixFogZoneAuthoring Source,
        BiomeId Biome)
    {
        this.Owner = Owner;
        SourceBinding = ComponentBinding<JalletixFogZoneAuthoring>.Create(Owner.BindingRoot, Source);
        StableId = Source.StableId;
        Settings = new FogZoneSettings(Source);
        using MemoryStream target = new();
        // Disposing the writer flushes into target, and leaveOpen keeps target readable for
        // hashing afterwards.
        using (BinaryWriter writer = new(target, new System.Text.UTF8Encoding(false, true), true))
        {
            writer.Write("JALLETIX/FogZoneTarget/v1");
            writer.Write(Biome.Value);
            writer.Write(StableId);
        }
        using System.Security.Cryptography.SHA256 digest = System.Security.Cryptography.SHA256.Create();
        // GetBuffer can be longer than the data written, so only target.Length bytes are hashed.
        TargetHash = digest.ComputeHash(target.GetBuffer(), 0, checked((int)target.Length));
        StableTargetKey = BitConverter.ToString(TargetHash).Replace("-", "");
    }
    internal JalletixFogZoneAuthoring Source => SourceBinding.Source;
    internal AuthoringBindingOwner Owner { get; }
    internal bool Generated => Owner.Generated;
    internal FogZoneSettings Settings { get; }
    internal string StableTargetKey { get; }
    internal string StableSourceId => StableId;
    internal ReadOnlySpan<byte> TargetKeyHash => TargetHash;

    /// <summary>
    /// Collects fog-zone components from the candidate graph, allows at most 256, validates each
    /// one's settings, and requires it enabled, discoverable once activated, not beneath a
    /// PropSpawner, and carrying a stable id unique under ordinal comparison; results keep the
    /// graph's order.
    /// </summary>
    internal static FogZoneAuthoringContract[] CreateAll(
        Transform Template,
        BiomeId Biome,
        AuthoringCandidateGraph Graph)
    {
        List<(AuthoringBindingOwner Owner, string RelativePath, JalletixFogZoneAuthoring Source)> values =
            AuthoringBindingOwner.GraphComponents<JalletixFogZoneAuthoring>(
                Template,
                Biome,
                Graph,
                "fog-zone authoring");
        if (values.Count > 256)
            throw new ArgumentException($"Biome '{Biome}' exceeds the world Fog Zone target budget.");
        FogZoneAuthoringContract[] result = new FogZoneAuthoringContract[values.Count];
        HashSet<string> ids = new(StringComparer.Ordinal);
        for (int index = 0; index < result.Length; index++)
        {
            var (owner, _, source) = values[index];
            source.ValidateSettings();
            if (!source.enabled ||
                !TransformOwnership.DiscoverableWhenActivated(owner.BindingRoot, source.transform) ||
                TransformOwnership.HasPropSpawnerInPath(owner.BindingRoot, source.transform))
                throw new ArgumentException($"Biome '{Biome}' Fog Zone '{source.name}' has an invalid source owner.");
            if (!ids.Add(source.StableId))
                throw new ArgumentException($"Biome '{Biome}' has duplicate Fog Zone identity '{source.StableId}'.");
            result[index] = new FogZoneAuthoringContract(owner, source, Biome);
        }
        return result;
    }

    /// <summary>
    /// Valid only for non-generated owners; binds through the runtime root and then checks the
    /// snapshot.
    /// </summary>
    internal ResolvedFogZone ResolveStable(Transform RuntimeRoot, BiomeId Biome)
    {
        if (Generated)
            throw new InvalidOperationException(
                $"Biome '{Biome}' cannot resolve a generated Fog Zone as stable authoring.");
        return Resolve(
            SourceBinding.Resolve(RuntimeRoot, Biome, "fog-zone authoring"),
            Biome);
    }

    /// <summary>
    /// Returns false instead of throwing when the source is missing, lies under no admitted
    /// generated root, or the binding from that root finds another component; Resolve can still
    /// throw if the settings changed.
    /// </summary>
    internal bool TryResolveGenerated(
        JalletixFogZoneAuthoring? Source,
        BiomeId Biome,
        out ResolvedFogZone Resolved)
    {
        Resolved = default;
        if (!Source || !Owner.TryGetAdmittedGeneratedRoot(Source.transform, out Transform root) ||
            !ReferenceEquals(
                SourceBinding.Resolve(root, Biome, "generated fog-zone authoring"),
                Source))
            return false;
        Resolved = Resolve(Source, Biome);
        return true;
    }

    /// <summary>
    /// Valid only for generated owners, binding through an already admitted candidate root.
    /// </summary>
    internal ResolvedFogZone ResolveGenerated(Transform AdmittedCandidateRoot, BiomeId Biome)
    {
        if (!Generated)
            throw new InvalidOperationException(
                $"Biome '{Biome}' cannot resolve a stable Fog Zone as generated authoring.");
        return Resolve(
            SourceBinding.Resolve(AdmittedCandidateRoot, Biome, "generated fog-zone authoring"),
            Biome);
    }

    /// <summary>
    /// Compares live values with the snapshot, checks the transform suits the volume shape, and
    /// returns the snapshot settings rather than the live component's values.
    /// </summary>
    private ResolvedFogZone Resolve(JalletixFogZoneAuthoring Source, BiomeId Biome)
    {
        if (!Same(Source))
            throw new InvalidOperationException(
                $"Biome '{Biome}' runtime Fog Zone changed its sealed contract.");
        JalletixFogZoneAuthoring.ValidateTransform(Source.transform, Settings.Volume.Shape);
        return new ResolvedFogZone(
            Source.gameObject,
            Settings,
            StableId,
            StableTargetKey);
    }

    /// <summary>
    /// Checks ownership in the graph, then the component binding, then that the component is still
    /// enabled and unchanged.
    /// </summary>
    internal void Validate(
        Transform Template,
        BiomeId Biome,
        AuthoringCandidateGraph Graph)
    {
        Owner.Validate(
            Template,
            Graph,
            Source.transform,
            Biome,
            "fog-zone authoring");
        SourceBinding.Validate(
            Owner.BindingRoot,
            Biome,
            "fog-zone authoring");
        if (!Source.enabled || !Same(Source))
            throw new InvalidOperationException(
                $"Biome '{Biome}' changed Fog Zone '{Source.name}' before sealing.");
    }

    /// <summary>
    /// Float fields use exact equality, and of the transition only CoverDelaySeconds is compared.
    /// </summary>
    private bool Same(JalletixFogZoneAuthoring Source) =>
        Source.StableId == StableId && Source.Volume.Equals(Settings.Volume) &&
        Source.InitiallyEnabled == Settings.InitiallyEnabled &&
        Source.VisibilityDistance == Settings.VisibilityDistance &&
        Source.Color.Equals(Settings.Color) &&
        Source.BoundaryBlendDistance == Settings.BoundaryBlendDistance &&
        Source.Priority == Settings.Priority &&
        Source.Transition.CoverDelaySeconds == Settings.Transition.CoverDelaySeconds;

    /// <summary>
    /// Field order is owner, binding, id, hash, volume, then settings; scalars and color go through
    /// ManifestEncoding.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    {
        Owner.WriteManifest(Writer);
        SourceBinding.WriteManifest(Writer);
        Writer.Write(StableId);
        Writer.Write(TargetHash);
        ZoneVolumeContract.WriteManifest(Writer, Settings.Volume);
        Writer.Write(Settings.InitiallyEnabled);
        ManifestEncoding.WriteScalar(Writer, Settings.VisibilityDistance);
        ManifestEncoding.WriteColor(Writer, Settings.Color);
        ManifestEncoding.WriteScalar(Writer, Settings.BoundaryBlendDistance);
        Writer.Write(Settings.Priority);
        ManifestEncoding.WriteScalar(Writer, Settings.Transition.CoverDelaySeconds);
    }
}

internal readonly struct ResolvedFogZone
{
    internal ResolvedFogZone(
        GameObject Root,
        FogZoneSettings Settings,
        string StableSourceId,
        string StableTargetKey)
    {
        this.Root = Root;
        this.Settings = Settings;
        this.StableSourceId = StableSourceId;
        this.StableTargetKey = StableTargetKey;
    }
    internal GameObject Root { get; }
    internal FogZoneSettings Settings { get; }
    internal string StableSourceId { get; }
    internal string StableTargetKey { get; }
}

/// <summary>
/// Per-instance runtime fog state; Revision starts at -1 so the first Adopt with revision 0 or
/// higher is applied.
/// </summary>
internal sealed class FogZoneState
{
    private JalletixPresentationCoverage Transition;
    private long Revision = -1;

    internal FogZoneState(ResolvedFogZone Source, string StableInstanceIdentity)
    {
        Root = Source.Root;
        Settings = Source.Settings;
        StableTargetKey = Source.StableTargetKey;
        this.StableInstanceIdentity = StableInstanceIdentity;
    }

    internal GameObject Root { get; }
    internal FogZoneSettings Settings { get; }
    internal string StableTargetKey { get; }
    internal string StableInstanceIdentity { get; }
    internal bool DesiredEnabled => Transition.Target;
    internal float Coverage => Transition.Coverage;

    internal void Adopt(
        bool Target,
        float StartCoverage,
        double StartClock,
        float CoverDelaySeconds,
        long Revision,
        double Now)
    {
        // Stale or repeated revisions are dropped: with stored revision 5, revisions 4 and 5 do
        // nothing and 6 is applied.
        if (Revision <= this.Revision) return;
        this.Revision = Revision;
        Transition.Adopt(Target, StartCoverage, StartClock, CoverDelaySeconds, Now);
    }

    internal void Tick(double Now) => Transition.Tick(Now);

    /// <summary>
    /// Returns 0 at zero coverage or when the root is gone or inactive. Coverage shrinks the volume
    /// about its center, the local margin to the boundary is turned into world distance, then
    /// divided by the blend distance, clamped to 0..1 and scaled by coverage.
    /// </summary>
    internal float Influence(Vector3 WorldViewpoint)
    {
        float coverage = Transition.Coverage;
        if (coverage == 0f || !Root || !Root.activeInHierarchy) return 0f;
        Transform transform = Root.transform;
        Vector3 local = transform.InverseTransformPoint(WorldViewpoint) - Settings.Volume.Center;
        float signedDistance;
        if (Settings.Volume.Shape == JalletixZoneShape.Sphere)
        {
            // Sphere example: radius 10, coverage 1, viewpoint 4 local units from center gives
            // margin 6; a world x-axis length of 2 makes it 12, and blend distance 24 yields
            // influence 0.5.
            float boundary = Settings.Volume.Radius * coverage;
            float signed = boundary - local.magnitude;
            if (signed < 0f) return 0f;
            signedDistance = signed *
                transform.TransformVector(Vector3.right).magnitude;
        }
        else
        {
            // Half extents shrink with coverage; each remaining margin is divided by the length of
            // the matching worldToLocal row, turning a local distance along that axis into world
            // distance, and the smallest is the distance to the nearest face.
            Vector3 half = Settings.Volume.Size * (0.5f * coverage);
            half.x -= Mathf.Abs(local.x);
            half.y -= Mathf.Abs(local.y);
            half.z -= Mathf.Abs(local.z);
            if (half.x < 0f || half.y < 0f || half.z < 0f) return 0f;
            Matrix4x4 inverse = transform.worldToLocalMatrix;
            signedDistance = Mathf.Min(
                half.x / new Vector3(inverse.m00, inverse.m01, inverse.m02).magnitude,
                Mathf.Min(
                    half.y / new Vector3(inverse.m10, inverse.m11, inverse.m12).magnitude,
                    half.z / new Vector3(inverse.m20, inverse.m21, inverse.m22).magnitude));
        }
        // Zero blend distance gives a hard edge: full coverage anywhere inside the shrunk volume.
        return Settings.BoundaryBlendDistance != 0f
            ? coverage * Mathf.Clamp01(signedDistance / Settings.BoundaryBlendDistance)
            : coverage;
    }
}

internal readonly struct FogZoneContribution
{
    internal FogZoneContribution(float VisibilityDistance, Color Color, float Influence)
    {
        this.VisibilityDistance = VisibilityDistance;
        this.Color = Color;
        this.Influence = Influence;
    }
    internal float VisibilityDistance { get; }
    internal Color Color { get; }
    internal float Influence { get; }
}

/// <summary>
/// Keeps states sorted by priority, then target key, then instance identity, both ordinally, so
/// contributions come out in a fixed order; Sample returns one reused list, cleared on each call,
/// so it must not be kept across calls.
/// </summary>
internal sealed class FogZoneCompositor
{
    private readonly Func<double?> ReadClock;
    private FogZoneState[] Sources;
    private readonly List<FogZoneContribution> Contributions = new();
    internal FogZoneCompositor(Func<double?> ReadClock, FogZoneState[] Sources)
    {
        this.ReadClock = ReadClock;
        this.Sources = Sources;
        // Sorts the caller's array in place and keeps that same array.
        Array.Sort(Sources, Compare);
    }
    internal void ReplaceSources(FogZoneState[] Sources)
    {
        this.Sources = Sources;
        Array.Sort(this.Sources, Compare);
    }
    internal IReadOnlyList<FogZoneContribution> Sample(Vector3 WorldViewpoint)
    {
        Contributions.Clear();
        // When the clock yields null, nothing is ticked and the empty list is returned.
        if (ReadClock() is not double now)
            return Contributions;
        foreach (FogZoneState source in Sources)
        {
            source.Tick(now);
            float influence = source.Influence(WorldViewpoint);
            if (influence != 0f)
                Contributions.Add(new FogZoneContribution(
                    source.Settings.VisibilityDistance,
                    source.Settings.Color,
                    influence));
        }
        return Contributions;
    }
    private static int Compare(FogZoneState Left, FogZoneState Right)
    {
        int priority = Left.Settings.Priority.CompareTo(Right.Settings.Priority);
        if (priority != 0) return priority;
        int target = StringComparer.Ordinal.Compare(
            Left.StableTargetKey,
            Right.StableTargetKey);
        return target != 0
            ? target
            : StringComparer.Ordinal.Compare(
                Left.StableInstanceIdentity,
                Right.StableInstanceIdentity);
    }
}
