/*
 * Captures an authored sound emitter's hierarchy bindings and its full AudioSource configuration
 * when it is registered, checks them again before sealing and at runtime, and fades its playback.
 * SoundEmitterContract.Create validates the authoring and records bindings plus an
 * AudioFingerprint. Validate and Resolve compare live objects against those records and throw on
 * any drift. WriteManifest serializes the same data in a fixed order. A ResolvedSoundEmitter
 * passes the checked objects to SoundEmitterState, which fades the source's volume through a
 * coverage transition while the local character is in range. AudioMixerRouteFingerprint and
 * AudioCurveFingerprint extend the fingerprint to output routing and custom curves.
 */
namespace JALLETIX.Library;

using System;
using System.IO;
using UnityEngine;
using UnityEngine.Audio;

/// <summary>
/// Immutable record of one emitter's bindings, taken from a source component that passed every
/// check in Create. Later calls compare live objects against it.
/// </summary>
internal sealed class SoundEmitterContract {
    private readonly AuthoringBindingOwner owner;
    private readonly ComponentBinding<JalletixSoundEmitterAuthoring> component;
    private readonly ComponentBinding<AudioSource> audioSource;
    private readonly AudioFingerprint fingerprint;
    /// <summary>
    /// The cover delay captured at construction. Validate and Resolve compare the live value
    /// against it, so a changed delay counts as drift.
    /// </summary>
    private readonly float CoverDelaySeconds;

    private SoundEmitterContract(
        AuthoringBindingOwner owner,
        ComponentBinding<JalletixSoundEmitterAuthoring> component,
        ObjectBinding root,
        ComponentBinding<AudioSource> audioSource,
        AudioFingerprint fingerprint) {
        this.owner = owner;
        this.component = component;
        Root = root;
        this.audioSource = audioSource;
        this.fingerprint = fingerprint;
        // Compared later with float.Equals, so the live value must match exactly, and a NaN
        // matches only NaN.
        CoverDelaySeconds = component.Source.Transition.CoverDelaySeconds;
    }

    internal JalletixSoundEmitterAuthoring Source => component.Source;
    internal AuthoringBindingOwner Owner => owner;
    internal bool Generated => owner.Generated;
    internal ObjectBinding Root { get; }

    /// <summary>
    /// Checks run in a fixed order and each throws an ArgumentException naming the biome and
    /// emitter. An owner must resolve first because every later containment test is made relative
    /// to its BindingRoot.
    /// </summary>
    internal static SoundEmitterContract Create(
        Transform template,
        AuthoringCandidateGraph graph,
        BiomeId id,
        JalletixSoundEmitterAuthoring source) {
        AuthoringBindingOwner resolvedOwner = AuthoringBindingOwner.Create(
            template,
            graph,
            source.transform,
            id,
            "sound emitter");
        Transform anchor = resolvedOwner.BindingRoot;
        GameObject root = source.Root;
        AudioSource audio = source.AudioSource;
        // The null test on root comes first so the later conditions can read root.transform. The
        // root must be a descendant of the anchor, not the anchor itself, and reachable once the
        // hierarchy is activated.
        if (
            root == null ||
            !TransformOwnership.Contains(anchor, source.transform) ||
            !TransformOwnership.Contains(anchor, root != null ? root.transform : null) ||
            root.transform == anchor ||
            !TransformOwnership.DiscoverableWhenActivated(anchor, root.transform))
            throw new ArgumentException(
                $"Biome '{id}' sound emitter '{source.name}' must own a discoverable non-template child root.",
                nameof(source));
        // The AudioSource must sit on the root GameObject itself, not on a child or parent of it.
        if (audio == null || audio.gameObject != root)
            throw new ArgumentException(
                $"Biome '{id}' sound emitter '{source.name}' must own an AudioSource on its target root.",
                nameof(source));
        // TransitionFailure returns a non-null value for any cover delay it rejects.
        if (JalletixAuthoringValueContract.TransitionFailure(source.Transition.CoverDelaySeconds) != null)
            throw new ArgumentException(
                $"Biome '{id}' sound emitter '{source.name}' has an invalid Cover Delay.",
                nameof(source));
        // Any positive cover delay requires a looping clip; for example, a delay of 0.5 on a
        // non-looping source is rejected, while 0 is accepted either way.
        if (source.Transition.CoverDelaySeconds > 0f && !audio.loop)
            throw new ArgumentException(
                $"Biome '{id}' sound emitter '{source.name}' needs looping audio for Cover Delay.",
                nameof(source));
        // Built only after the structural checks pass. AudioFingerprint.Create applies its own
        // audio rules and can still throw here.
        AudioFingerprint fingerprint = AudioFingerprint.Create(audio, id, source.name);
        return new SoundEmitterContract(
            resolvedOwner,
            ComponentBinding<JalletixSoundEmitterAuthoring>.Create(anchor, source),
            ObjectBinding.Create(anchor, root),
            ComponentBinding<AudioSource>.Create(anchor, audio),
            fingerprint);
    }

    /// <summary>
    /// Only for owners that are not generated; generated emitters must go through
    /// TryResolveGenerated, which matches the source first.
    /// </summary>
    internal ResolvedSoundEmitter ResolveStable(Transform root, BiomeId id) {
        if (Generated) {
            throw new InvalidOperationException(
                $"Biome '{id}' cannot resolve a generated sound emitter as stable authoring.");
        }
        return Resolve(root, id);
    }

    /// <summary>
    /// Returns false with Resolved left at default when no generated root matches. A match can
    /// still throw from Resolve if the runtime objects disagree with the contract.
    /// </summary>
    internal bool TryResolveGenerated(
        JalletixSoundEmitterAuthoring Source,
        BiomeId Id,
        out ResolvedSoundEmitter Resolved) {
        Resolved = default;
        if (!TryMatchGenerated(Source, Id, out Transform matchedRoot)) {
            return false;
        }
        Resolved = Resolve(matchedRoot, Id);
        return true;
    }

    internal bool TryMatchGenerated(
        JalletixSoundEmitterAuthoring Source,
        BiomeId Id,
        out Transform Root) =>
        component.TryMatchGenerated(
            owner,
            Source,
            Id,
            "generated sound emitter authoring",
            out Root);

    /// <summary>
    /// Resolves each binding under the given root, then checks that the runtime authoring still
    /// points at the resolved root and source and keeps the same cover delay. Because
    /// fingerprint.Validate rebuilds through AudioFingerprint.Create, the runtime source must still
    /// be enabled, stopped at sample 0 and without playOnAwake. This means it must be resolved
    /// before SoundEmitterState disables it.
    /// </summary>
    private ResolvedSoundEmitter Resolve(Transform root, BiomeId id) {
        JalletixSoundEmitterAuthoring resolved = component.Resolve(root, id, "sound emitter authoring");
        GameObject resolvedRoot = Root.Resolve(root, id, "sound emitter root");
        AudioSource audioSource = this.audioSource.Resolve(root, id, "sound emitter audio source");
        if (
            resolved.Root != resolvedRoot ||
            resolved.AudioSource != audioSource ||
            audioSource.gameObject != resolvedRoot ||
            !resolved.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds))
            throw new InvalidOperationException(
                $"Biome '{id}' runtime sound emitter metadata does not match its registered contract.");
        fingerprint.Validate(audioSource, id, resolved.name, "runtime");
        return new ResolvedSoundEmitter(resolved, resolvedRoot, audioSource);
    }

    /// <summary>
    /// Pre-seal check against the original authoring objects. The owner is validated first because
    /// the anchor it yields is what the three bindings are checked against. The cross-reference and
    /// fingerprint checks then catch edits made since Create.
    /// </summary>
    internal void Validate(Transform template, BiomeId id, AuthoringCandidateGraph graph) {
        owner.Validate(template, graph, component.Source.transform, id, "sound emitter");
        Transform anchor = owner.BindingRoot;
        component.Validate(anchor, id, "sound emitter authoring");
        Root.Validate(anchor, id, "sound emitter root");
        audioSource.Validate(anchor, id, "sound emitter audio source");
        JalletixSoundEmitterAuthoring source = Source;
        if (
            !TransformOwnership.DiscoverableWhenActivated(anchor, Root.Source.transform) ||
            source.Root != Root.Source ||
            source.AudioSource != audioSource.Source ||
            audioSource.Source.gameObject != Root.Source ||
            !source.Transition.CoverDelaySeconds.Equals(CoverDelaySeconds))
            throw new InvalidOperationException(
                $"Biome '{id}' changed sound emitter '{source.name}' before sealing.");
        fingerprint.Validate(audioSource.Source, id, source.name, "source");
    }

    /// <summary>
    /// Fields are written in a fixed order: owner, the three bindings, the fingerprint, then the
    /// cover delay. Reordering or adding a write changes the manifest bytes.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer) {
        owner.WriteManifest(writer);
        component.WriteManifest(writer);
        Root.WriteManifest(writer);
        audioSource.WriteManifest(writer);
        fingerprint.WriteManifest(writer);
        ManifestEncoding.WriteScalar(writer, CoverDelaySeconds);
    }
}

/// <summary>
/// Carries the three objects that Resolve has checked against each other into SoundEmitterState.
/// </summary>
internal readonly struct ResolvedSoundEmitter {
    internal ResolvedSoundEmitter(
        JalletixSoundEmitterAuthoring authoring,
        GameObject root,
        AudioSource audioSource) {
        Authoring = authoring;
        Root = root;
        AudioSource = audioSource;
    }

    internal JalletixSoundEmitterAuthoring Authoring { get; }
    internal GameObject Root { get; }
    internal AudioSource AudioSource { get; }
}

/// <summary>
/// Per-emitter runtime playback controller. It owns the AudioSource's enabled flag, volume and play
/// state from construction until Restore hands them back.
/// </summary>
internal sealed class SoundEmitterState {
    private readonly AudioSource Source;
    private readonly Transform Target;
    /// <summary>
    /// The authored volume, read before the source is touched. Every volume written afterward is
    /// this gain scaled by coverage, and Restore writes it back.
    /// </summary>
    private readonly float Gain;
    private readonly float CoverDelaySeconds;
    private JalletixPresentationCoverage Transition;
    /// <summary>
    /// Set once Play has run and cleared by Restore. It decides whether activation restarts the
    /// clip or resumes it from where it was paused.
    /// </summary>
    private bool Started;

    internal SoundEmitterState(ResolvedSoundEmitter Resolved) {
        Source = Resolved.AudioSource;
        Target = Resolved.Root.transform;
        Gain = Source.volume;
        CoverDelaySeconds = Resolved.Authoring.Transition.CoverDelaySeconds;
        // Starts silent, so the first activation goes through SetActive.
        Source.enabled = false;
    }

    /// <summary>
    /// Call each frame with whether this emitter's biome is current and the shared presentation
    /// clock.
    /// </summary>
    internal void Update(bool IsCurrent, double PresentationClock) {
        // A destroyed source or target compares equal to null under Unity's overloaded operator.
        // The state is then handed back instead of driven.
        if (Source == null || Target == null) {
            Restore();
            return;
        }
        Character localCharacter = Character.localCharacter;
        // The emitter is audible only when its biome is current, a local character exists and that
        // character is within maxDistance. For example, with a maxDistance of 20, a distance of
        // exactly 20 counts and 20.1 does not.
        bool localListener =
            IsCurrent &&
            localCharacter != null &&
            Vector3.Distance(localCharacter.Center, Target.position) <= Source.maxDistance;
        // When the target flips, SetActive has already applied coverage, so the tick is skipped
        // this frame.
        if (SetActive(localListener, PresentationClock)) {
            return;
        }
        // Volume is rewritten only on frames where Tick returns true.
        if (Transition.Tick(PresentationClock)) {
            ApplyCoverage();
        }
    }

    /// <summary>
    /// Starts a fade-out toward silence. ApplyCoverage pauses and disables the source once the
    /// transition is no longer active.
    /// </summary>
    internal void Deactivate(double PresentationClock) {
        if (Source == null || Target == null) {
            Restore();
            return;
        }
        SetActive(false, PresentationClock);
    }

    /// <summary>
    /// Ends the transition at false and hands the source back stopped, at its authored volume and
    /// enabled. The finally block sets volume and enabled even if Stop throws.
    /// </summary>
    internal void Restore() {
        // Runs before the null check so that the transition and Started are reset even when the
        // source has been destroyed.
        Transition.Complete(false);
        Started = false;
        if (Source == null) {
            return;
        }
        try {
            Source.Stop();
        } finally {
            Source.volume = Gain;
            Source.enabled = true;
        }
    }

    /// <summary>
    /// Returns false when SetTarget reports no change of target, which lets Update fall through to
    /// a normal tick.
    /// </summary>
    private bool SetActive(bool Value, double PresentationClock) {
        if (!Transition.SetTarget(Value, PresentationClock, CoverDelaySeconds)) {
            return false;
        }
        // Volume is set to the current coverage before the source is enabled and played, so output
        // starts at the faded level rather than the full gain.
        if (Value) {
            Source.volume = Gain * Transition.Coverage;
            Source.enabled = true;
            // UnPause resumes a clip that ApplyCoverage paused. Only the first activation calls
            // Play, which starts the clip from the beginning.
            if (Started) {
                Source.UnPause();
            } else {
                Source.Play();
                Started = true;
            }
        }
        // Runs for both directions. When deactivating, it may pause and disable the source at once
        // if the transition is already inactive.
        ApplyCoverage();
        return true;
    }

    /// <summary>
    /// Scales the authored gain by coverage; for example, a gain of 0.8 at coverage 0.25 gives a
    /// volume of 0.2. The source stays playing while the target is true or the fade is still
    /// running. Otherwise it is paused, and the finally block disables it even if Pause throws.
    /// </summary>
    private void ApplyCoverage() {
        Source.volume = Gain * Transition.Coverage;
        if (Transition.Target || Transition.Active) {
            return;
        }
        try {
            Source.Pause();
        } finally {
            Source.enabled = false;
        }
    }
}

/// <summary>
/// Snapshot of every AudioSource setting the emitter depends on, including mixer routing and the
/// four custom curves. It is compared field by field and written to the manifest.
/// </summary>
internal readonly struct AudioFingerprint {
    private readonly AudioClip clip;
    private readonly AudioMixerRouteFingerprint mixerRoute;
    private readonly bool enabled;
    private readonly bool playing;
    private readonly int timeSamples;
    private readonly bool loop;
    private readonly float volume;
    private readonly float pitch;
    private readonly int priority;
    private readonly float panStereo;
    private readonly float spatialBlend;
    private readonly float reverbZoneMix;
    private readonly float dopplerLevel;
    private readonly float spread;
    private readonly AudioRolloffMode rolloffMode;
    private readonly float minDistance;
    private readonly float maxDistance;
    private readonly bool mute;
    private readonly bool bypassEffects;
    private readonly bool bypassListenerEffects;
    private readonly bool bypassReverbZones;
    private readonly bool ignoreListenerPause;
    private readonly bool ignoreListenerVolume;
    private readonly bool playOnAwake;
    private readonly bool spatialize;
    private readonly bool spatializePostEffects;
    private readonly AudioVelocityUpdateMode velocityUpdateMode;
    private readonly AudioCurveFingerprint customRolloff;
    private readonly AudioCurveFingerprint spatialBlendCurve;
    private readonly AudioCurveFingerprint reverbZoneMixCurve;
    private readonly AudioCurveFingerprint spreadCurve;

    /// <summary>
    /// Copies values without checking them. The mixer route and curve factories still throw on
    /// unusable input, and Create and CreateStinger run the scalar checks before calling this.
    /// </summary>
    private AudioFingerprint(AudioSource source, BiomeId id, string name, string kind) {
        clip = source.clip;
        mixerRoute = AudioMixerRouteFingerprint.Create(
            source.outputAudioMixerGroup,
            id,
            name,
            kind);
        enabled = source.enabled;
        // ValidateShared rejects a source that is playing or past sample 0. As a result,
        // fingerprints made by either factory always hold false here and 0 for timeSamples.
        playing = source.isPlaying;
        timeSamples = source.timeSamples;
        loop = source.loop;
        volume = source.volume;
        pitch = source.pitch;
        priority = source.priority;
        panStereo = source.panStereo;
        spatialBlend = source.spatialBlend;
        reverbZoneMix = source.reverbZoneMix;
        dopplerLevel = source.dopplerLevel;
        spread = source.spread;
        rolloffMode = source.rolloffMode;
        minDistance = source.minDistance;
        maxDistance = source.maxDistance;
        mute = source.mute;
        bypassEffects = source.bypassEffects;
        bypassListenerEffects = source.bypassListenerEffects;
        bypassReverbZones = source.bypassReverbZones;
        ignoreListenerPause = source.ignoreListenerPause;
        ignoreListenerVolume = source.ignoreListenerVolume;
        playOnAwake = source.playOnAwake;
        spatialize = source.spatialize;
        spatializePostEffects = source.spatializePostEffects;
        velocityUpdateMode = source.velocityUpdateMode;
        customRolloff = AudioCurveFingerprint.Create(
            source.GetCustomCurve(AudioSourceCurveType.CustomRolloff),
            id,
            name,
            kind,
            "custom rolloff");
        spatialBlendCurve = AudioCurveFingerprint.Create(
            source.GetCustomCurve(AudioSourceCurveType.SpatialBlend),
            id,
            name,
            kind,
            "spatial blend");
        reverbZoneMixCurve = AudioCurveFingerprint.Create(
            source.GetCustomCurve(AudioSourceCurveType.ReverbZoneMix),
            id,
            name,
            kind,
            "reverb zone mix");
        spreadCurve = AudioCurveFingerprint.Create(
            source.GetCustomCurve(AudioSourceCurveType.Spread),
            id,
            name,
            kind,
            "spread");
    }

    /// <summary>
    /// Adds emitter rules to the shared ones. For example, a minDistance of 1 with a maxDistance of
    /// 0.5 is rejected, as is any maxDistance of 0.
    /// </summary>
    internal static AudioFingerprint Create(AudioSource source, BiomeId id, string name) {
        ValidateShared(source, id, name, "sound emitter");
        if (
            source.minDistance < 0f ||
            source.maxDistance <= 0f ||
            source.maxDistance < source.minDistance)
            throw new ArgumentException(
                $"Biome '{id}' sound emitter '{name}' needs a finite positive AudioSource maxDistance.",
                nameof(source));
        // Requires spatialBlend to be exactly 1; a value such as 0.99 fails.
        if (source.spatialBlend != 1f)
            throw new ArgumentException(
                $"Biome '{id}' sound emitter '{name}' needs a finite fully-3D AudioSource spatialBlend.",
                nameof(source));
        return new AudioFingerprint(source, id, name, "sound emitter");
    }

    /// <summary>
    /// Stinger variant: the source must be a nonempty clip played fully in 2D at positive pitch,
    /// with no output mixer group. ValidateShared has already guaranteed that the clip is not null
    /// before samples, channels and frequency are read.
    /// </summary>
    internal static AudioFingerprint CreateStinger(AudioSource source, BiomeId id, string name) {
        ValidateShared(source, id, name, "stinger");
        if (source.clip.samples <= 0 || source.clip.channels <= 0 || source.clip.frequency <= 0)
            throw new ArgumentException(
                $"Biome '{id}' stinger '{name}' needs a nonempty AudioClip.",
                nameof(source));
        if (source.spatialBlend != 0f || source.spatialize || source.spatializePostEffects)
            throw new ArgumentException(
                $"Biome '{id}' stinger '{name}' must use a fully-2D non-spatialized AudioSource.",
                nameof(source));
        if (source.pitch <= 0f)
            throw new ArgumentException(
                $"Biome '{id}' stinger '{name}' needs a positive finite AudioSource pitch.",
                nameof(source));
        // The pattern test checks the reference itself rather than Unity's overloaded null. Even a
        // destroyed group that is still referenced is rejected.
        if (source.outputAudioMixerGroup is not null)
            throw new ArgumentException(
                $"Biome '{id}' stinger '{name}' cannot author an output AudioMixerGroup.",
                nameof(source));
        var fingerprint = new AudioFingerprint(source, id, name, "stinger");
        // The curve can only be checked after it has been captured into the fingerprint, so this
        // check comes last.
        if (!fingerprint.spatialBlendCurve.IsConstantZero())
            throw new ArgumentException(
                $"Biome '{id}' stinger '{name}' needs a constant-zero AudioSource spatial blend curve.",
                nameof(source));
        return fingerprint;
    }

    /// <summary>
    /// Rebuilds a fingerprint through Create, so a source that now breaks a creation rule throws
    /// ArgumentException rather than the mismatch InvalidOperationException.
    /// </summary>
    internal void Validate(AudioSource source, BiomeId id, string name, string stage) {
        if (!Matches(Create(source, id, name)))
            throw new InvalidOperationException(
                $"Biome '{id}' {stage} sound emitter '{name}' AudioSource changed its sealed fingerprint.");
    }

    internal void ValidateStinger(AudioSource source, BiomeId id, string name, string stage) {
        if (!Matches(CreateStinger(source, id, name)))
            throw new InvalidOperationException(
                $"Biome '{id}' {stage} stinger '{name}' AudioSource changed its sealed fingerprint.");
    }

    /// <summary>
    /// Booleans and ints are written raw, floats go through ManifestEncoding.WriteScalar, and enums
    /// are cast to int. The order matches the field order.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer) {
        BiomeAuthoringContract.WriteClip(writer, clip);
        mixerRoute.WriteManifest(writer);
        writer.Write(enabled);
        writer.Write(playing);
        writer.Write(timeSamples);
        writer.Write(loop);
        ManifestEncoding.WriteScalar(writer, volume);
        ManifestEncoding.WriteScalar(writer, pitch);
        writer.Write(priority);
        ManifestEncoding.WriteScalar(writer, panStereo);
        ManifestEncoding.WriteScalar(writer, spatialBlend);
        ManifestEncoding.WriteScalar(writer, reverbZoneMix);
        ManifestEncoding.WriteScalar(writer, dopplerLevel);
        ManifestEncoding.WriteScalar(writer, spread);
        writer.Write((int)rolloffMode);
        ManifestEncoding.WriteScalar(writer, minDistance);
        ManifestEncoding.WriteScalar(writer, maxDistance);
        writer.Write(mute);
        writer.Write(bypassEffects);
        writer.Write(bypassListenerEffects);
        writer.Write(bypassReverbZones);
        writer.Write(ignoreListenerPause);
        writer.Write(ignoreListenerVolume);
        writer.Write(playOnAwake);
        writer.Write(spatialize);
        writer.Write(spatializePostEffects);
        writer.Write((int)velocityUpdateMode);
        customRolloff.WriteManifest(writer);
        spatialBlendCurve.WriteManifest(writer);
        reverbZoneMixCurve.WriteManifest(writer);
        spreadCurve.WriteManifest(writer);
    }

    /// <summary>
    /// Floats are compared with Equals, so NaN matches NaN where == would not. The clip is compared
    /// with Unity's object equality.
    /// </summary>
    private bool Matches(AudioFingerprint current) =>
        current.clip == clip &&
        current.mixerRoute.Matches(mixerRoute) &&
        current.enabled == enabled &&
        current.playing == playing &&
        current.timeSamples == timeSamples &&
        current.loop == loop &&
        current.volume.Equals(volume) &&
        current.pitch.Equals(pitch) &&
        current.priority == priority &&
        current.panStereo.Equals(panStereo) &&
        current.spatialBlend.Equals(spatialBlend) &&
        current.reverbZoneMix.Equals(reverbZoneMix) &&
        current.dopplerLevel.Equals(dopplerLevel) &&
        current.spread.Equals(spread) &&
        current.rolloffMode == rolloffMode &&
        current.minDistance.Equals(minDistance) &&
        current.maxDistance.Equals(maxDistance) &&
        current.mute == mute &&
        current.bypassEffects == bypassEffects &&
        current.bypassListenerEffects == bypassListenerEffects &&
        current.bypassReverbZones == bypassReverbZones &&
        current.ignoreListenerPause == ignoreListenerPause &&
        current.ignoreListenerVolume == ignoreListenerVolume &&
        current.playOnAwake == playOnAwake &&
        current.spatialize == spatialize &&
        current.spatializePostEffects == spatializePostEffects &&
        current.velocityUpdateMode == velocityUpdateMode &&
        current.customRolloff.Matches(customRolloff) &&
        current.spatialBlendCurve.Matches(spatialBlendCurve) &&
        current.reverbZoneMixCurve.Matches(reverbZoneMixCurve) &&
        current.spreadCurve.Matches(spreadCurve);

    /// <summary>
    /// Rules common to emitters and stingers. The source needs a directly assigned clip and must be
    /// enabled but idle at sample 0 without playOnAwake. Every float that gets synchronized must be
    /// encodable.
    /// </summary>
    private static void ValidateShared(AudioSource source, BiomeId id, string name, string kind) {
        // The resource must be the clip object itself. A missing clip, or a resource set to
        // something other than the clip, is rejected.
        if (source.clip == null || source.resource != source.clip)
            throw new ArgumentException(
                $"Biome '{id}' {kind} '{name}' must use a direct AudioClip resource.",
                nameof(source));
        if (!source.enabled || source.playOnAwake || source.isPlaying || source.timeSamples != 0)
            throw new ArgumentException(
                $"Biome '{id}' {kind} '{name}' must be enabled, stopped at its beginning, and have playOnAwake disabled before runtime binding.",
                nameof(source));
        if (
            !ManifestEncoding.CanEncode(source.volume) ||
            !ManifestEncoding.CanEncode(source.pitch) ||
            !ManifestEncoding.CanEncode(source.panStereo) ||
            !ManifestEncoding.CanEncode(source.spatialBlend) ||
            !ManifestEncoding.CanEncode(source.reverbZoneMix) ||
            !ManifestEncoding.CanEncode(source.dopplerLevel) ||
            !ManifestEncoding.CanEncode(source.spread) ||
            !ManifestEncoding.CanEncode(source.minDistance) ||
            !ManifestEncoding.CanEncode(source.maxDistance))
            throw new ArgumentException(
                $"Biome '{id}' {kind} '{name}' exceeds the synchronized numeric range.",
                nameof(source));
    }
}

/// <summary>
/// Identifies an output mixer group by object, mixer name, group name and position, so a re-routed
/// source fails Matches.
/// </summary>
internal readonly struct AudioMixerRouteFingerprint {
    private readonly AudioMixerGroup group;
    private readonly bool routed;
    private readonly string mixerName;
    private readonly string groupName;
    private readonly int groupIndex;

    private AudioMixerRouteFingerprint(
        AudioMixerGroup group,
        bool routed,
        string mixerName,
        string groupName,
        int groupIndex) {
        this.group = group;
        this.routed = routed;
        this.mixerName = mixerName;
        this.groupName = groupName;
        this.groupIndex = groupIndex;
    }

    internal static AudioMixerRouteFingerprint Create(
        AudioMixerGroup group,
        BiomeId id,
        string name,
        string kind) {
        // A reference-null group means the source is not routed. The index of -1 and the empty
        // names are placeholders that are never written or compared.
        if (group is null) {
            return new AudioMixerRouteFingerprint(null, false, string.Empty, string.Empty, -1);
        }
        // Catches a group that is referenced but destroyed, which Unity's bool conversion reports
        // as false even though the reference is not null.
        if (!group)
            throw new ArgumentException(
                $"Biome '{id}' {kind} '{name}' references a destroyed output AudioMixerGroup.",
                "source");
        AudioMixer mixer = group.audioMixer;
        if (!mixer)
            throw new ArgumentException(
                $"Biome '{id}' {kind} '{name}' has an invalid output AudioMixerGroup.",
                "source");
        // An empty path filter is used as the full group list of the mixer; the group's position
        // in that list becomes groupIndex.
        AudioMixerGroup[] groups = mixer.FindMatchingGroups(string.Empty);
        int index = Array.IndexOf(groups, group);
        if (index < 0)
            throw new ArgumentException(
                $"Biome '{id}' {kind} '{name}' output AudioMixerGroup is not discoverable in its AudioMixer.",
                "source");
        // Null names are turned into empty strings because BinaryWriter.Write throws on a null
        // string.
        return new AudioMixerRouteFingerprint(group, true, mixer.name ?? string.Empty, group.name ?? string.Empty, index);
    }

    /// <summary>
    /// The routed flag always comes first; the names and index follow only for a routed source.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer) {
        writer.Write(routed);
        if (!routed) {
            return;
        }
        writer.Write(mixerName);
        writer.Write(groupName);
        writer.Write(groupIndex);
    }

    /// <summary>
    /// Two unrouted fingerprints match no matter what their other fields hold.
    /// </summary>
    internal bool Matches(AudioMixerRouteFingerprint other) =>
        routed == other.routed &&
        (!routed ||
            group == other.group &&
            mixerName == other.mixerName &&
            groupName == other.groupName &&
            groupIndex == other.groupIndex);
}

/// <summary>
/// Reference type, so Matches guards against a null argument.
/// </summary>
internal sealed class AudioCurveFingerprint {
    private readonly bool present;
    private readonly WrapMode preWrapMode;
    private readonly WrapMode postWrapMode;
    private readonly Keyframe[] keys;

    private AudioCurveFingerprint(
        bool present,
        WrapMode preWrapMode,
        WrapMode postWrapMode,
        Keyframe[] keys) {
        this.present = present;
        this.preWrapMode = preWrapMode;
        this.postWrapMode = postWrapMode;
        this.keys = keys;
    }

    internal static AudioCurveFingerprint Create(
        AnimationCurve curve,
        BiomeId id,
        string name,
        string kind,
        string curveName) {
        // A null curve is recorded as absent with no keys, and it matches only another absent
        // curve.
        if (curve == null)
            return new AudioCurveFingerprint(false, WrapMode.Default, WrapMode.Default, Array.Empty<Keyframe>());
        Keyframe[] sourceKeys = curve.keys;
        foreach (Keyframe key in sourceKeys) {
            // Each key's time, value and weights must be encodable. Tangents may also be infinite
            // but never NaN, and the whole curve is rejected on the first bad key.
            if (
                !ManifestEncoding.CanEncode(key.time) ||
                !ManifestEncoding.CanEncode(key.value) ||
                !Tangent(key.inTangent) ||
                !Tangent(key.outTangent) ||
                !ManifestEncoding.CanEncode(key.inWeight) ||
                !ManifestEncoding.CanEncode(key.outWeight))
                throw new ArgumentException(
                    $"Biome '{id}' {kind} '{name}' {curveName} curve exceeds the synchronized numeric range.",
                    "source");
        }
        return new AudioCurveFingerprint(
            true,
            curve.preWrapMode,
            curve.postWrapMode,
            sourceKeys);
    }

    /// <summary>
    /// Delegates to AudioCurveContract using the captured keys. An absent curve has an empty key
    /// array.
    /// </summary>
    internal bool IsConstantZero() => AudioCurveContract.IsConstantZero(keys);

    /// <summary>
    /// Layout: the presence flag, then both wrap modes, the key count and, for each key, six
    /// scalars followed by its weighted mode.
    /// </summary>
    internal void WriteManifest(BinaryWriter writer) {
        writer.Write(present);
        if (!present) {
            return;
        }
        writer.Write((int)preWrapMode);
        writer.Write((int)postWrapMode);
        writer.Write(keys.Length);
        foreach (Keyframe key in keys) {
            ManifestEncoding.WriteScalar(writer, key.time);
            ManifestEncoding.WriteScalar(writer, key.value);
            WriteTangent(writer, key.inTangent);
            WriteTangent(writer, key.outTangent);
            ManifestEncoding.WriteScalar(writer, key.inWeight);
            ManifestEncoding.WriteScalar(writer, key.outWeight);
            writer.Write((int)key.weightedMode);
        }
    }

    /// <summary>
    /// Curves match only when both are absent, or when their wrap modes, key count and every key
    /// field agree in order.
    /// </summary>
    internal bool Matches(AudioCurveFingerprint other) {
        if (other == null || present != other.present) {
            return false;
        }
        if (!present) {
            return true;
        }
        if (
            preWrapMode != other.preWrapMode ||
            postWrapMode != other.postWrapMode ||
            keys.Length != other.keys.Length)
        {
            return false;
        }
        for (int index = 0; index < keys.Length; index++) {
            Keyframe left = keys[index];
            Keyframe right = other.keys[index];
            if (
                !left.time.Equals(right.time) ||
                !left.value.Equals(right.value) ||
                !left.inTangent.Equals(right.inTangent) ||
                !left.outTangent.Equals(right.outTangent) ||
                !left.inWeight.Equals(right.inWeight) ||
                !left.outWeight.Equals(right.outWeight) ||
                left.weightedMode != right.weightedMode)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Accepts either infinity but rejects NaN; finite tangents must also be encodable.
    /// </summary>
    private static bool Tangent(float Value) =>
        !float.IsNaN(Value) && (float.IsInfinity(Value) || ManifestEncoding.CanEncode(Value));

    /// <summary>
    /// A tag byte keeps infinities out of scalar encoding: 0 for negative infinity, 2 for positive
    /// infinity. A finite value such as 1.5 is written as 1 followed by its scalar.
    /// </summary>
    private static void WriteTangent(BinaryWriter writer, float value) {
        if (float.IsNegativeInfinity(value)) {
            writer.Write((byte)0);
        } else if (float.IsPositiveInfinity(value)) {
            writer.Write((byte)2);
        } else {
            writer.Write((byte)1);
            ManifestEncoding.WriteScalar(writer, value);
        }
    }
}
