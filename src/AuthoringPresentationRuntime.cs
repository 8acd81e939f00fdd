/*
 * Drives the audio and ambient-light side of the active biome through static state. Initialize
 * adds two non-spatial AudioSources to an owner object, one cycling through the biome's ambience
 * clips and one for one-shots; Bind switches occurrence, Tick advances the playlist, Leave and
 * Shutdown undo it. A Harmony patch around AmbienceManager.Update restores the untinted ambient
 * light before the game's update and reapplies the biome tint afterwards.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library;

internal static class AuthoringPresentationRuntime {
    private static AudioSource AmbienceSource;
    private static AudioSource OneShotSource;
    private static int AmbienceIndex;
    private static bool AmbientApplied;
    /// <summary>
    /// Ambient light read just before the tint was applied; AmbientApplied says whether
    /// RenderSettings holds a tinted value that must be undone.
    /// </summary>
    private static Color AmbientBase;

    internal static void Initialize(GameObject Owner) {
        AmbienceSource = Owner.AddComponent<AudioSource>();
        AmbienceSource.playOnAwake = false;
        AmbienceSource.loop = false;
        AmbienceSource.spatialBlend = 0.0f;
        OneShotSource = Owner.AddComponent<AudioSource>();
        OneShotSource.playOnAwake = false;
        OneShotSource.loop = false;
        OneShotSource.spatialBlend = 0.0f;
    }

    /// <summary>
    /// Stopping first resets the playlist index, so each bind starts from the first clip.
    /// </summary>
    internal static void Bind(RuntimeBiomeAuthoring Occurrence) {
        StopAmbience();
        AtmosphereProjection.Apply(Occurrence?.Resolved.Atmosphere);
        if (Occurrence == null) {
            return;
        }
        PlayNextAmbience(Occurrence);
    }

    /// <summary>
    /// Counts first so the array is sized exactly, then copies fog states from biomes whose slot is
    /// not released, in enumeration order.
    /// </summary>
    internal static FogZoneState[] CaptureFogSources(
        Dictionary<int, RuntimeBiomeAuthoring>.ValueCollection Biomes) {
        int Count = 0;
        foreach (RuntimeBiomeAuthoring Value in Biomes) {
            if (!Value.Slot.Released) {
                Count += Value.FogSources.Length;
            }
        }
        FogZoneState[] Result = new FogZoneState[Count];
        int Index = 0;
        foreach (RuntimeBiomeAuthoring Value in Biomes) {
            if (!Value.Slot.Released) {
                foreach ((FogZoneState State, _) in Value.FogSources) {
                    Result[Index++] = State;
                }
            }
        }
        return Result;
    }

    /// <summary>
    /// Single-clip ambience loops by itself, so only playlists of two or more clips are advanced
    /// when playback stops.
    /// </summary>
    internal static void Tick(RuntimeBiomeAuthoring Occurrence) {
        if (AmbienceSource && Occurrence.Contract.Ambience.Count > 1
            && !AmbienceSource.isPlaying) {
            PlayNextAmbience(Occurrence);
        }
    }

    /// <summary>
    /// Each step goes through CleanupOperations.Capture with a shared list; afterwards one failure
    /// is rethrown alone and several are wrapped in an AggregateException.
    /// </summary>
    internal static void Leave() {
        List<Exception> Failures = null;
        CleanupOperations.Capture(ref Failures, StopAmbience);
        if (OneShotSource) {
            CleanupOperations.Capture(ref Failures, OneShotSource.Stop);
        }
        CleanupOperations.Capture(ref Failures, AtmosphereProjection.Release);
        CleanupOperations.Capture(ref Failures, RestoreAmbientColor);
        if (Failures != null && Failures.Count == 1) {
            ExceptionPropagation.Throw(Failures[0]);
        }
        if (Failures != null && Failures.Count > 1) {
            throw new AggregateException("Visual transition cleanup failed.", Failures);
        }
    }

    internal static void PlayOneShot(AudioClip Clip) {
        if (Clip && OneShotSource) {
            OneShotSource.PlayOneShot(Clip);
        }
    }

    /// <summary>
    /// AmbientApplied ensures the base is written back only once per applied tint.
    /// </summary>
    internal static void RestoreAmbientColor() {
        if (!AmbientApplied) {
            return;
        }
        RenderSettings.ambientLight = AmbientBase;
        AmbientApplied = false;
    }

    internal static void Shutdown() {
        try {
            if (AmbienceSource) {
                UnityEngine.Object.Destroy(AmbienceSource);
            }
            if (OneShotSource) {
                UnityEngine.Object.Destroy(OneShotSource);
            }
        }
        finally {
            // Cleared in finally so the fields are null even if Destroy throws.
            AmbienceSource = null;
            OneShotSource = null;
        }
    }

    private static void StopAmbience() {
        if (!AmbienceSource) {
            return;
        }
        AmbienceSource.Stop();
        AmbienceSource.clip = null;
        AmbienceIndex = 0;
    }

    private static void PlayNextAmbience(RuntimeBiomeAuthoring Occurrence) {
        if (!AmbienceSource || Occurrence.Contract.Ambience.Count == 0) {
            return;
        }
        // Example with three clips: successive calls pick 0, 1, 2, then 0 again.
        AmbienceSource.clip = Occurrence.Contract.Ambience[
            AmbienceIndex++ % Occurrence.Contract.Ambience.Count];
        AmbienceSource.loop = Occurrence.Contract.Ambience.Count == 1;
        AmbienceSource.Play();
    }

    /// <summary>
    /// Multiplies the current ambient light by the biome colour, then by each active effect's
    /// colour blended from white by its coverage: coverage 0.5 with black gives a 0.5 grey factor,
    /// halving every channel. The unclamped lerp lets coverage above 1 overshoot.
    /// </summary>
    private static void ApplyAmbientColor(RuntimeBiomeAuthoring Occurrence) {
        if (Occurrence == null || !Occurrence.IsCurrent) {
            return;
        }
        AmbientBase = RenderSettings.ambientLight;
        Color Value = Multiply(AmbientBase, Occurrence.Contract.Color);
        foreach (EffectState State in Occurrence.Effects) {
            if (State.Coverage > 0.0f) {
                Value = Multiply(Value, Color.LerpUnclamped(Color.white,
                    State.Authoring.Color, State.Coverage));
            }
        }
        RenderSettings.ambientLight = Value;
        AmbientApplied = true;
    }

    private static Color Multiply(Color Left, Color Right) =>
        new Color(Left.r * Right.r, Left.g * Right.g, Left.b * Right.b, Left.a * Right.a);

    [HarmonyPatch(typeof(AmbienceManager), "Update")]
    private static class AmbientColorPatch {
        [HarmonyPrefix]
        private static void Prefix() => AuthoringPresentationRuntime.RestoreAmbientColor();

        [HarmonyPostfix]
        private static void Postfix() {
            AuthoringPresentationRuntime.ApplyAmbientColor(AuthoringRuntime.PresentationOccurrence);
        }
    }
}
