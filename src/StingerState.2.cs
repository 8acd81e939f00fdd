/*
 * Plays one biome stinger during a run: ResolvedStinger pairs a sealed StingerContract with its
 * resolved AudioSource, and StingerState drives that source. Bind routes the source to a mixer
 * group, and Restart and Stop act only while the source still uses that exact group. Looping
 * sources follow a coverage transition, advanced by Tick, that scales the volume captured at
 * construction. One-shot sources restart or stop from the first sample, and Restore ends any
 * transition and returns the source to no route and its original volume.
 */
namespace JALLETIX.Library;

using System;
using UnityEngine;
using Audio = UnityEngine.Audio;

internal readonly struct ResolvedStinger {
    internal ResolvedStinger(StingerContract contract, AudioSource audioSource) {
        Contract = contract;
        AudioSource = audioSource;
    }

    internal StingerContract Contract { get; }
    internal AudioSource AudioSource { get; }
}

internal sealed class StingerState {
    private readonly AudioSource source;
    /// <summary>
    /// Authored volume read once at construction; the transition scales it and Restore puts it
    /// back.
    /// </summary>
    private readonly float Gain;
    private JalletixPresentationCoverage Transition;

    internal StingerState(ResolvedStinger resolved) {
        Contract = resolved.Contract;
        source = resolved.AudioSource;
        Gain = source.volume;
    }

    internal StingerContract Contract { get; }
    internal bool StartsOnEnter {
        get {
            JalletixBiomeStingerMode mode = this.Contract.Mode;
            return mode is JalletixBiomeStingerMode.OnEnter or JalletixBiomeStingerMode.OnEnterAndEmitHook;
        }
    }

    internal bool AcceptsHook(string hook) {
        JalletixBiomeStingerMode mode = this.Contract.Mode;
        return (mode is JalletixBiomeStingerMode.OnEmitHook or JalletixBiomeStingerMode.OnEnterAndEmitHook) &&
            string.Equals(this.Contract.Hook, hook, StringComparison.Ordinal);
    }

    internal void Bind(Audio.AudioMixerGroup group) {
        if (!this.source) {
            throw new InvalidOperationException(
                "A biome stinger AudioSource was destroyed before route binding.");
        }

        Audio.AudioMixerGroup existing = this.source.outputAudioMixerGroup;
        // Binding again to the same group is accepted; only a different existing route throws.
        if (existing is not null && existing != group) {
            throw new InvalidOperationException(
                "A biome stinger AudioSource changed its run-owned output route.");
        }

        this.source.outputAudioMixerGroup = group;
    }

    internal bool Restart(Audio.AudioMixerGroup Group, double PresentationClock) {
        if (!this.source || this.source.outputAudioMixerGroup != Group) {
            return false;
        }

        // A looping clip moves toward full coverage over the contract's cover delay; if the
        // transition refuses the new target, nothing changes and false is returned.
        if (this.source.loop) {
            if (!Transition.SetTarget(
                    true, PresentationClock, Contract.TransitionSeconds)) {
                return false;
            }

            this.source.volume = Gain * Transition.Coverage;
            if (!this.source.isPlaying) {
                this.source.Play();
            }

            return true;
        }

        // One-shot clips are rewound and replayed from the start even if already playing.
        this.source.Stop();
        this.source.timeSamples = 0;
        this.source.Play();
        return true;
    }

    internal bool Stop(Audio.AudioMixerGroup Group, double PresentationClock) {
        if (!this.source || this.source.outputAudioMixerGroup != Group) {
            return false;
        }

        if (this.source.loop) {
            if (!Transition.SetTarget(
                    false, PresentationClock, Contract.TransitionSeconds)) {
                return false;
            }

            ApplyCoverage();
            return true;
        }

        if (!this.source.isPlaying) {
            return false;
        }

        source.Stop();
        source.timeSamples = 0;
        return true;
    }

    internal void Restore() {
        // Ending the transition first means Tick does nothing afterwards, even when the source is
        // already gone.
        Transition.Complete(false);
        if (!this.source) {
            return;
        }

        // The finally block clears the route and restores the volume even if stopping throws.
        try {
            source.Stop();
            source.timeSamples = 0;
        } finally {
            source.outputAudioMixerGroup = null;
            source.volume = Gain;
        }
    }

    internal void Tick(double PresentationClock) {
        if (!Transition.Active) {
            return;
        }

        if (!this.source) {
            Transition.Complete(false);
            return;
        }

        if (Transition.Tick(PresentationClock)) {
            ApplyCoverage();
        }
    }

    private void ApplyCoverage() {
        source.volume = Gain * Transition.Coverage;
        // The source is only stopped and rewound once the transition targets silence and has
        // finished.
        if (Transition.Target || Transition.Active) {
            return;
        }

        source.Stop();
        source.timeSamples = 0;
    }
}
