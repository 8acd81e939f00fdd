/*
 * Captures one biome stinger's authored settings, checks that they are valid, and later checks
 * that the live scene still matches them. Create checks the leaf structure, the mode and hook
 * pairing and the cover delay, then binds the authoring component and its AudioSource to the root
 * and fingerprints the audio. ValidateOwnership keeps every stinger hierarchy apart from the
 * biome's anchors and other authored roots. Validate repeats the comparison against the bound
 * source objects, while Resolve does it against objects re-resolved under a root and returns a
 * ResolvedStinger. WriteManifest serialises the captured values in a fixed order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class StingerContract
{
    private readonly ComponentBinding<JalletixBiomeStingerAuthoring> component;
    private readonly ComponentBinding<AudioSource> audioSource;
    private readonly AudioFingerprint fingerprint;
    private readonly JalletixBiomeStingerMode mode;
    private readonly string hook;
    /// <summary>
    /// Sealed copy of the cover delay, compared with float.Equals, which counts NaN as equal to
    /// itself, unlike ==.
    /// </summary>
    private readonly float CoverDelaySeconds;

    private StingerContract(
        ComponentBinding<JalletixBiomeStingerAuthoring> component,
        ComponentBinding<AudioSource> audioSource,
        AudioFingerprint fingerprint,
        JalletixBiomeStingerMode mode,
        string hook)
    {
        this.component = component;
        this.audioSource = audioSource;
        this.fingerprint = fingerprint;
        this.mode = mode;
        this.hook = hook;
        // Read from the authoring component once, so a later edit to it shows up as a mismatch in
        // Validate or Resolve instead of changing playback.
        CoverDelaySeconds = component.Source.Transition.CoverDelaySeconds;
    }

    internal JalletixBiomeStingerAuthoring Source => component.Source;
    internal Transform Root => Source.transform;
    internal JalletixBiomeStingerMode Mode => mode;
    internal string Hook => hook;
    /// <summary>
    /// Exposes the sealed delay, not the value currently on the authoring component.
    /// </summary>
    internal float TransitionSeconds => CoverDelaySeconds;

    internal static StingerContract Create(
        Transform root,
        BiomeId id,
        JalletixBiomeStingerAuthoring source)
    {
        // Unity's bool conversion is false for both null and destroyed objects.
        if (!source)
        throw new ArgumentException($"Biome '{id}' contains a missing stinger definition.", nameof(source));
        // The structure check comes first because it returns the AudioSource that the loop and
        // fingerprint checks below need.
        var audio = RequireSource(root, source, id);
        ValidateMode(source.Mode, source.EmitHook, id, source.name);
        if (JalletixAuthoringValueContract.TransitionFailure(source.Transition.CoverDelaySeconds) != null)
            throw new ArgumentException($"Biome '{id}' stinger '{source.name}' has an invalid Cover Delay.", nameof(source));
        // A positive delay needs a looping source, because StingerState fades only looping sources
        // and restarts or stops one-shots at once; a delay of zero is accepted with either.
        if (source.Transition.CoverDelaySeconds > 0f && !audio.loop)
            throw new ArgumentException($"Biome '{id}' stinger '{source.name}' needs looping audio for Cover Delay.", nameof(source));
        return new StingerContract(
            ComponentBinding<JalletixBiomeStingerAuthoring>.Create(root, source),
            ComponentBinding<AudioSource>.Create(root, audio),
            AudioFingerprint.CreateStinger(audio, id, source.name),
            source.Mode,
            source.EmitHook);
    }

    /// <summary>
    /// Runs only when there are stingers. Every authored component type is gathered once from the
    /// whole hierarchy, inactive objects included, and each stinger is then checked against all of
    /// them. Argument selects the exception type: ArgumentException for authoring-time callers,
    /// InvalidOperationException otherwise.
    /// </summary>
    internal static void ValidateOwnership(
        JalletixBiomeDefinition Definition,
        Transform Root,
        IReadOnlyList<StingerContract> Stingers,
        BiomeId Id,
        bool Argument)
    {
        if (Stingers.Count == 0) return;
        // Read from Root alone and may be absent; its three transforms are checked only when it
        // exists.
        var runtime = Root.GetComponent<CustomSegmentRuntime>();
        var ports = Root.GetComponentsInChildren<SegmentPort>(true);
        var effects = Root.GetComponentsInChildren<JalletixEffectAuthoring>(true);
        var zones = Root.GetComponentsInChildren<JalletixEffectZoneAuthoring>(true);
        var visuals = Root.GetComponentsInChildren<JalletixVisualAuthoring>(true);
        var customs = Root.GetComponentsInChildren<JalletixCustomVisualAuthoring>(true);
        var emitters = Root.GetComponentsInChildren<JalletixSoundEmitterAuthoring>(true);
        var resolvers = Root.GetComponentsInChildren<JALLETIXNativeResolver>(true);
        var luggage = Root.GetComponentsInChildren<JalletixLuggageAuthoring>(true);
        var statues = Root.GetComponentsInChildren<JalletixStatueAuthoring>(true);
        var campfires = Root.GetComponentsInChildren<JalletixCampfireAuthoring>(true);
        var items = Root.GetComponentsInChildren<JalletixItemSpawnerAuthoring>(true);
        var propZones = Root.GetComponentsInChildren<JalletixPropZoneAuthoring>(true);
        var children = Root.GetComponentsInChildren<JalletixChildPropAuthoring>(true);
        var noSpawns = Root.GetComponentsInChildren<JALLETIXNoPropSpawn>(true);
        var generations = Root.GetComponentsInChildren<JALLETIXFinalGeneration>(true);
        var forces = Root.GetComponentsInChildren<JALLETIXForceSpawner>(true);
        var hooks = Root.GetComponentsInChildren<JALLETIXHookedProp>(true);
        var steps = Root.GetComponentsInChildren<LevelGenStep>(true);
        foreach (var stinger in Stingers)
        {
            var transform = stinger.Root;
            if (TransformOwnership.HasPropSpawnerInPath(Root, transform))
                Fail(stinger, "is inside a PropSpawner hierarchy");
            CheckObject(stinger, Definition.Anchors.FloorRoot, "FloorRoot");
            CheckObject(stinger, Definition.Anchors.CampfireRoot, "CampfireRoot");
            CheckObject(stinger, Definition.Anchors.StatueRoot, "StatueRoot");
            CheckTransform(stinger, Definition.Anchors.StartAnchor, "StartAnchor");
            CheckObject(stinger, Definition.Anchors.PlayerFormationRoot, "PlayerFormationRoot");
            CheckTransform(stinger, Definition.Anchors.PlaneAnchor, "PlaneAnchor");
            CheckTransform(stinger, Definition.Anchors.FogBeginAnchor, "FogBeginAnchor");
            CheckTransform(stinger, Definition.Anchors.FogCutoffAnchor, "FogCutoffAnchor");
            // Only when the runtime component is present.
            if (runtime)
            {
                CheckTransform(stinger, runtime.FogOrigin.transform, "FogOrigin");
                CheckTransform(stinger, runtime.FogCutout.transform, "FogCutout");
                CheckTransform(stinger, runtime.ProgressPoint.transform, "ProgressPoint");
            }
            foreach (var port in ports) CheckTransform(stinger, port.transform, "segment port");
            foreach (var effect in effects)
            {
                CheckObject(stinger, effect.Root, "effect root");
                CheckObject(stinger, effect.PresentationRoot, "effect presentation root");
            }
            foreach (var zone in zones) CheckObject(stinger, zone.Root, "effect-zone root");
            foreach (var visual in visuals) CheckObject(stinger, visual.Root, "visual root");
            foreach (var custom in customs) CheckTransform(stinger, custom.transform, "custom-visual root");
            foreach (var emitter in emitters) CheckObject(stinger, emitter.Root, "sound-emitter root");
            foreach (var resolver in resolvers) CheckObject(stinger, resolver.Root, "native-resolver root");
            foreach (var item in luggage) CheckTransform(stinger, item.transform, "luggage root");
            foreach (var item in statues) CheckTransform(stinger, item.transform, "statue root");
            foreach (var item in campfires) CheckObject(stinger, item.Root, "campfire root");
            foreach (var item in items) CheckObject(stinger, item.Root, "item-spawner root");
            foreach (var item in propZones) CheckObject(stinger, item.Root, "prop-zone root");
            foreach (var item in children) CheckObject(stinger, item.Root, "child-prop root");
            foreach (var item in noSpawns) CheckTransform(stinger, item.transform, "no-prop root");
            foreach (var item in generations) CheckTransform(stinger, item.transform, "final-generation root");
            foreach (var item in forces) CheckTransform(stinger, item.transform, "force-spawner root");
            foreach (var item in hooks) CheckTransform(stinger, item.transform, "hooked-prop root");
            foreach (var step in steps)
                if (step.transform != Root) CheckTransform(stinger, step.transform, "generation step");
            foreach (var variation in Definition.VariationDefinitions)
            {
                // Null or destroyed variation definitions and null entries are skipped.
                if (!variation) continue;
                foreach (var entry in variation.Entries)
                    if (entry != null) CheckObject(stinger, entry.Root, "variation entry root");
            }
        }

        // Takes a GameObject role; a missing object is skipped, not treated as an overlap.
        void CheckObject(StingerContract Stinger, GameObject Other, string Role)
        {
            if (Other && TransformOwnership.Overlaps(Stinger.Root, Other.transform))
                Fail(Stinger, $"overlaps the {Role}");
        }

        // Same as CheckObject for roles stored as a Transform.
        void CheckTransform(StingerContract Stinger, Transform Other, string Role)
        {
            if (Other && TransformOwnership.Overlaps(Stinger.Root, Other))
                Fail(Stinger, $"overlaps the {Role}");
        }

        // Always throws; the ArgumentException uses the parameter name "source" so it matches the
        // errors Create raises.
        void Fail(StingerContract Stinger, string Reason)
        {
            var message = $"Biome '{Id}' stinger '{Stinger.Source.name}' {Reason}.";
            if (Argument) throw new ArgumentException(message, "source");
            throw new InvalidOperationException(message);
        }
    }

    /// <summary>
    /// Re-resolves both bindings under root, reruns the leaf-structure check, and compares mode,
    /// hook (ordinal) and cover delay with the sealed values. It then checks the audio fingerprint
    /// with the "runtime" label and wraps the live AudioSource with this contract. Any mismatch
    /// throws InvalidOperationException.
    /// </summary>
    internal ResolvedStinger Resolve(Transform root, BiomeId id)
    {
        var resolvedSource = component.Resolve(root, id, "stinger authoring");
        var resolvedAudio = audioSource.Resolve(root, id, "stinger audio source");
        RequireSource(root, resolvedSource, resolvedAudio, id);
        if (resolvedSource.Mode != mode
            || !string.Equals(resolvedSource.EmitHook, hook, StringComparison.Ordinal)
            || !resolvedSource.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds))
        {
            throw new InvalidOperationException(
                $"Biome '{id}' runtime stinger '{resolvedSource.name}' changed its sealed mode or hook.");
        }
        fingerprint.ValidateStinger(resolvedAudio, id, resolvedSource.name, "runtime");
        return new ResolvedStinger(this, resolvedAudio);
    }

    /// <summary>
    /// Performs the same comparisons as Resolve, but against the components already bound, and
    /// labels the fingerprint check "source".
    /// </summary>
    internal void Validate(Transform root, BiomeId id)
    {
        component.Validate(root, id, "stinger authoring");
        audioSource.Validate(root, id, "stinger audio source");
        var source = Source;
        RequireSource(root, source, audioSource.Source, id);
        if (source.Mode != mode
            || !string.Equals(source.EmitHook, hook, StringComparison.Ordinal)
            || !source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds))
        {
            throw new InvalidOperationException(
                $"Biome '{id}' stinger '{source.name}' changed its mode or hook before sealing.");
        }
        fingerprint.ValidateStinger(audioSource.Source, id, source.name, "source");
    }

    /// <summary>
    /// Field order is part of the format: component binding, audio binding, mode as one byte, hook
    /// string, fingerprint, then cover delay.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer)
    {
        component.WriteManifest(writer);
        audioSource.WriteManifest(writer);
        writer.Write((byte)mode);
        writer.Write(hook);
        fingerprint.WriteManifest(writer);
        ManifestEncoding.WriteScalar(writer, CoverDelaySeconds);
    }

    /// <summary>
    /// Create-time overload: it fetches the sibling AudioSource and reports a bad structure as an
    /// ArgumentException.
    /// </summary>
    private static AudioSource RequireSource(
        Transform root,
        JalletixBiomeStingerAuthoring source,
        BiomeId id)
    {
        var audio = source.GetComponent<AudioSource>();
        if (!ValidStructure(root, source, audio))
        {
            throw new ArgumentException(
                $"Biome '{id}' stinger '{source.name}' must be one enabled active strict-descendant leaf with exactly one sibling AudioSource and no other components.",
                nameof(source));
        }
        return audio;
    }

    /// <summary>
    /// Later-check overload: it takes an already resolved AudioSource and reports the same
    /// structural rules as an InvalidOperationException.
    /// </summary>
    private static void RequireSource(
        Transform root,
        JalletixBiomeStingerAuthoring source,
        AudioSource audio,
        BiomeId id)
    {
        if (!ValidStructure(root, source, audio))
        {
            throw new InvalidOperationException(
                $"Biome '{id}' stinger '{source.name}' changed its sealed leaf structure.");
        }
    }

    /// <summary>
    /// Requires root, source and audio to exist, with source strictly below root. IsChildOf is also
    /// true for root itself, hence the separate equality test. Source must also be enabled, have no
    /// children, and share its GameObject with the AudioSource.
    /// </summary>
    private static bool ValidStructure(
        Transform root,
        JalletixBiomeStingerAuthoring source,
        AudioSource audio)
    {
        if (!root || !source || !audio
            || source.transform == root
            || !source.transform.IsChildOf(root)
            || !source.enabled
            || source.transform.childCount != 0
            || audio.gameObject != source.gameObject)
        {
            return false;
        }
        // Every object from the stinger up to, but not including, root must be activeSelf; root's
        // own active flag is not checked here.
        for (var ancestor = source.transform; ancestor && ancestor != root; ancestor = ancestor.parent)
        {
            if (!ancestor.gameObject.activeSelf) return false;
        }
        var components = source.GetComponents<Component>();
        // Exactly three components are allowed, for example Transform, authoring and AudioSource;
        // adding a Collider makes four and fails.
        if (components.Length != 3) return false;
        var transforms = 0;
        var sources = 0;
        var audios = 0;
        foreach (var candidate in components)
        {
            // A null entry, such as a missing script, fails the check.
            if (!candidate) return false;
            // Exact type match, so subclasses of the three types are rejected.
            var type = candidate.GetType();
            if (type == typeof(Transform)) ++transforms;
            else if (type == typeof(JalletixBiomeStingerAuthoring)) ++sources;
            else if (type == typeof(AudioSource)) ++audios;
            else return false;
        }
        return transforms == 1 && sources == 1 && audios == 1;
    }

    /// <summary>
    /// OnEnter must have an empty hook. Both hook modes pass the hook to
    /// HookedPropRuntime.ValidateHook and rewrap its message with the biome and stinger names. Any
    /// other enum value fails.
    /// </summary>
    private static void ValidateMode(
        JalletixBiomeStingerMode mode,
        string hook,
        BiomeId id,
        string name)
    {
        void Fail(string message)
        {
            throw new ArgumentException(message, "source");
        }

        switch (mode)
        {
            case JalletixBiomeStingerMode.OnEnter:
                if (hook.Length != 0)
                    Fail($"Biome '{id}' OnEnter stinger '{name}' cannot declare an emit hook.");
                break;
            case JalletixBiomeStingerMode.EmitHook:
            case JalletixBiomeStingerMode.OnEnterAndEmitHook:
                try { HookedPropRuntime.ValidateHook(hook, "source"); }
                catch (ArgumentException error)
                {
                    Fail($"Biome '{id}' stinger '{name}' has an invalid emit hook. {error.Message}");
                }
                break;
            default:
                Fail($"Biome '{id}' stinger '{name}' has an unsupported mode.");
                break;
        }
    }
}
