/*
 * Manages the runtime lifetime of authored biome effects and the zones that own them. EffectState
 * optionally clones native particles under the effect root, snapshots emission rates, light
 * intensities, start colors, material color and particle playback state, then leaves the effect
 * stopped and hidden. Play, Update and Deactivate move a coverage transition and scale emission,
 * lights, material tint and ambience volume by its value. Stop undoes all of this once the
 * transition has fully ended. Restore returns the authored object to its startup state or destroys
 * the native clone. EffectZoneState activates its effects as a group and rolls them back in
 * reverse if activation fails.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>Runs and restores one preloaded effect clone. The effect asset is never mutated.</summary>
internal sealed class EffectState
{
    /// <summary>
    /// Source of fallback one-shot sounds when the effect authors none of its own.
    /// </summary>
    private readonly RuntimeBiomeAuthoring Biome;
    // Presentation alone controls authored emitters/visuals; ordinary activation must leave native behavior
    // untouched. Registration separately suspends a detached live gameplay emitter.
    private readonly GameObject PresentationRoot;
    /// <summary>
    /// Set only when native particles were cloned; its presence decides whether Restore destroys
    /// the clone or replays the authored startup state.
    /// </summary>
    private readonly GameObject NativeRoot;
    /// <summary>
    /// The presentation root's activeSelf before the constructor hides it; Restore reapplies it.
    /// </summary>
    private readonly bool PresentationActive;
    private readonly IReadOnlyList<ParticleSystem> TopParticles;
    private readonly IReadOnlyList<ParticleSystem> AllParticles;
    /// <summary>
    /// Startup playback per entry of AllParticles, captured before the constructor clears
    /// everything.
    /// </summary>
    private readonly ParticlePlayback[] ParticlePlaybackStates;
    private readonly ParticleSystem.MinMaxGradient[] ParticleColors;
    private readonly Renderer ColorRenderer;
    private readonly MaterialPropertyBlock OriginalColorBlock;
    private readonly MaterialPropertyBlock AppliedColorBlock;
    private readonly Color OriginalMaterialColor;
    private readonly Color TargetMaterialColor;
    private readonly int ColorProperty;
    private readonly int ColorMaterialSlot;
    /// <summary>
    /// Baseline emission multipliers and light intensities are captured only when a cover delay
    /// exists, so without a delay coverage never scales emission or lights.
    /// </summary>
    private readonly float[] EmissionTime;
    private readonly float[] EmissionDistance;
    private readonly Light[] Lights;
    private readonly float[] LightIntensities;
    private readonly float CoverDelaySeconds;
    private JalletixPresentationCoverage Transition;
    private AudioSource Ambience;
    private bool AppearanceApplied;
    private float Deadline;

    internal JalletixEffectAuthoring Authoring { get; }
    internal bool IsPlaying { get; private set; }
    internal float Coverage => Transition.Coverage;

    internal EffectState(RuntimeBiomeAuthoring Biome, ResolvedEffect Resolved)
    {
        this.Biome = Biome;
        Authoring = Resolved.Authoring;
        // The clone is parented under the resolved root and is destroyed again if any later
        // constructor step throws.
        NativeEffectParticleClone? Native = Resolved.NativeParticles?.Instantiate(Resolved.Root.transform);
        NativeRoot = Native?.Root;
        try
        {
            // Without native particle components, the whole authored object remains the visual root.
            PresentationRoot = NativeRoot ? NativeRoot : Resolved.PresentationRoot;
            PresentationActive = PresentationRoot && PresentationRoot.activeSelf;
            TopParticles = Native?.Graph.RootParticles ?? Resolved.TopParticles;
            AllParticles = Native?.Graph.AllParticles ?? Resolved.AllParticles;
            CoverDelaySeconds = Authoring.Transition.CoverDelaySeconds;
            // Non-primary effects still get aggregate biome coverage without a live isolation component.
            EmissionTime = CoverDelaySeconds > 0f ? new float[AllParticles.Count] : Array.Empty<float>();
            EmissionDistance = CoverDelaySeconds > 0f ? new float[AllParticles.Count] : Array.Empty<float>();
            Lights = CoverDelaySeconds > 0f && PresentationRoot
                ? PresentationRoot.GetComponentsInChildren<Light>(true) : Array.Empty<Light>();
            // Intensities are read once here; later scaling always multiplies these baselines,
            // never the current value, so repeated ticks do not compound.
            LightIntensities = new float[Lights.Length];
            for (int i = 0; i < Lights.Length; i++) LightIntensities[i] = Lights[i].intensity;
            ParticlePlaybackStates = new ParticlePlayback[AllParticles.Count];
            ParticleColors = Authoring.ParticleColorMode == JalletixEffectParticleColorMode.Override
                ? new ParticleSystem.MinMaxGradient[AllParticles.Count] : Array.Empty<ParticleSystem.MinMaxGradient>();
            // A renderer is used only when a material channel is authored; the native clone's
            // renderer takes precedence over the resolved one.
            ColorRenderer = Authoring.MaterialColorChannel == JalletixEffectMaterialColorChannel.None
                ? null : Native?.Renderer ?? Resolved.ColorRenderer;
            if (ColorRenderer)
            {
                ColorMaterialSlot = Authoring.ColorMaterialSlot;
                TargetMaterialColor = Authoring.MaterialColor;
                ColorProperty = Shader.PropertyToID(
                    JalletixEffectAppearanceValueContract.MaterialProperty(Authoring.MaterialColorChannel));
                OriginalColorBlock = new MaterialPropertyBlock();
                // The per-slot block as it stands now is kept untouched so RestoreAppearance can
                // put it back exactly.
                ColorRenderer.GetPropertyBlock(OriginalColorBlock, ColorMaterialSlot);
                AppliedColorBlock = new MaterialPropertyBlock();
                // When the slot has no block of its own, the renderer-wide block seeds the applied
                // block, so properties already set renderer-wide are carried into the per-slot
                // block written later.
                if (OriginalColorBlock.isEmpty) ColorRenderer.GetPropertyBlock(AppliedColorBlock);
                else ColorRenderer.GetPropertyBlock(AppliedColorBlock, ColorMaterialSlot);
                // The starting tint comes from the block if it sets the property, otherwise from
                // the shared material in that slot; this is the zero-coverage end of the color
                // lerp.
                OriginalMaterialColor = AppliedColorBlock.HasColor(ColorProperty)
                    ? AppliedColorBlock.GetColor(ColorProperty)
                    : ColorRenderer.sharedMaterials[ColorMaterialSlot].GetColor(ColorProperty);
            }
            for (int i = 0; i < AllParticles.Count; i++)
            {
                if (EmissionTime.Length != 0)
                {
                    EmissionTime[i] = AllParticles[i].emission.rateOverTimeMultiplier;
                    EmissionDistance[i] = AllParticles[i].emission.rateOverDistanceMultiplier;
                }
                if (ParticleColors.Length != 0) ParticleColors[i] = AllParticles[i].main.startColor;
                // Paused is checked first because a paused system may also report playing;
                // Emitting is checked before Playing because a system that stopped emitting but
                // still has live particles reports playing without emitting.
                ParticlePlaybackStates[i] = AllParticles[i].isPaused
                    ? ParticlePlayback.Paused
                    : AllParticles[i].isEmitting ? ParticlePlayback.Emitting
                    : AllParticles[i].isPlaying ? ParticlePlayback.Playing : ParticlePlayback.Stopped;
            }
            // Stopping clears the clone.
            foreach (ParticleSystem Particle in AllParticles) Particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Only after every snapshot is taken is the root hidden, so the captured states
            // reflect the authored scene rather than this class's changes.
            if (PresentationRoot) PresentationRoot.SetActive(false);
        }
        catch
        {
            // No runtime has been published yet. Destroying a reference-owning native child releases its asset.
            if (NativeRoot) UnityEngine.Object.Destroy(NativeRoot);
            // Rethrowing keeps the caller from receiving a half-built state; the clone it would
            // have owned is already scheduled for destruction.
            throw;
        }
    }

    /// <summary>
    /// Calling again while playing does nothing, so the deadline is not extended by repeated
    /// activation.
    /// </summary>
    internal void Play(float Now, double PresentationClock)
    {
        if (IsPlaying) return;
        Transition.SetTarget(true, PresentationClock, CoverDelaySeconds);
        // Checked after SetTarget, so a reactivation while a fade-out is still partway keeps its
        // existing particles instead of clearing them.
        bool StartingFromZero = Transition.Coverage == 0f;
        try
        {
            // Recorded before any color is written, so Stop still restores appearance if a later
            // step throws.
            AppearanceApplied = ParticleColors.Length != 0 || ColorRenderer;
            for (int i = 0; i < ParticleColors.Length; i++)
            {
                ParticleSystem.MainModule Main = AllParticles[i].main;
                Main.startColor = Authoring.ParticleColor;
            }
            if (PresentationRoot) PresentationRoot.SetActive(true);
            // Coverage is applied before the particles start so their first emission already uses
            // the scaled rates.
            ApplyCoverage();
            foreach (ParticleSystem Effect in TopParticles)
            {
                // Clear only when nothing is visible; re-entry during a fade leaves live particles
                // in place.
                if (StartingFromZero) Effect.Clear(false);
                // Leave emission toggles untouched; Play(false) restarts stopped particles and preserves
                // any particle system intentionally disabled in the authored effect.
                Effect.Play(false);
            }
            if (Authoring.Ambience)
            {
                if (Ambience is null)
                {
                    // The source is created once on the authoring object and reused on later
                    // plays; Restore destroys it.
                    Ambience = Authoring.gameObject.AddComponent<AudioSource>();
                    Ambience.playOnAwake = false;
                    Ambience.loop = true;
                    Ambience.spatialBlend = 0f;
                    Ambience.clip = Authoring.Ambience;
                }
                // Set to the current coverage before starting so ambience fades in with the
                // visuals rather than jumping to full volume.
                Ambience.volume = Transition.Coverage;
                // Start transient changes at the current base level instead of restarting from silence.
                if (!Ambience.isPlaying) Ambience.Play();
            }
            AudioClip Clip = Authoring.Sound ? Authoring.Sound : Biome.NextEffectSound();
            if (Clip) AuthoringPresentationRuntime.PlayOneShot(Clip);
            // Example: Now 12 with Duration 3 gives a deadline of 15, and Update at Now 15 expires
            // it; a Duration of zero or less never expires.
            Deadline = Authoring.Duration > 0f ? Now + Authoring.Duration : float.PositiveInfinity;
            IsPlaying = true;
        }
        catch (Exception Playback)
        {
            // Rollback uses the full Stop; if that also fails both exceptions are reported
            // together, otherwise the original activation failure is rethrown.
            try { Stop(); }
            catch (Exception Rollback)
            { throw new AggregateException("Effect activation and rollback both failed.", Playback, Rollback); }
            throw;
        }
    }

    // Active registration drives timed effects by monotonic time and ambience continues independently
    // of particle lifetime. Visual cleanup is deliberately deferred to deregistration/replacement: scene
    // entry/restore is not a biome exit effect event, and finite particle bursts must continue between
    // active ticks without retaining the biome timer. A zero emission rate preserves background particles.
    internal bool Update(float Now, double PresentationClock)
    {
        // Only a playing effect can expire, and Deactivate clears IsPlaying, so true is returned
        // once per timed run.
        bool Expired = IsPlaying && Now >= Deadline;
        if (Expired) Deactivate(PresentationClock);
        else if (Transition.Tick(PresentationClock)) ApplyCoverage();
        return Expired;
    }

    internal void Deactivate(double PresentationClock)
    {
        if (!IsPlaying) return;
        IsPlaying = false;
        Deadline = 0f;
        // Deactivation starts a fade-out instead of stopping at once; the final Stop happens in
        // ApplyCoverage once the fade has finished.
        Transition.SetTarget(false, PresentationClock, CoverDelaySeconds);
        ApplyCoverage();
    }

    private void ApplyCoverage()
    {
        // Once the transition neither targets coverage nor is still running, coverage is over and
        // everything is torn down and restored.
        if (!Transition.Target && !Transition.Active)
        {
            Stop();
            return;
        }
        for (int i = 0; i < EmissionTime.Length; i++)
        {
            ParticleSystem.EmissionModule Emission = AllParticles[i].emission;
            // Example: a captured rate of 10 at coverage 0.5 becomes 5; at coverage 0 emission
            // stops while live particles keep their lifetime.
            Emission.rateOverTimeMultiplier = EmissionTime[i] * Transition.Coverage;
            Emission.rateOverDistanceMultiplier = EmissionDistance[i] * Transition.Coverage;
        }
        for (int i = 0; i < Lights.Length; i++)
            Lights[i].intensity = LightIntensities[i] * Transition.Coverage;
        if (ColorRenderer)
        {
            // Unclamped lerp: coverage 0 gives the original color, 1 gives the authored target,
            // 0.5 gives the midpoint.
            AppliedColorBlock.SetColor(ColorProperty,
                Color.LerpUnclamped(OriginalMaterialColor, TargetMaterialColor, Transition.Coverage));
            ColorRenderer.SetPropertyBlock(AppliedColorBlock, ColorMaterialSlot);
        }
        if (Ambience) Ambience.volume = Transition.Coverage;
    }

    internal void Stop()
    {
        // State flags are reset first so the effect counts as stopped even if any restoration step
        // below throws.
        IsPlaying = false;
        Transition.Complete(false);
        Deadline = 0f;
        List<Exception> Failures = null;
        if (Ambience)
            CleanupOperations.Capture(ref Failures, () => Ambience.Stop());
        // Each step is captured separately so one failure does not skip the remaining
        // restorations.
        CleanupOperations.Capture(ref Failures, StopParticles);
        if (AppearanceApplied)
            CleanupOperations.Capture(ref Failures, RestoreAppearance);
        if (PresentationRoot)
            CleanupOperations.Capture(ref Failures, () => PresentationRoot.SetActive(false));
        // Baseline emission rates are written back so a later Play scales from the authored values
        // again.
        for (int i = 0; i < EmissionTime.Length; i++)
        {
            ParticleSystem Particle = AllParticles[i];
            float TimeRate = EmissionTime[i], DistanceRate = EmissionDistance[i];
            if (Particle) CleanupOperations.Capture(ref Failures, () =>
            {
                ParticleSystem.EmissionModule Emission = Particle.emission;
                Emission.rateOverTimeMultiplier = TimeRate;
                Emission.rateOverDistanceMultiplier = DistanceRate;
            });
        }
        for (int i = 0; i < Lights.Length; i++)
        {
            Light Light = Lights[i];
            float Intensity = LightIntensities[i];
            if (Light) CleanupOperations.Capture(ref Failures, () => Light.intensity = Intensity);
        }
        // A single failure is rethrown as itself; several are wrapped together.
        if (Failures is { Count: 1 }) ExceptionPropagation.Throw(Failures[0]);
        if (Failures is { Count: > 1 })
            throw new AggregateException("Effect cleanup failed.", Failures);
    }

    private void RestoreAppearance()
    {
        List<Exception> Failures = null;
        for (int i = 0; i < ParticleColors.Length; i++)
        {
            ParticleSystem Particle = AllParticles[i];
            ParticleSystem.MinMaxGradient Original = ParticleColors[i];
            if (Particle) CleanupOperations.Capture(ref Failures, () =>
            {
                ParticleSystem.MainModule Main = Particle.main;
                Main.startColor = Original;
            });
        }
        if (ColorRenderer)
            CleanupOperations.Capture(ref Failures, () =>
                ColorRenderer.SetPropertyBlock(OriginalColorBlock, ColorMaterialSlot));
        if (Failures is { Count: 1 }) ExceptionPropagation.Throw(Failures[0]);
        if (Failures is { Count: > 1 })
            throw new AggregateException("Effect appearance restoration failed.", Failures);
        // Cleared only after every restoration succeeded, so a failed restore is retried by the
        // next Stop.
        AppearanceApplied = false;
    }

    internal void StopParticles()
    {
        List<Exception> Failures = null;
        // Iterates from the last entry to the first.
        for (int i = AllParticles.Count - 1; i >= 0; i--)
        {
            // Isolate null checks and stops independently so stop failures cannot conceal whether a
            // particular retained child had already been destroyed.
            ParticleSystem Particle = AllParticles[i];
            if (Particle) CleanupOperations.Capture(ref Failures, () =>
                Particle.Stop(false, ParticleSystemStopBehavior.StopEmittingAndClear));
        }
        // Preserve one observed failure directly so caller-specific sibling recovery remains uniform.
        if (Failures is { Count: 1 }) ExceptionPropagation.Throw(Failures[0]);
        if (Failures is { Count: > 1 })
            throw new AggregateException("Effect-particle cleanup failed.", Failures);
    }

    internal void Restore()
    {
        List<Exception> Failures = null;
        // Stop runs first so coverage scaling, tint and ambience are undone before playback state
        // is rebuilt.
        CleanupOperations.Capture(ref Failures, Stop);
        if (!NativeRoot)
        {
            // The root is made active temporarily so particle systems can be played and paused,
            // then set back to its recorded activeSelf.
            if (PresentationRoot)
                CleanupOperations.Capture(ref Failures, () => PresentationRoot.SetActive(true));
            for (int i = 0; i < AllParticles.Count; i++)
            {
                // Reapply exact startup semantics: stopped clips stay stopped, paused clips stay paused.
                ParticleSystem Particle = AllParticles[i];
                if (Particle)
                {
                    ParticlePlayback Playback = ParticlePlaybackStates[i];
                    CleanupOperations.Capture(ref Failures, () => RestoreParticle(Particle, Playback));
                }
            }
            if (PresentationRoot)
                CleanupOperations.Capture(ref Failures, () => PresentationRoot.SetActive(PresentationActive));
        }
        else
        {
            // Unparented before destruction so it leaves the effect hierarchy at once.
            CleanupOperations.Capture(ref Failures, () => NativeRoot.transform.SetParent(null, false));
            // Releases the Instantiate-owned particle object without touching retained global clip assets.
            CleanupOperations.Capture(ref Failures, () => UnityEngine.Object.Destroy(NativeRoot));
        }
        AudioSource OwnedAmbience = Ambience;
        // The field is cleared before destruction so the reference is dropped even if Destroy
        // fails.
        Ambience = null;
        if (OwnedAmbience)
            CleanupOperations.Capture(ref Failures, () => UnityEngine.Object.Destroy(OwnedAmbience));
        if (Failures is { Count: 1 }) ExceptionPropagation.Throw(Failures[0]);
        if (Failures is { Count: > 1 })
            throw new AggregateException("Effect restoration failed.", Failures);
    }

    // Particle's isPlaying remains true during an authored StopEmitting delay. Reconstruct that
    // delay rather than leaving already-emitted particles indefinitely after native emission ends.
    private static void RestoreParticle(ParticleSystem Particle, ParticlePlayback Playback)
    {
        // Stopped needs no case: Stop already cleared those systems.
        switch (Playback)
        {
            case ParticlePlayback.Emitting:
                Particle.Play(false);
                break;
            case ParticlePlayback.Playing:
                Particle.Play(false);
                // Playing-but-not-emitting is rebuilt by starting and then stopping emission, so
                // the system ends in that same state.
                Particle.Stop(false, ParticleSystemStopBehavior.StopEmitting);
                break;
            case ParticlePlayback.Paused:
                Particle.Play(false);
                // Pause after Play leaves the system paused.
                Particle.Pause(false);
                break;
        }
    }

    /// <summary>
    /// Playback a particle system had at construction, replayed by Restore.
    /// </summary>
    private enum ParticlePlayback : byte { Stopped, Playing, Emitting, Paused }
}

/// <summary>Uses native zone volumes as ordered instance ownership instead of exposing runtime volumes.</summary>
internal sealed class EffectZoneState
{
    /// <summary>
    /// References into the shared effect array, ordered by the zone's effect indices.
    /// </summary>
    private readonly EffectState[] Effects;
    private readonly float CoverDelaySeconds;
    private JalletixPresentationCoverage EnvironmentTransition;

    internal GameObject Root { get; }
    internal JalletixZoneVolume Volume { get; }
    internal int OccupancyKey { get; }
    internal bool Active { get; private set; }
    internal bool HasEffects => Effects.Length != 0;
    internal bool EnvironmentalFogless { get; }
    /// <summary>
    /// Zones not set to environmental fogless always report zero, whatever their transition holds.
    /// </summary>
    internal float EnvironmentalFogCoverage
        => EnvironmentalFogless ? EnvironmentTransition.Coverage : 0f;

    internal EffectZoneState(ResolvedEffectZone Resolved, EffectState[] AllEffects, int OccupancyKey)
    {
        Root = Resolved.Root;
        Volume = Resolved.Volume;
        this.OccupancyKey = OccupancyKey;
        EnvironmentalFogless = Resolved.EnvironmentFog == JalletixEffectZoneEnvironmentFog.EnvironmentalFogless;
        CoverDelaySeconds = Resolved.CoverDelaySeconds;
        Effects = new EffectState[Resolved.EffectIndices.Length];
        // Each entry must be a valid index into AllEffects.
        for (int i = 0; i < Effects.Length; i++) Effects[i] = AllEffects[Resolved.EffectIndices[i]];
    }

    internal void TickEnvironment(double PresentationClock) => EnvironmentTransition.Tick(PresentationClock);

    internal void StopEnvironment() => EnvironmentTransition.Complete(false);

    internal bool SetActive(bool Value, float Now, double PresentationClock)
    {
        // Returns false when the state is unchanged, so callers can tell a real transition from a
        // repeat.
        if (Active == Value) return false;
        if (Value)
        {
            try
            {
                // Effects start in zone order; Active becomes true only after all of them have
                // started.
                for (int i = 0; i < Effects.Length; i++) Effects[i].Play(Now, PresentationClock);
                Active = true;
                if (EnvironmentalFogless)
                    EnvironmentTransition.SetTarget(true, PresentationClock, CoverDelaySeconds);
            }
            catch (Exception Activation)
            {
                // On failure every effect in the zone is stopped in reverse order, then the
                // activation error is rethrown, or both are aggregated if the rollback also
                // failed.
                try { StopEffects(); }
                catch (Exception Rollback)
                { throw new AggregateException("Effect-zone activation and rollback both failed.", Activation, Rollback); }
                throw;
            }
        }
        else
        {
            // Deactivation only starts each effect's fade-out; the full stop follows later through
            // each effect's own coverage updates.
            foreach (EffectState Effect in Effects) Effect.Deactivate(PresentationClock);
            Active = false;
            if (EnvironmentalFogless)
                EnvironmentTransition.SetTarget(false, PresentationClock, CoverDelaySeconds);
        }
        return true;
    }

    private void StopEffects()
    {
        List<Exception> Failures = null;
        // Reverse instance order matches one-way transition composition and prevents an earlier effect
        // restoring an appearance on top of a later effect that has not yet been cleaned up.
        for (int i = Effects.Length - 1; i >= 0; i--)
            CleanupOperations.Capture(ref Failures, Effects[i].Stop);
        if (Failures is { Count: 1 }) ExceptionPropagation.Throw(Failures[0]);
        if (Failures is { Count: > 1 })
            throw new AggregateException("Effect-zone cleanup failed.", Failures);
    }
}
