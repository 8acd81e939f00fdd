/*
 * Keeps one RuntimeBiomeAuthoring for each unreleased, custom-resolved slot whose source ID has a
 * catalog contract, and chooses which of them is presented as the current biome. Bind builds that
 * per-slot table and binds the luggage, item spawner, native spawner, hooked prop and fog runtimes
 * to the run. The host component's Update calls Tick each frame, and Tick switches the current
 * biome through a leave-then-commit transition when the run's ready slot changes. Hook calls act
 * only on the current biome while no transition is open. Clear and Shutdown tear everything down
 * and collect cleanup failures rather than stopping at the first one.
 */
using System;
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Audio;

namespace JALLETIX.Library;

internal static class AuthoringRuntime
{
    /// <summary>
    /// Keyed by MapSlot.Index. Bind rejects a second biome for the same index, and RefreshSlot and
    /// CurrentBiome look biomes up here by slot index.
    /// </summary>
    private static readonly Dictionary<int, RuntimeBiomeAuthoring> BiomesBySlot = new();
    /// <summary>
    /// Set by Initialize and reset to null by Shutdown. Bind parents its particle prototype pool
    /// under this transform, so Initialize must run before Bind.
    /// </summary>
    private static AuthoringRuntimeHost Host;
    /// <summary>
    /// A new pool is made on each Bind and passed to every biome of that bind. ClearOwnedState
    /// releases it only after those biomes are restored.
    /// </summary>
    private static NativeParticlePrototypePool NativeParticlePrototypes;
    private static RuntimeBiomeAuthoring Current;
    private static Action<JalletixEffectZoneOccupancyChange> EffectZoneOccupancyChanged;
    /// <summary>
    /// Open while Bind, Clear or a transition is in progress, and Failed after one of them threw.
    /// Tick and the hook methods do nothing unless the state is Idle, so a failure lasts until a
    /// later Clear, Bind or successful commit sets Idle again.
    /// </summary>
    private static VisualTransitionState TransitionState = VisualTransitionState.Idle;

    private enum VisualTransitionState : byte
    {
        Idle = 0,
        Open = 1,
        Failed = 2,
    }

    /// <summary>
    /// Null while a transition is open or failed, so readers never see a biome that is only partly
    /// entered or left.
    /// </summary>
    internal static RuntimeBiomeAuthoring PresentationOccurrence => TransitionState == VisualTransitionState.Idle ? Current : null;

    /// <summary>
    /// Only the first call has an effect, because later calls return while Host exists. The host
    /// starts disabled, and Bind enables it only when at least one biome was built.
    /// </summary>
    internal static void Initialize(GameObject Owner)
    {
        if (Host) return;
        HookedPropRuntime.Initialize();
        Host = Owner.AddComponent<AuthoringRuntimeHost>(); Host.enabled = false;
        AuthoringPresentationRuntime.Initialize(Owner);
    }

    internal static void Bind(MapRun Run)
    {
        // Clear restores any earlier bind and leaves the state Idle. The state is then set Open so
        // that Tick and hook calls ignore the table while it is being filled.
        Clear();
        TransitionState = VisualTransitionState.Open;
        try
        {
            NativeParticlePrototypePool prototypes = new NativeParticlePrototypePool(Host.transform);
            NativeParticlePrototypes = prototypes;
            foreach (MapSlot Slot in Run.Slots)
            {
                // Slots skipped here get no biome, so Tick and RefreshSlot find nothing for them.
                if (Slot.Released || Slot.CustomResolved == null || !BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out BiomeAuthoringContract Contract)) continue;
                if (BiomesBySlot.ContainsKey(Slot.Index)) throw new InvalidOperationException($"Authoring runtime has duplicate slot index {Slot.Index}.");
                RuntimeBiomeAuthoring Biome = new RuntimeBiomeAuthoring(Run, Slot, Contract, Contract.Resolve(Slot.CustomResolved.Root.Value), prototypes);
                BiomesBySlot.Add(Slot.Index, Biome);
            }
            LuggageRuntime.Bind(BiomesBySlot, Run.Slots);
            ItemSpawnerRuntime.Bind(Run.Slots);
            Run.NativeSpawners.Bind();
            HookedPropRuntime.Bind(Run.Slots);
            NativeFogRenderRuntime.BindSources(Run.ReadPresentationClock, AuthoringPresentationRuntime.CaptureFogSources(BiomesBySlot.Values));
            // Idle is set only after every runtime has been bound, so a throw in any step above
            // leaves the state Open until the rollback runs.
            TransitionState = VisualTransitionState.Idle;
            // With no biomes the host stays disabled, and Tick is not driven each frame.
            if (Host) Host.enabled = BiomesBySlot.Count > 0;
        }
        catch (Exception ex)
        {
            try
            {
                // Rolls back partly built state. If the rollback succeeds, the original exception
                // is rethrown unchanged; if it also throws, both are reported together.
                Clear();
            }
            catch (Exception rollbackException)
            {
                throw new AggregateException("Authoring runtime binding and rollback both failed.", ex, rollbackException);
            }
            throw;
        }
    }

    /// <summary>
    /// If the slot has a biome, its generated presentation is rebuilt first. Fog sources are then
    /// recaptured from all biomes, the per-slot runtimes are refreshed and the slot's entity
    /// population is republished. The closing Tick presents the change in the same call. Index must
    /// be a valid index into Map.Slots.
    /// </summary>
    internal static void RefreshSlot(int Index)
    {
        if (BiomesBySlot.TryGetValue(Index, out RuntimeBiomeAuthoring Biome)) Biome.RefreshGeneratedPresentation();
        NativeFogRenderRuntime.ReplaceSources(AuthoringPresentationRuntime.CaptureFogSources(BiomesBySlot.Values));
        LuggageRuntime.RefreshSlot(Index);
        ItemSpawnerRuntime.RefreshSlot(Index);
        HookedPropRuntime.RefreshSlot(Index);
        Map.Slots[Index].Occurrence.PublishCurrentEntityPopulation();
        Tick();
    }

    internal static void Tick()
    {
        // Nothing is ticked while a bind, clear or transition is open or failed, or when no biomes
        // are bound.
        if (TransitionState != VisualTransitionState.Idle || BiomesBySlot.Count == 0) return;
        MapRun Run = Map.CurrentRun;
        if (Run == null || !Run.PresentationClockReady) return;
        double Now = Run.PresentationClock;
        // Fog commands and flow publications are adopted for every biome, current or not, before
        // the current biome is chosen.
        foreach (RuntimeBiomeAuthoring Biome in BiomesBySlot.Values)
        {
            Biome.AdoptFogCommands(Now);
            Biome.AdoptFlowPublications(Now);
        }
        // A slot without a biome, or a clock that is not ready, yields null. Switching from a
        // biome to null still runs a full leave and commit.
        RuntimeBiomeAuthoring NextBiome = CurrentBiome();
        if (!ReferenceEquals(Current, NextBiome))
        {
            BeginTransition();
            CommitTransition(NextBiome);
        }
        // Only the active biome gets the full Update and the presentation tick; every other biome
        // gets TickPresentation.
        RuntimeBiomeAuthoring ActiveBiome = Current;
        float Time = UnityEngine.Time.time;
        ActiveBiome?.Update(Time, Now);
        foreach (RuntimeBiomeAuthoring Biome in BiomesBySlot.Values) if (!ReferenceEquals(Biome, ActiveBiome)) Biome.TickPresentation(Time, Now);
        if (ActiveBiome != null) AuthoringPresentationRuntime.Tick(ActiveBiome);
    }

    /// <summary>
    /// Can be called from Idle or Failed, but not while another transition is open. If leaving the
    /// current biome throws, the state becomes Failed.
    /// </summary>
    internal static void BeginTransition()
    {
        if (TransitionState == VisualTransitionState.Open) throw new InvalidOperationException("A visual transition is already open.");
        TransitionState = VisualTransitionState.Open;
        try { LeaveCurrent(); }
        catch { TransitionState = VisualTransitionState.Failed; throw; }
    }

    internal static void CommitTransition() => CommitTransition(CurrentBiome());

    /// <summary>
    /// Does not check for an open transition. It marks the state Failed and leaves the current
    /// biome, so Tick and the hook calls do nothing afterwards.
    /// </summary>
    internal static void AbortTransition()
    {
        TransitionState = VisualTransitionState.Failed;
        LeaveCurrent();
    }

    private static RuntimeBiomeAuthoring CurrentBiome()
    {
        MapRun Run = Map.CurrentRun;
        MapSlot Slot = Run != null && Run.PresentationClockReady ? Run.ReadyCurrentSlot : null;
        return Slot != null && BiomesBySlot.TryGetValue(Slot.Index, out RuntimeBiomeAuthoring Biome) ? Biome : null;
    }

    private static void CommitTransition(RuntimeBiomeAuthoring Next)
    {
        // Requires the Open state that BeginTransition sets. Without it the method throws before
        // Current is changed.
        if (TransitionState != VisualTransitionState.Open) throw new InvalidOperationException("No visual transition is open for commit.");
        Current = Next;
        try
        {
            Current?.SetCurrent(true);
            AuthoringPresentationRuntime.Bind(Current);
            // Idle is set once the biome is current and presentation is bound, so the stinger
            // adoption and population publish below see a live biome. If either of them throws,
            // the catch still marks the state Failed and leaves the biome.
            TransitionState = VisualTransitionState.Idle;
            if (Current != null && Sounds.TryGetStingerRoute(out AudioMixerGroup StingerRoute)) Current.AdoptStingerRoute(StingerRoute);
            Current?.Slot.Occurrence.PublishCurrentEntityPopulation();
        }
        catch (Exception ex)
        {
            TransitionState = VisualTransitionState.Failed;
            try { LeaveCurrent(); }
            catch (Exception rollbackException) { throw new AggregateException("Visual transition activation and rollback both failed.", ex, rollbackException); }
            throw;
        }
    }

    /// <summary>
    /// Current is cleared before any cleanup runs, so it stays null even if SetCurrent(false)
    /// throws. Both steps are attempted. A single failure is rethrown as it is, and several are
    /// wrapped in an AggregateException.
    /// </summary>
    private static void LeaveCurrent()
    {
        List<Exception> Exceptions = null;
        RuntimeBiomeAuthoring Active = Current;
        Current = null;
        if (Active != null) CleanupOperations.Capture(ref Exceptions, () => Active.SetCurrent(false));
        CleanupOperations.Capture(ref Exceptions, AuthoringPresentationRuntime.Leave);
        if (Exceptions != null && Exceptions.Count == 1) ExceptionPropagation.Throw(Exceptions[0]);
        if (Exceptions != null && Exceptions.Count > 1) throw new AggregateException("Visual transition cleanup failed.", Exceptions);
    }

    /// <summary>
    /// Plays every effect of the current biome that is in EmitHook mode with an exact,
    /// case-sensitive hook match, and returns how many were started. Two matches give 2 and one
    /// visual refresh; no match gives 0 and no refresh. The hook is validated before the state
    /// check, so an invalid hook throws even during a transition.
    /// </summary>
    internal static int Emit(string Hook)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        if (TransitionState != VisualTransitionState.Idle) return 0;
        RuntimeBiomeAuthoring Biome = Current;
        if (Biome == null) return 0;
        int Count = 0;
        foreach (EffectState Effect in Biome.Effects)
        {
            if (Effect.Authoring.Mode != JalletixEffectMode.EmitHook || !string.Equals(Effect.Authoring.EmitHook, Hook, StringComparison.Ordinal)) continue;
            Effect.Play(UnityEngine.Time.time, Map.CurrentRun.PresentationClock);
            Count++;
        }
        if (Count > 0) Biome.RefreshVisuals();
        return Count;
    }

    /// <summary>
    /// Uses the same matching as Emit, but only deactivates and counts effects that are currently
    /// playing.
    /// </summary>
    internal static int Stop(string Hook)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        if (TransitionState != VisualTransitionState.Idle) return 0;
        RuntimeBiomeAuthoring Biome = Current;
        if (Biome == null) return 0;
        int Count = 0;
        foreach (EffectState Effect in Biome.Effects)
        {
            if (Effect.Authoring.Mode != JalletixEffectMode.EmitHook || !Effect.IsPlaying || !string.Equals(Effect.Authoring.EmitHook, Hook, StringComparison.Ordinal)) continue;
            Effect.Deactivate(Map.CurrentRun.PresentationClock);
            Count++;
        }
        if (Count > 0) Biome.RefreshVisuals();
        return Count;
    }

    /// <summary>
    /// Returns 0 without emitting when no stinger mixer route is available.
    /// </summary>
    internal static int EmitStinger(string Hook)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        if (TransitionState != VisualTransitionState.Idle) return 0;
        RuntimeBiomeAuthoring Biome = Current;
        return Biome != null && Biome.IsCurrent && Sounds.TryGetStingerRoute(out AudioMixerGroup Group) ? Biome.EmitStinger(Hook, Group) : 0;
    }

    internal static int StopStingers(string Hook)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        if (TransitionState != VisualTransitionState.Idle) return 0;
        RuntimeBiomeAuthoring Biome = Current;
        return Biome != null && Biome.IsCurrent && Sounds.TryGetStingerRoute(out AudioMixerGroup Group) ? Biome.StopStingers(Hook, Group) : 0;
    }

    /// <summary>
    /// The hook is validated before the main-thread check, so an invalid hook throws even when
    /// called off the main thread.
    /// </summary>
    internal static int EmitClimbSurface(string Hook)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        HookedPropRuntime.RequireMainThread("Climb-surface activation");
        RuntimeBiomeAuthoring Biome = TransitionState == VisualTransitionState.Idle ? Current : null;
        return Biome != null && Biome.IsCurrent ? Biome.EmitClimbSurface(Hook) : 0;
    }

    /// <summary>
    /// Both multipliers are validated before the thread and state checks. Returns the biome's own
    /// count, or 0 when there is no idle current biome.
    /// </summary>
    internal static int EmitClimbSurface(string Hook, float StaminaUsageMultiplier, float SpeedMultiplier)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        ClimbSurfaceAuthoringContract.ValidateRuntimeMultiplier(StaminaUsageMultiplier, nameof(StaminaUsageMultiplier));
        ClimbSurfaceAuthoringContract.ValidateRuntimeMultiplier(SpeedMultiplier, nameof(SpeedMultiplier));
        HookedPropRuntime.RequireMainThread("Climb-surface activation");
        RuntimeBiomeAuthoring Biome = TransitionState == VisualTransitionState.Idle ? Current : null;
        return Biome != null && Biome.IsCurrent
            ? Biome.EmitClimbSurface(Hook, StaminaUsageMultiplier, SpeedMultiplier)
            : 0;
    }

    internal static int StopClimbSurface(string Hook)
    {
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        HookedPropRuntime.RequireMainThread("Climb-surface deactivation");
        RuntimeBiomeAuthoring Biome = TransitionState == VisualTransitionState.Idle ? Current : null;
        return Biome != null && Biome.IsCurrent ? Biome.StopClimbSurface(Hook) : 0;
    }

    /// <summary>
    /// Counts only the current biome's zones, and only when BiomeId names that biome. Any other
    /// valid ID, or an open transition, gives 0 instead of an error.
    /// </summary>
    internal static int GetOccupiedEffectZoneCount(BiomeId BiomeId, string Hook)
    {
        HookedPropRuntime.RequireMainThread("Effect-zone occupancy query");
        if (!BiomeId.IsValid) throw new ArgumentException("The biome ID must be a canonical lowercase qualified ID.", nameof(BiomeId));
        HookedPropRuntime.ValidateHook(Hook, nameof(Hook));
        RuntimeBiomeAuthoring Biome = TransitionState == VisualTransitionState.Idle ? Current : null;
        return Biome != null && Biome.IsCurrent && Biome.Id == BiomeId ? Biome.GetOccupiedEffectZoneCount(Hook) : 0;
    }

    internal static void AddEffectZoneOccupancyChanged(Action<JalletixEffectZoneOccupancyChange> Handler)
    {
        HookedPropRuntime.RequireMainThread("Effect-zone occupancy subscription");
        if (Handler != null) EffectZoneOccupancyChanged += Handler;
    }

    internal static void RemoveEffectZoneOccupancyChanged(Action<JalletixEffectZoneOccupancyChange> Handler)
    {
        HookedPropRuntime.RequireMainThread("Effect-zone occupancy unsubscription");
        if (Handler != null) EffectZoneOccupancyChanged -= Handler;
    }

    /// <summary>
    /// Takes a snapshot of the delegate and invokes each subscriber on its own. A handler that
    /// throws is logged and the rest still run. This method has no main-thread check, unlike
    /// subscribing.
    /// </summary>
    internal static void PublishEffectZoneOccupancy(BiomeId BiomeId, string Hook, int OccupiedZoneCount)
    {
        Action<JalletixEffectZoneOccupancyChange> Handler = EffectZoneOccupancyChanged;
        if (Handler == null) return;
        JalletixEffectZoneOccupancyChange Change = new JalletixEffectZoneOccupancyChange(BiomeId, Hook, OccupiedZoneCount);
        foreach (Action<JalletixEffectZoneOccupancyChange> Subscriber in Handler.GetInvocationList())
        {
            try { Subscriber(Change); }
            catch (Exception Exception) { Plugin.JALLETIXLog.LogError($"Effect-zone occupancy handler failed for biome '{BiomeId}' hook '{Hook}'. {Exception}"); }
        }
    }

    /// <summary>
    /// Ignored while a transition is open or failed. CommitTransition adopts the route itself when
    /// the next biome becomes current.
    /// </summary>
    internal static void AdoptStingerRoute(AudioMixerGroup Group)
    {
        if (TransitionState != VisualTransitionState.Idle) return;
        RuntimeBiomeAuthoring Biome = Current;
        if (Biome != null && Biome.IsCurrent) Biome.AdoptStingerRoute(Group);
    }

    /// <summary>
    /// Clears the route on every bound biome, not only the current one, whatever the transition
    /// state. Every biome is attempted before failures are rethrown.
    /// </summary>
    internal static void ClearStingerRoute()
    {
        List<Exception> Exceptions = null;
        foreach (RuntimeBiomeAuthoring Biome in BiomesBySlot.Values)
            CleanupOperations.Capture(ref Exceptions, Biome.ClearStingerRoute);
        if (Exceptions != null && Exceptions.Count == 1) ExceptionPropagation.Throw(Exceptions[0]);
        if (Exceptions != null && Exceptions.Count > 1) throw new AggregateException("Biome stinger route cleanup failed.", Exceptions);
    }

    /// <summary>
    /// Keeps the state Open during cleanup so Tick and hook calls do nothing, and leaves it Failed
    /// if cleanup threw.
    /// </summary>
    internal static void Clear()
    {
        TransitionState = VisualTransitionState.Open;
        try { ClearOwnedState(); TransitionState = VisualTransitionState.Idle; }
        catch { TransitionState = VisualTransitionState.Failed; throw; }
    }

    private static void ClearOwnedState()
    {
        List<Exception> Exceptions = null;
        // The biome list and the pool are copied out and the fields cleared first, so the runtime
        // holds no biomes even if a later step throws.
        List<RuntimeBiomeAuthoring> Owned = new List<RuntimeBiomeAuthoring>(BiomesBySlot.Values);
        NativeParticlePrototypePool Prototypes = NativeParticlePrototypes;
        Current = null;
        BiomesBySlot.Clear();
        NativeParticlePrototypes = null;
        // Each step is captured on its own so that all of them run. Biomes are restored after the
        // dependent runtimes are cleared, and the shared prototype pool is released last.
        CleanupOperations.Capture(ref Exceptions, NativeFogRenderRuntime.ClearSources);
        if (Host) CleanupOperations.Capture(ref Exceptions, () => Host.enabled = false);
        CleanupOperations.Capture(ref Exceptions, AuthoringPresentationRuntime.Leave);
        CleanupOperations.Capture(ref Exceptions, LuggageRuntime.Clear);
        CleanupOperations.Capture(ref Exceptions, ItemSpawnerRuntime.Clear);
        MapRun Run = Map.CurrentRun;
        // Native spawners belong to the run, so they are cleared only while a run is current.
        if (Run != null) CleanupOperations.Capture(ref Exceptions, Run.NativeSpawners.Clear);
        CleanupOperations.Capture(ref Exceptions, HookedPropRuntime.Clear);
        foreach (RuntimeBiomeAuthoring Biome in Owned) CleanupOperations.Capture(ref Exceptions, Biome.Restore);
        if (Prototypes != null) CleanupOperations.Capture(ref Exceptions, Prototypes.Release);
        if (Exceptions != null && Exceptions.Count == 1) ExceptionPropagation.Throw(Exceptions[0]);
        if (Exceptions != null && Exceptions.Count > 1) throw new AggregateException("Authoring runtime cleanup failed.", Exceptions);
    }

    /// <summary>
    /// Does nothing before Initialize or after an earlier Shutdown. A failing Clear does not stop
    /// presentation shutdown or host destruction. Host is always nulled so that Initialize can add
    /// a new host, and any collected failure is rethrown at the end.
    /// </summary>
    internal static void Shutdown()
    {
        if (!Host) return;
        Exception failure = null;
        try { Clear(); }
        catch (Exception ex) { failure = ex; }
        try
        {
            AuthoringPresentationRuntime.Shutdown();
            if (Host) UnityEngine.Object.Destroy(Host);
        }
        catch (Exception ex)
        {
            failure = failure == null ? ex : new AggregateException("Authoring runtime shutdown and destruction both failed.", failure, ex);
        }
        finally { Host = null; }
        if (failure != null) ExceptionPropagation.Throw(failure);
    }
}

/// <summary>
/// Drives AuthoringRuntime.Tick once per frame while enabled.
/// </summary>
internal sealed class AuthoringRuntimeHost : MonoBehaviour
{
    void Update()
    {
        // Run and index are read before the tick, so a failure is reported against the run and
        // slot that were current when the tick began.
        MapRun Run = Map.CurrentRun;
        int Index = Map.Index;
        try { AuthoringRuntime.Tick(); }
        catch (Exception ex)
        {
            // Disabling the host stops further ticks after a failure. The abort is skipped only
            // when the run already reports aborted; with a null run the comparison is true, so the
            // abort is still requested.
            enabled = false;
            if (Run?.Features.Aborted != true) LazySlotGenerator.AbortLazyGeneration(Run, Index, "Runtime biome authoring update failed", ex);
        }
    }
}
