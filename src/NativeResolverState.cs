using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// The run-time side of one placed native resolver in a biome area. Weather and SporeCloud
/// resolvers run their native component only while the area is current, and reset its state when
/// the area stops being current; their Zone presentation plays while the native source acts on the
/// local player (a storm blowing over them, the player inside the spores). Water has no
/// presentation and its zone stays as placed.
/// </summary>
internal sealed class NativeResolverState
{
    private readonly GameObject Root;
    private readonly Behaviour Native;
    private readonly bool NativeEnabled, NativeActive;
    private readonly Func<bool> Acting;
    private readonly Action Reset;
    private readonly EffectState Presentation;
    private bool Current;

    private NativeResolverState(GameObject Root, Behaviour Native, Func<bool> Acting, Action Reset,
        EffectState Presentation)
    {
        if (!Root) throw new InvalidOperationException("A native resolver state needs its placed root.");
        this.Root = Root;
        this.Native = Native;
        this.Acting = Acting;
        this.Reset = Reset;
        this.Presentation = Presentation;
        // The area starts out not current, so the native component starts frozen.
        if (Native)
        {
            NativeEnabled = Native.enabled;
            NativeActive = Native.gameObject.activeSelf;
            Native.enabled = false;
        }
    }

    internal static NativeResolverState CreateWater(GameObject Root, EffectState Presentation) =>
        new(Root, null, null, null, Presentation);

    internal static NativeResolverState CreateWeather(GameObject Root, WindChillZone Zone, EffectState Presentation)
    {
        if (!Zone || Presentation == null)
            throw new InvalidOperationException("A native weather state needs its zone and presentation.");
        return new(Root, Zone, () => Zone && Zone.windActive && Zone.localCharacterInsideBounds,
            () => NativeResolverRuntime.ResetWeather(Zone), Presentation);
    }

    internal static NativeResolverState CreateSporeCloud(GameObject Root, WindAffectedStatusEmitter Emitter,
        EffectState Presentation)
    {
        if (!Emitter || Presentation == null)
            throw new InvalidOperationException("A native SporeCloud state needs its emitter and presentation.");
        return new(Root, Emitter, () => Emitter && Emitter.inZone,
            () => NativeResolverRuntime.CleanupSporeCloud(Emitter), Presentation);
    }

    /// <summary>
    /// Configures the placed copy, then builds its state with the presentation effect the resolver
    /// names; a negative index (water) names none.
    /// </summary>
    internal static NativeResolverState CreateConfigured(ResolvedNativeResolver Resolved, EffectState[] Effects)
    {
        if (Resolved == null) throw new ArgumentNullException(nameof(Resolved));
        Resolved.ConfigurePlaced();
        int Index = Resolved.PresentationEffectIndex;
        if (Index >= Effects.Length)
            throw new InvalidOperationException("A native resolver names a presentation effect outside its biome.");
        return Resolved.CreateState(Index < 0 ? null : Effects[Index]);
    }

    internal void SetCurrent(bool Value, float Now, double PresentationClock)
    {
        Current = Value;
        if (Value)
        {
            // The translated native object is placed inactive; it acts only while its area is current.
            if (Native)
            {
                Native.enabled = true;
                Native.gameObject.SetActive(true);
            }
            Follow(Now, PresentationClock);
            return;
        }
        List<Exception> Failures = null;
        if (Presentation != null)
            CleanupOperations.Capture(ref Failures, () => Presentation.Deactivate(PresentationClock));
        if (Native) CleanupOperations.Capture(ref Failures, () => Native.enabled = false);
        if (Native) CleanupOperations.Capture(ref Failures, () => Native.gameObject.SetActive(NativeActive));
        if (Reset != null) CleanupOperations.Capture(ref Failures, Reset);
        CleanupOperations.Throw(Failures, "Native resolver deactivation failed.");
    }

    /// <summary>
    /// True when the presentation started, stopped or expired on this tick.
    /// </summary>
    internal bool Update(float Now, double PresentationClock) =>
        Current && Presentation != null && Follow(Now, PresentationClock);

    /// <summary>
    /// Undoes what this state changed: the native source is reset and its component and object get
    /// back the enabled and active states they were placed with.
    /// </summary>
    internal void Restore()
    {
        Current = false;
        List<Exception> Failures = null;
        if (Presentation != null)
            CleanupOperations.Capture(ref Failures, () => Presentation.Deactivate(0d));
        if (Reset != null) CleanupOperations.Capture(ref Failures, Reset);
        if (Native) CleanupOperations.Capture(ref Failures, () => Native.enabled = NativeEnabled);
        if (Native) CleanupOperations.Capture(ref Failures, () => Native.gameObject.SetActive(NativeActive));
        CleanupOperations.Throw(Failures, "Native resolver restoration failed.");
    }

    private bool Follow(float Now, double PresentationClock)
    {
        if (Presentation == null || !Root) return false;
        bool Wanted = Acting();
        if (Wanted && !Presentation.IsPlaying)
        {
            Presentation.Play(Now, PresentationClock);
            return true;
        }
        if (!Wanted && Presentation.IsPlaying)
        {
            Presentation.Deactivate(PresentationClock);
            return true;
        }
        return Presentation.Update(Now, PresentationClock);
    }
}
