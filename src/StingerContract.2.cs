/*
 * Checks that a biome stinger is authored as a single leaf object carrying only its authoring
 * component and one AudioSource. It then seals the stinger's mode, emit hook and cover delay and
 * checks them again later. Create validates the authoring and captures component bindings plus an
 * audio fingerprint. ValidateOwnership then rejects any stinger whose transform overlaps another
 * authored role in the same biome. Validate and Resolve repeat the structure and sealed-value
 * checks against the stored bindings, with Resolve handing back a ResolvedStinger, and
 * WriteManifest serialises the sealed values in a fixed order.
 */
namespace JALLETIX.Library;

using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

internal sealed class StingerContract {
    private readonly ComponentBinding<JalletixBiomeStingerAuthoring> component;
    private readonly ComponentBinding<AudioSource> audioSource;
    private readonly AudioFingerprint fingerprint;
    private readonly JalletixBiomeStingerMode mode;
    private readonly string hook;
    /// <summary>
    /// Cover delay copied from the authoring when the contract is built; Validate and Resolve
    /// compare the live value against it, and StingerState reads it through TransitionSeconds as
    /// the length of its volume transition.
    /// </summary>
    private readonly float CoverDelaySeconds;

    private StingerContract(ComponentBinding<JalletixBiomeStingerAuthoring> component,
        ComponentBinding<AudioSource> audioSource, AudioFingerprint fingerprint,
        JalletixBiomeStingerMode mode, string hook) {
        this.component = component;
        this.audioSource = audioSource;
        this.fingerprint = fingerprint;
        this.mode = mode;
        this.hook = hook;
        this.CoverDelaySeconds = component.Source.Transition.CoverDelaySeconds;
    }

    internal JalletixBiomeStingerAuthoring Source => this.component.Source;
    internal Transform Root => this.component.Source.transform;
    internal JalletixBiomeStingerMode Mode => this.mode;
    internal string Hook => this.hook;
    internal float TransitionSeconds => this.CoverDelaySeconds;

    /// <summary>
    /// Builds a contract from authoring, throwing ArgumentException on the first problem: a missing
    /// definition, a bad leaf structure, an invalid mode or hook, an invalid cover delay, or a
    /// positive delay on non-looping audio.
    /// </summary>
    internal static StingerContract Create(Transform root, BiomeId id, JalletixBiomeStingerAuthoring source) {
        if (!source) {
            throw new ArgumentException($"Biome '{id}' contains a missing stinger definition.", nameof(source));
        }

        // Runs first because it also fetches the AudioSource that the loop check and both bindings
        // below need.
        AudioSource audio = RequireSource(root, source, id);
        ValidateMode(source.Mode, source.EmitHook, id, source.name);
        // A non-null failure text from the shared value contract means the delay is not
        // acceptable; only its presence matters here, its wording is not passed on.
        if (JalletixAuthoringValueContract.TransitionFailure(source.Transition.CoverDelaySeconds) is not null) {
            throw new ArgumentException(
                $"Biome '{id}' stinger '{source.name}' has an invalid Cover Delay.", nameof(source));
        }

        // StingerState only applies the cover transition to looping sources, so a positive delay
        // on a one-shot clip is refused; a delay of 0 is allowed either way.
        if (source.Transition.CoverDelaySeconds > 0f && !audio.loop) {
            throw new ArgumentException(
                $"Biome '{id}' stinger '{source.name}' needs looping audio for Cover Delay.", nameof(source));
        }

        ComponentBinding<JalletixBiomeStingerAuthoring> binding =
            ComponentBinding<JalletixBiomeStingerAuthoring>.Create(root, source);
        ComponentBinding<AudioSource> audioBinding =
            ComponentBinding<AudioSource>.Create(root, audio);
        // Fingerprint of the audio at creation; Validate compares the source audio and Resolve the
        // runtime audio against it.
        AudioFingerprint audioFingerprint =
            AudioFingerprint.CreateStinger(audio, id, source.name);
        return new StingerContract(binding, audioBinding, audioFingerprint, source.Mode,
            source.EmitHook);
    }

    /// <summary>
    /// Rejects a stinger that sits under a PropSpawner or whose object overlaps any biome anchor,
    /// custom-runtime point, segment port, generation step or other authored component root.
    /// Argument picks the exception type through Reject: ArgumentException when true,
    /// InvalidOperationException otherwise. The first failure throws, so later stingers are not
    /// checked.
    /// </summary>
    internal static void ValidateOwnership(
        JalletixBiomeDefinition Definition, Transform Root,
        IReadOnlyList<StingerContract> Stingers, BiomeId Id, bool Argument) {
        // With no stingers, none of the component scans below are run.
        if (Stingers.Count == 0) {
            return;
        }

        // CustomSegmentRuntime is looked up on Root itself only; when it is absent its three
        // points are not checked.
        CustomSegmentRuntime customRuntime = Root.GetComponent<CustomSegmentRuntime>();
        // Every search passes true, so components on inactive objects are collected and still
        // count as conflicts.
        SegmentPort[] ports = Root.GetComponentsInChildren<SegmentPort>(true);
        JalletixEffectAuthoring[] effects = Root.GetComponentsInChildren<JalletixEffectAuthoring>(true);
        JalletixEffectZoneAuthoring[] zones = Root.GetComponentsInChildren<JalletixEffectZoneAuthoring>(true);
        JalletixVisualAuthoring[] visuals = Root.GetComponentsInChildren<JalletixVisualAuthoring>(true);
        JalletixCustomVisualAuthoring[] customVisuals = Root.GetComponentsInChildren<JalletixCustomVisualAuthoring>(true);
        JalletixSoundEmitterAuthoring[] emitters = Root.GetComponentsInChildren<JalletixSoundEmitterAuthoring>(true);
        JALLETIXNativeResolver[] resolvers = Root.GetComponentsInChildren<JALLETIXNativeResolver>(true);
        JalletixLuggageAuthoring[] luggage = Root.GetComponentsInChildren<JalletixLuggageAuthoring>(true);
        JalletixStatueAuthoring[] statues = Root.GetComponentsInChildren<JalletixStatueAuthoring>(true);
        JalletixCampfireAuthoring[] campfires = Root.GetComponentsInChildren<JalletixCampfireAuthoring>(true);
        JalletixItemSpawnerAuthoring[] itemSpawners = Root.GetComponentsInChildren<JalletixItemSpawnerAuthoring>(true);
        JalletixPropZoneAuthoring[] propZones = Root.GetComponentsInChildren<JalletixPropZoneAuthoring>(true);
        JalletixChildPropAuthoring[] propChildren = Root.GetComponentsInChildren<JalletixChildPropAuthoring>(true);
        JALLETIXNoPropSpawn[] noProps = Root.GetComponentsInChildren<JALLETIXNoPropSpawn>(true);
        JALLETIXFinalGeneration[] finalGenerations = Root.GetComponentsInChildren<JALLETIXFinalGeneration>(true);
        JALLETIXForceSpawner[] forceSpawners = Root.GetComponentsInChildren<JALLETIXForceSpawner>(true);
        JALLETIXHookedProp[] hookedProps = Root.GetComponentsInChildren<JALLETIXHookedProp>(true);
        LevelGenStep[] steps = Root.GetComponentsInChildren<LevelGenStep>(true);
        // The component arrays are gathered once above and reused for every stinger in this loop.
        foreach (StingerContract stinger in Stingers) {
            Transform stingerRoot = stinger.Root;
            // A stinger inside a PropSpawner hierarchy is rejected before any overlap check.
            if (TransformOwnership.HasPropSpawnerInPath(Root, stingerRoot)) {
                Reject(stinger, "is inside a PropSpawner hierarchy", Id, Argument);
            }

            ValidateOwner(stingerRoot, Definition.Anchors.FloorRoot, "FloorRoot");
            ValidateOwner(stingerRoot, Definition.Anchors.CampfireRoot, "CampfireRoot");
            ValidateOwner(stingerRoot, Definition.Anchors.StatueRoot, "StatueRoot");
            ValidateTransform(stingerRoot, Definition.Anchors.StartAnchor, "StartAnchor");
            ValidateOwner(stingerRoot, Definition.Anchors.PlayerFormationRoot, "PlayerFormationRoot");
            ValidateTransform(stingerRoot, Definition.Anchors.PlaneAnchor, "PlaneAnchor");
            ValidateTransform(stingerRoot, Definition.Anchors.FogBeginAnchor, "FogBeginAnchor");
            ValidateTransform(stingerRoot, Definition.Anchors.FogCutoffAnchor, "FogCutoffAnchor");
            if (customRuntime) {
                ValidateTransform(stingerRoot, customRuntime.FogOrigin.transform, "FogOrigin");
                ValidateTransform(stingerRoot, customRuntime.FogCutout.transform, "FogCutout");
                ValidateTransform(stingerRoot, customRuntime.ProgressPoint.transform, "ProgressPoint");
            }

            foreach (SegmentPort port in ports) {
                ValidateTransform(stingerRoot, port.transform, "segment port");
            }

            foreach (JalletixEffectAuthoring effect in effects) {
                ValidateOwner(stingerRoot, effect.Root, "effect root");
                ValidateOwner(stingerRoot, effect.PresentationRoot, "effect presentation root");
            }

            foreach (JalletixEffectZoneAuthoring zone in zones) {
                ValidateOwner(stingerRoot, zone.Root, "effect-zone root");
            }

            foreach (JalletixVisualAuthoring visual in visuals) {
                ValidateOwner(stingerRoot, visual.Root, "visual root");
            }

            foreach (JalletixCustomVisualAuthoring visual in customVisuals) {
                ValidateTransform(stingerRoot, visual.transform, "custom-visual root");
            }

            foreach (JalletixSoundEmitterAuthoring emitter in emitters) {
                ValidateOwner(stingerRoot, emitter.Root, "sound-emitter root");
            }

            foreach (JALLETIXNativeResolver resolver in resolvers) {
                ValidateOwner(stingerRoot, resolver.Root, "native-resolver root");
            }

            foreach (JalletixLuggageAuthoring item in luggage) {
                ValidateTransform(stingerRoot, item.transform, "luggage root");
            }

            foreach (JalletixStatueAuthoring statue in statues) {
                ValidateTransform(stingerRoot, statue.transform, "statue root");
            }

            foreach (JalletixCampfireAuthoring campfire in campfires) {
                ValidateOwner(stingerRoot, campfire.Root, "campfire root");
            }

            foreach (JalletixItemSpawnerAuthoring itemSpawner in itemSpawners) {
                ValidateOwner(stingerRoot, itemSpawner.Root, "item-spawner root");
            }

            foreach (JalletixPropZoneAuthoring propZone in propZones) {
                ValidateOwner(stingerRoot, propZone.Root, "prop-zone root");
            }

            foreach (JalletixChildPropAuthoring propChild in propChildren) {
                ValidateOwner(stingerRoot, propChild.Root, "child-prop root");
            }

            foreach (JALLETIXNoPropSpawn noProp in noProps) {
                ValidateTransform(stingerRoot, noProp.transform, "no-prop root");
            }

            foreach (JALLETIXFinalGeneration finalGeneration in finalGenerations) {
                ValidateTransform(stingerRoot, finalGeneration.transform, "final-generation root");
            }

            foreach (JALLETIXForceSpawner forceSpawner in forceSpawners) {
                ValidateTransform(stingerRoot, forceSpawner.transform, "force-spawner root");
            }

            foreach (JALLETIXHookedProp hookedProp in hookedProps) {
                ValidateTransform(stingerRoot, hookedProp.transform, "hooked-prop root");
            }

            // Steps on Root itself are left out; only steps on descendants of Root are compared.
            foreach (LevelGenStep step in steps) {
                if (step.transform != Root) {
                    ValidateTransform(stingerRoot, step.transform, "generation step");
                }
            }

            // Null or destroyed variation definitions and null entries are skipped rather than
            // rejected.
            foreach (JalletixVariationAuthoring variation in Definition.VariationDefinitions) {
                if (!variation) {
                    continue;
                }

                foreach (JalletixVariationEntry entry in variation.Entries) {
                    if (entry != null) {
                        ValidateOwner(stingerRoot, entry.Root, "variation entry root");
                    }
                }
            }

            // Declared inside the loop so the message names the current stinger. A missing or
            // destroyed object is ignored; ValidateOwner takes a GameObject role root and
            // ValidateTransform a Transform, and both reject through Reject.
            void ValidateOwner(Transform owner, GameObject other, string role) {
                if (other && TransformOwnership.Overlaps(owner, other.transform)) {
                    Reject(stinger, "overlaps the " + role, Id, Argument);
                }
            }

            void ValidateTransform(Transform owner, Transform other, string role) {
                if (other && TransformOwnership.Overlaps(owner, other)) {
                    Reject(stinger, "overlaps the " + role, Id, Argument);
                }
            }
        }
    }

    /// <summary>
    /// Looks up the bound authoring and AudioSource again under root, rechecks the leaf structure
    /// and sealed values, and checks the runtime audio against the fingerprint. It returns a
    /// ResolvedStinger pairing this contract with that AudioSource; any drift throws
    /// InvalidOperationException.
    /// </summary>
    internal ResolvedStinger Resolve(Transform root, BiomeId id) {
        JalletixBiomeStingerAuthoring source =
            this.component.Resolve(root, id, "stinger authoring");
        AudioSource audio =
            this.audioSource.Resolve(root, id, "stinger audio source");
        RequireSource(root, source, audio, id);
        // float.Equals compares exactly, so any change to the cover delay since sealing, however
        // small, fails along with a mode or hook change.
        if (source.Mode != this.mode ||
            !string.Equals(source.EmitHook, this.hook, StringComparison.Ordinal) ||
            !source.Transition.CoverDelaySeconds.Equals(this.CoverDelaySeconds)) {
            throw new InvalidOperationException(
                $"Biome '{id}' runtime stinger '{source.name}' changed its sealed mode or hook.");
        }

        this.fingerprint.ValidateStinger(audio, id, source.name, "runtime");
        return new ResolvedStinger(this, audio);
    }

    /// <summary>
    /// Same checks as Resolve but against the objects the bindings already hold, labelled "source"
    /// in the fingerprint check; nothing is returned.
    /// </summary>
    internal void Validate(Transform root, BiomeId id) {
        this.component.Validate(root, id, "stinger authoring");
        this.audioSource.Validate(root, id, "stinger audio source");
        JalletixBiomeStingerAuthoring source = this.Source;
        RequireSource(root, source, this.audioSource.Source, id);
        if (source.Mode != this.mode ||
            !string.Equals(source.EmitHook, this.hook, StringComparison.Ordinal) ||
            !source.Transition.CoverDelaySeconds.Equals(this.CoverDelaySeconds)) {
            throw new InvalidOperationException(
                $"Biome '{id}' stinger '{source.name}' changed its mode or hook before sealing.");
        }

        this.fingerprint.ValidateStinger(
            this.audioSource.Source, id, source.name, "source");
    }

    /// <summary>
    /// Field order is fixed: component binding, audio binding, mode as one byte, hook as a
    /// BinaryWriter length-prefixed string, fingerprint, then cover delay. Reordering or adding
    /// fields changes the manifest bytes.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer) {
        this.component.WriteManifest(writer);
        this.audioSource.WriteManifest(writer);
        writer.Write((byte)this.mode);
        writer.Write(this.hook);
        this.fingerprint.WriteManifest(writer);
        ManifestEncoding.WriteScalar(writer, this.CoverDelaySeconds);
    }

    /// <summary>
    /// Creation-time overload that also supplies the AudioSource from the stinger's own object;
    /// failure is an ArgumentException so it reports an authoring error.
    /// </summary>
    private static AudioSource RequireSource(
        Transform root, JalletixBiomeStingerAuthoring source, BiomeId id) {
        AudioSource audio = source.GetComponent<AudioSource>();
        if (!ValidStructure(root, source, audio)) {
            throw new ArgumentException(
                $"Biome '{id}' stinger '{source.name}' must be one enabled active strict-descendant leaf with exactly one sibling AudioSource and no other components.", nameof(source));
        }

        return audio;
    }

    /// <summary>
    /// Later-check overload that takes an already bound AudioSource and reports a broken structure
    /// as InvalidOperationException.
    /// </summary>
    private static void RequireSource(
        Transform root, JalletixBiomeStingerAuthoring source, AudioSource audio, BiomeId id) {
        if (!ValidStructure(root, source, audio)) {
            throw new InvalidOperationException(
                $"Biome '{id}' stinger '{source.name}' changed its sealed leaf structure.");
        }
    }

    /// <summary>
    /// True only for an enabled stinger that is a strict-descendant leaf of root, active up to
    /// root, sharing its object with the given AudioSource, and carrying no other components.
    /// </summary>
    private static bool ValidStructure(
        Transform root, JalletixBiomeStingerAuthoring source, AudioSource audio) {
        // IsChildOf is also true for root itself, so the explicit inequality is what makes this a
        // strict descendant; childCount of 0 makes it a leaf.
        if (!root || !source || !audio || source.transform == root ||
            !source.transform.IsChildOf(root) || !source.enabled ||
            source.transform.childCount != 0 || audio.gameObject != source.gameObject) {
            return false;
        }

        // Walks up from the stinger and stops before root, so every object in between must be
        // active in itself while root's own active flag is not looked at.
        for (Transform current = source.transform;
            current && current != root;
            current = current.parent) {
            if (!current.gameObject.activeSelf) {
                return false;
            }
        }

        // Exactly three components are allowed: one Transform, the authoring and one AudioSource.
        // For example, an added Collider gives four and fails, and a missing script appears as a
        // null entry and fails in the loop.
        Component[] components = source.GetComponents<Component>();
        if (components.Length != 3) {
            return false;
        }

        int transforms = 0;
        int sources = 0;
        int audios = 0;
        foreach (Component current in components) {
            if (!current) {
                return false;
            }

            // Exact type match, so subclasses such as RectTransform for Transform count as foreign
            // components.
            Type type = current.GetType();
            if (type == typeof(Transform)) {
                transforms++;
            } else if (type == typeof(JalletixBiomeStingerAuthoring)) {
                sources++;
            } else if (type == typeof(AudioSource)) {
                audios++;
            } else {
                return false;
            }
        }

        return transforms == 1 && sources == 1 && audios == 1;
    }

    /// <summary>
    /// OnEnter must have an empty hook, the two hook modes must pass the shared hook rules, and any
    /// other mode value fails.
    /// </summary>
    private static void ValidateMode(
        JalletixBiomeStingerMode mode, string hook, BiomeId id, string name) {
        // The parameter name "source" matches the one Create uses for its other authoring errors.
        void Fail(string message) =>
            throw new ArgumentException(message, "source");
        switch (mode) {
            case JalletixBiomeStingerMode.OnEnter:
                if (hook.Length != 0) {
                    Fail($"Biome '{id}' OnEnter stinger '{name}' cannot declare an emit hook.");
                }

                break;
            case JalletixBiomeStingerMode.OnEmitHook:
            case JalletixBiomeStingerMode.OnEnterAndEmitHook:
                // Hook rules live in HookedPropRuntime; its message is appended to the
                // stinger-specific one.
                try {
                    HookedPropRuntime.ValidateHook(hook, "source");
                } catch (ArgumentException ex) {
                    Fail($"Biome '{id}' stinger '{name}' has an invalid emit hook. {ex.Message}");
                }

                break;
            // Reached by enum values outside the three known modes.
            default:
                Fail($"Biome '{id}' stinger '{name}' has an unsupported mode.");
                break;
        }
    }

    /// <summary>
    /// Always throws, with the same message text for both exception types; only the argument flag
    /// decides which type.
    /// </summary>
    private static void Reject(StingerContract stinger, string reason, BiomeId id, bool argument) {
        string message = $"Biome '{id}' stinger '{stinger.Source.name}' {reason}.";
        if (argument) {
            throw new ArgumentException(message, "source");
        }

        throw new InvalidOperationException(message);
    }
}
