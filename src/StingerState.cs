/*
 * Per-run playback state for one resolved stinger. The source's volume at construction becomes the
 * gain that every fade scales and that Restore puts back. Bind assigns the mixer route, and
 * Restart and Stop act only while the source still uses that route. Looping sources fade in and
 * out through a coverage value advanced by Tick against a presentation clock. One-shot sources are
 * rewound and started or stopped at once. Restore ends any fade, stops playback and clears the
 * route.
 */
using System;
using UnityEngine;
using UnityEngine.Audio;

namespace JALLETIX.Library;

internal sealed class StingerState(ResolvedStinger resolved)
{
    private readonly AudioSource source = resolved.AudioSource;
    private readonly float Gain = resolved.AudioSource.volume;
    private JalletixPresentationCoverage Transition;

    internal StingerContract Contract { get; } = resolved.Contract;

    internal bool StartsOnEnter => Contract.Mode is
        JalletixBiomeStingerMode.OnEnter or
        JalletixBiomeStingerMode.OnEnterAndEmitHook;

    internal bool AcceptsHook(string hook)
    {
        // `is ... or ...` binds tighter than &&, so this reads as a hook mode and an ordinal match
        // of the hook.
        return Contract.Mode is JalletixBiomeStingerMode.EmitHook
            or JalletixBiomeStingerMode.OnEnterAndEmitHook
            && string.Equals(Contract.Hook, hook, StringComparison.Ordinal);
    }

    internal void Bind(AudioMixerGroup group)
    {
        if (!source) throw new InvalidOperationException(
            "A biome stinger AudioSource was destroyed before route binding.");
        var current = source.outputAudioMixerGroup;
        // An unassigned route or the same group is accepted; a different group already set throws.
        if (current is not null && current != group)
            throw new InvalidOperationException(
                "A biome stinger AudioSource changed its run-owned output route.");
        source.outputAudioMixerGroup = group;
    }

    internal bool Restart(AudioMixerGroup Group, double PresentationClock)
    {
        // False if the source is gone or was routed elsewhere after Bind.
        if (!source || source.outputAudioMixerGroup != Group) return false;
        if (source.loop)
        {
            // The volume follows coverage straight away, for example gain 0.8 at coverage 0.25
            // gives 0.2. Play is called only when the source is silent, so a loop that is still
            // fading out resumes rather than restarting.
            if (!Transition.SetTarget(true, PresentationClock, Contract.TransitionSeconds))
                return false;
            source.volume = Gain * Transition.Coverage;
            if (!source.isPlaying) source.Play();
            return true;
        }
        // One-shots are rewound to sample 0 and played from the start.
        source.Stop();
        source.timeSamples = 0;
        source.Play();
        return true;
    }

    internal bool Stop(AudioMixerGroup Group, double PresentationClock)
    {
        if (!source || source.outputAudioMixerGroup != Group) return false;
        if (source.loop)
        {
            // Aims coverage at zero; ApplyCoverage stops the source only once the fade has
            // finished.
            if (!Transition.SetTarget(false, PresentationClock, Contract.TransitionSeconds))
                return false;
            ApplyCoverage();
            return true;
        }
        // Returns false when a one-shot has already ended.
        if (!source.isPlaying) return false;
        source.Stop();
        source.timeSamples = 0;
        return true;
    }

    internal void Restore()
    {
        // The transition is closed even if the source was destroyed. The finally block clears the
        // route and restores the gain even if Stop throws.
        Transition.Complete(false);
        if (!source) return;
        try
        {
            source.Stop();
            source.timeSamples = 0;
        }
        finally
        {
            source.outputAudioMixerGroup = null;
            source.volume = Gain;
        }
    }

    internal void Tick(double PresentationClock)
    {
        if (!Transition.Active) return;
        if (!source)
        {
            Transition.Complete(false);
            return;
        }
        // Volume is written only when Tick reports a change.
        if (Transition.Tick(PresentationClock)) ApplyCoverage();
    }

    private void ApplyCoverage()
    {
        source.volume = Gain * Transition.Coverage;
        // Stops and rewinds only after a fade-out has finished, meaning the target is off and the
        // transition is inactive.
        if (Transition.Target || Transition.Active) return;
        source.Stop();
        source.timeSamples = 0;
    }
}
