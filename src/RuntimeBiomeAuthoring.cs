/*
 * Holds the runtime state of one biome occurrence in a map slot. The constructor turns the
 * resolved authoring into state objects for effects, effect zones, native resolvers, visuals,
 * sound emitters, stingers, fog zones, climb surfaces and the visual environment. It then appends
 * generated entries through RefreshGeneratedPresentation. SetCurrent switches all of them on or
 * off. Update takes the time and presentation clock, tests zone containment against the observed
 * character, publishes occupancy counts that changed, updates native resolvers and then calls
 * TickPresentation. Construction, activation, deactivation and Restore collect cleanup failures so
 * that later steps still run, then rethrow one failure as is or several as an AggregateException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Audio;

namespace JALLETIX.Library {
    /// <summary>
    /// The Effects, EffectZones, Visuals and SoundEmitters arrays keep the constructor-built
    /// entries first, below the matching Stable*Count field, and generated entries after them.
    /// Every resize copies only that stable prefix, so stable entries keep their indices.
    /// </summary>
    internal sealed class RuntimeBiomeAuthoring {
        private readonly MapRun Run;
        /// <summary>
        /// These are the lengths of the stable prefixes, fixed during construction. Generated
        /// entries start at these indices.
        /// </summary>
        private readonly int StableEffectCount;
        private readonly int StableEffectZoneCount;
        private readonly int StableVisualCount;
        private readonly int StableSoundEmitterCount;
        private readonly int StableFogZoneCount;
        private readonly VisualEnvironmentRuntime VisualEnvironment;
        private readonly ClimbSurfaceRuntime ClimbSurfaces;
        /// <summary>
        /// Maps a fog contract index to every FogZoneState built from that contract, stable or
        /// generated. One fog command from HookedGeneration can therefore reach all of them.
        /// BindFogCommandSources rebuilds the map whenever FogSources is replaced.
        /// </summary>
        private readonly Dictionary<int, List<FogZoneState>> FogCommandSources =
            new Dictionary<int, List<FogZoneState>>();
        /// <summary>
        /// Distinct occupancy hooks in ordinal sort order. A hook's position is its occupancy key,
        /// and the Array.BinarySearch lookups depend on this ordering.
        /// </summary>
        private readonly string[] OccupancyHooks;
        /// <summary>
        /// OccupancyCounts holds the published counts per hook and NextOccupancyCounts collects the
        /// counts for the current Update. CommitOccupancy swaps the two arrays, so after a swap
        /// NextOccupancyCounts holds the previous counts for comparison.
        /// </summary>
        private int[] OccupancyCounts;
        private int[] NextOccupancyCounts;
        private int EffectSoundIndex;
        /// <summary>
        /// Set during activation when any stinger starts on enter, and consumed by
        /// AdoptStingerRoute once a mixer group is known. It is cleared on deactivation, on
        /// ClearStingerRoute and after any adoption.
        /// </summary>
        private bool AutomaticStingersPending;
        private EffectZoneState[] EffectZones;
        /// <summary>
        /// One entry per generated flow followed by one per fixed flow. TargetIndex is -1 and
        /// Generation is 0 when no hooked source lifetime exists for the flow, which is always the
        /// case for fixed flows.
        /// </summary>
        private (NativeFlowRuntime Runtime, int TargetIndex, int Generation, int SourceTargetIndex)[] FlowPublications =
            Array.Empty<(NativeFlowRuntime, int, int, int)>();
        private NativeFlowRuntime[] FixedFlows = Array.Empty<NativeFlowRuntime>();
        private NativeFlowRuntime[] GeneratedFlows = Array.Empty<NativeFlowRuntime>();
        private readonly NativeResolverState[] NativeResolvers;
        private VisualState[] Visuals;
        private SoundEmitterState[] SoundEmitters;
        private readonly StingerState[] Stingers;

        internal RuntimeBiomeAuthoring(
            MapRun Run,
            MapSlot Slot,
            BiomeAuthoringContract Contract,
            ResolvedBiomeAuthoring Resolved,
            NativeParticlePrototypePool NativeParticles) {
            this.Run = Run;
            this.Slot = Slot;
            this.Contract = Contract;
            this.Resolved = Resolved;
            Id = Contract.Id;
            // The ordinal SortedSet removes duplicates and sorts the hooks. For example, zones
            // hooked "b", "a", "b" and one unhooked zone give ["a", "b"], with keys 0 and 1.
            SortedSet<string> OccupancyHookTable =
                new SortedSet<string>(StringComparer.Ordinal);
            foreach (ResolvedEffectZone Zone in Resolved.EffectZones) {
                if (Zone.OccupancyHook.Length != 0) {
                    OccupancyHookTable.Add(Zone.OccupancyHook);
                }
            }
            OccupancyHooks = new string[OccupancyHookTable.Count];
            OccupancyHookTable.CopyTo(OccupancyHooks);
            OccupancyCounts = new int[OccupancyHooks.Length];
            NextOccupancyCounts = new int[OccupancyHooks.Length];
            Effects = new EffectState[Resolved.Effects.Length];
            EffectZones = new EffectZoneState[Resolved.EffectZones.Length];
            NativeResolvers = new NativeResolverState[Resolved.NativeResolvers.Length];
            Visuals = new VisualState[Resolved.Visuals.Length];
            SoundEmitters = new SoundEmitterState[Resolved.SoundEmitters.Length];
            Stingers = new StingerState[Resolved.Stingers.Length];
            // Only non-generated fog contracts are paired here. The n-th resolved fog zone goes
            // with the n-th non-generated contract, and ResolvedFogIndex advances only on those
            // contracts. Generated fog zones are appended later after StableFogZoneCount.
            FogSources = new (FogZoneState Zone, int ContractIndex)[Resolved.FogZones.Length];
            int ResolvedFogIndex = 0;
            for (int ContractIndex = 0;
                ContractIndex < Contract.FogZoneContracts.Count;
                ContractIndex++) {
                if (!Contract.FogZoneContracts[ContractIndex].Generated) {
                    FogSources[ResolvedFogIndex] = (new FogZoneState(
                        Resolved.FogZones[ResolvedFogIndex],
                        Slot.Occurrence.RequestIndex.ToString(
                            CultureInfo.InvariantCulture) + "/stable"),
                        ContractIndex);
                    ResolvedFogIndex++;
                }
            }
            StableFogZoneCount = FogSources.Length;
            // Binds the stable fog zones to their contract indices now, so fog commands reach them
            // even if no generated fog zones follow.
            BindFogCommandSources();
            // These counters live outside the try so the catch knows exactly how many entries of
            // each array were built. Rollback walks each array backwards from its last built
            // entry.
            int EffectIndex = 0;
            int ZoneIndex = 0;
            int NativeIndex = 0;
            int VisualIndex = 0;
            int EmitterIndex = 0;
            int StingerIndex = 0;
            VisualEnvironmentRuntime VisualRuntime = null;
            ClimbSurfaceRuntime ClimbRuntime = null;
            try {
                // Climb surfaces are built first and the visual environment last. The catch
                // releases whichever of the two exists.
                ClimbRuntime =
                    new ClimbSurfaceRuntime(Contract.ResolveClimbSurfaces(Slot));
                ClimbSurfaces = ClimbRuntime;
                for (; EffectIndex < Effects.Length; EffectIndex++) {
                    Effects[EffectIndex] = new EffectState(
                        this,
                        Resolved.Effects[EffectIndex]);
                }
                for (; ZoneIndex < EffectZones.Length; ZoneIndex++) {
                    ResolvedEffectZone Zone =
                        Resolved.EffectZones[ZoneIndex];
                    // Unhooked zones get key -1 and are never counted. A hooked zone's key is its
                    // index in the sorted hook table, which was built from these same zones. A
                    // negative search result therefore means the hook is not in the table, and
                    // construction throws.
                    int OccupancyKey = Zone.OccupancyHook.Length == 0 ? -1 :
                        Array.BinarySearch(
                            OccupancyHooks,
                            Zone.OccupancyHook,
                            StringComparer.Ordinal);
                    if (Zone.OccupancyHook.Length != 0 && OccupancyKey < 0) {
                        throw new InvalidOperationException(
                            $"Biome '{Id}' effect-zone occupancy hook is absent from its sealed catalog.");
                    }
                    // Each zone receives the whole Effects array, so the effect references it
                    // holds resolve against that array.
                    EffectZones[ZoneIndex] = new EffectZoneState(
                        Zone,
                        Effects,
                        OccupancyKey);
                }
                for (; NativeIndex < NativeResolvers.Length; NativeIndex++) {
                    NativeResolvers[NativeIndex] =
                        NativeResolverState.CreateConfigured(
                            Resolved.NativeResolvers[NativeIndex],
                            Effects);
                }
                for (; VisualIndex < Visuals.Length; VisualIndex++) {
                    Visuals[VisualIndex] = new VisualState(
                        Resolved.Visuals[VisualIndex]);
                }
                for (; EmitterIndex < SoundEmitters.Length; EmitterIndex++) {
                    SoundEmitters[EmitterIndex] =
                        new SoundEmitterState(Resolved.SoundEmitters[EmitterIndex]);
                }
                for (; StingerIndex < Stingers.Length; StingerIndex++) {
                    Stingers[StingerIndex] =
                        new StingerState(Resolved.Stingers[StingerIndex]);
                }
                VisualRuntime = new VisualEnvironmentRuntime(
                    Slot,
                    Contract,
                    Resolved,
                    NativeParticles);
                VisualEnvironment = VisualRuntime;
                // The stable counts are recorded only after every stable entry exists, and before
                // RefreshGeneratedPresentation, which appends after them.
                StableEffectCount = Effects.Length;
                StableEffectZoneCount = EffectZones.Length;
                StableVisualCount = Visuals.Length;
                StableSoundEmitterCount = SoundEmitters.Length;
                // Runs inside the try, so a failure while building generated entries also rolls
                // back the stable state. IsCurrent is still false here, so no generated effect is
                // started.
                RefreshGeneratedPresentation();
            } catch (Exception ConstructionFailure) {
                List<Exception> RollbackFailures = null;
                if (VisualRuntime != null) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        VisualRuntime.Release);
                }
                if (ClimbRuntime != null) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        ClimbRuntime.Deactivate);
                }
                for (int Restored = StingerIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        Stingers[Restored].Restore);
                }
                for (int Restored = EmitterIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        SoundEmitters[Restored].Restore);
                }
                for (int Restored = VisualIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        Visuals[Restored].Restore);
                }
                for (int Restored = NativeIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        NativeResolvers[Restored].Restore);
                }
                // Effect zones have no Restore step, so they are only forced inactive, with zero
                // time and clock.
                for (int Restored = ZoneIndex - 1; Restored >= 0; Restored--) {
                    EffectZoneState Zone = EffectZones[Restored];
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        () => Zone.SetActive(false, 0f, 0d));
                }
                for (int Restored = EffectIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        Effects[Restored].Restore);
                }
                if (RollbackFailures != null) {
                    RollbackFailures.Insert(0, ConstructionFailure);
                    throw new AggregateException(
                        "Biome authoring construction and rollback both failed.",
                        RollbackFailures);
                }
                throw;
            }
        }
        internal MapSlot Slot { get; }
        internal BiomeId Id { get; }
        internal BiomeAuthoringContract Contract { get; }
        internal ResolvedBiomeAuthoring Resolved { get; }
        internal EffectState[] Effects { get; private set; }
        internal (FogZoneState Zone, int ContractIndex)[] FogSources { get; private set; }
        internal bool IsCurrent { get; private set; }
        /// <summary>
        /// The clock is read from the run on every access. Lambdas captured below therefore see the
        /// value at the moment they execute.
        /// </summary>
        private double PresentationClock => Run.PresentationClock;

        /// <summary>
        /// A second call with true does nothing. A call with false always runs the full
        /// deactivation, even when the biome is already not current. Deactivation publishes zero
        /// occupancy first, then shuts down climb surfaces, the visual environment, native
        /// resolvers, zones, effects, visuals, emitters and stingers in that order, each captured
        /// separately.
        /// </summary>
        internal void SetCurrent(bool Value) {
            if (Value && IsCurrent) {
                return;
            }
            IsCurrent = Value;
            if (!Value) {
                // Clearing the flag stops a later AdoptStingerRoute from firing enter stingers for
                // a biome that was left.
                AutomaticStingersPending = false;
                List<Exception> DeactivationFailures = null;
                // Hooks whose count was non-zero are published as zero before the zones that
                // produced the counts are torn down.
                CleanupOperations.Capture(ref DeactivationFailures, CommitZeroOccupancy);
                CleanupOperations.Capture(
                    ref DeactivationFailures,
                    ClimbSurfaces.Deactivate);
                CleanupOperations.Capture(
                    ref DeactivationFailures,
                    () => VisualEnvironment.Deactivate(PresentationClock));
                // Native controls may own mutators. Freeze native motors before
                // the environment owner observes assets that can wake physics.
                for (int Index = NativeResolvers.Length - 1; Index >= 0; Index--) {
                    NativeResolverState Resolver = NativeResolvers[Index];
                    CleanupOperations.Capture(
                        ref DeactivationFailures,
                        () => Resolver.SetCurrent(
                            false,
                            Time.time,
                            PresentationClock));
                }
                // Generated native controls publish ordinary subordinate trigger
                // sources. Silence those sources before removing their mutators.
                for (int Index = EffectZones.Length - 1; Index >= 0; Index--) {
                    EffectZoneState Zone = EffectZones[Index];
                    CleanupOperations.Capture(
                        ref DeactivationFailures,
                        () => Zone.SetActive(false, Time.time, PresentationClock));
                }
                // Sever ordinary trigger writes before visual owners may mutate
                // dormant physical assets that can wake rigidbodies.
                foreach (EffectState Effect in Effects) {
                    CleanupOperations.Capture(
                        ref DeactivationFailures,
                        () => Effect.Deactivate(PresentationClock));
                }
                foreach (VisualState Visual in Visuals) {
                    CleanupOperations.Capture(
                        ref DeactivationFailures,
                        () => Visual.Apply(false, PresentationClock));
                }
                foreach (SoundEmitterState Emitter in SoundEmitters) {
                    CleanupOperations.Capture(
                        ref DeactivationFailures,
                        () => Emitter.Deactivate(PresentationClock));
                }
                // When a stinger mixer route is available, stingers are stopped through it with
                // the current clock. Otherwise they are restored directly.
                if (Sounds.TryGetStingerRoute(out AudioMixerGroup StingerGroup)) {
                    foreach (StingerState Stinger in Stingers) {
                        CleanupOperations.Capture(
                            ref DeactivationFailures,
                            () => Stinger.Stop(StingerGroup, PresentationClock));
                    }
                } else {
                    foreach (StingerState Stinger in Stingers) {
                        CleanupOperations.Capture(
                            ref DeactivationFailures,
                            Stinger.Restore);
                    }
                }
                // One failure is rethrown as is through ExceptionPropagation. Two or more are
                // wrapped together.
                if (DeactivationFailures != null && DeactivationFailures.Count == 1) {
                    ExceptionPropagation.Throw(DeactivationFailures[0]);
                }
                if (DeactivationFailures != null && DeactivationFailures.Count > 1) {
                    throw new AggregateException(
                        "Biome authoring deactivation failed.",
                        DeactivationFailures);
                }
                return;
            }
            // The clock is read once, so the visual environment, timed effects and resolvers all
            // share the same start time.
            double Started = PresentationClock;
            try {
                ClimbSurfaces.Activate();
                VisualEnvironment.Activate(Started);
                foreach (EffectState Effect in Effects) {
                    // Only effects in Timed mode are started on activation.
                    if (Effect.Authoring.Mode == JalletixEffectMode.Timed) {
                        Effect.Play(Time.time, Started);
                    }
                }
                foreach (NativeResolverState Resolver in NativeResolvers) {
                    Resolver.SetCurrent(
                        true,
                        Time.time,
                        Started);
                }
                // Runs after the timed effects are playing, so visuals tied to those effects see
                // IsPlaying as true.
                RefreshVisuals();
                // Arm stingers only after every occupancy owner has been
                // restored. The store independently verifies the active route.
                AutomaticStingersPending = false;
                foreach (StingerState Stinger in Stingers) {
                    if (Stinger.StartsOnEnter) {
                        AutomaticStingersPending = true;
                        break;
                    }
                }
            } catch (Exception ActivationFailure) {
                try {
                    Restore();
                } catch (Exception RollbackFailure) {
                    throw new AggregateException(
                        "Biome authoring activation and rollback both failed.",
                        ActivationFailure,
                        RollbackFailure);
                }
                throw;
            }
        }

        /// <summary>
        /// Ignored while the biome is not current. Every stinger is bound to the group. Stingers
        /// that start on enter are restarted only if activation left them pending, and the pending
        /// flag is then cleared, so a later call only rebinds. On failure every stinger is
        /// restored.
        /// </summary>
        internal void AdoptStingerRoute(AudioMixerGroup Group) {
            if (!IsCurrent) {
                return;
            }
            try {
                foreach (StingerState Stinger in Stingers) {
                    Stinger.Bind(Group);
                }
                if (AutomaticStingersPending) {
                    foreach (StingerState Stinger in Stingers) {
                        if (Stinger.StartsOnEnter) {
                            Stinger.Restart(Group, PresentationClock);
                        }
                    }
                }
                AutomaticStingersPending = false;
            } catch (Exception RoutingFailure) {
                List<Exception> RestoreFailures = null;
                foreach (StingerState Stinger in Stingers) {
                    CleanupOperations.Capture(
                        ref RestoreFailures,
                        Stinger.Restore);
                }
                if (RestoreFailures != null) {
                    RestoreFailures.Insert(0, RoutingFailure);
                    throw new AggregateException(
                        "Biome stinger route adoption and rollback both failed.",
                        RestoreFailures);
                }
                throw;
            }
        }
        /// <summary>
        /// Returns how many stingers accept the hook and report a successful Restart. For example,
        /// three stingers where two accept the hook and one of those restarts gives 1.
        /// </summary>
        internal int EmitStinger(string Hook, AudioMixerGroup Group) {
            int Affected = 0;
            foreach (StingerState Stinger in Stingers) {
                if (Stinger.AcceptsHook(Hook) &&
                    Stinger.Restart(Group, PresentationClock)) {
                    Affected++;
                }
            }
            return Affected;
        }
        /// <summary>
        /// Counts the same way as EmitStinger, but with Stop in place of Restart.
        /// </summary>
        internal int StopStingers(string Hook, AudioMixerGroup Group) {
            int Affected = 0;
            foreach (StingerState Stinger in Stingers) {
                if (Stinger.AcceptsHook(Hook) &&
                    Stinger.Stop(Group, PresentationClock)) {
                    Affected++;
                }
            }
            return Affected;
        }
        /// <summary>
        /// Returns 0 without touching climb surfaces unless the biome is current and the slot is
        /// not released.
        /// </summary>
        internal int EmitClimbSurface(string Hook) {
            return IsCurrent && !Slot.Released ? ClimbSurfaces.Emit(Hook) : 0;
        }
        /// <summary>
        /// Same gate as the single-argument overload. The multipliers are passed to the climb
        /// surface runtime unchanged.
        /// </summary>
        internal int EmitClimbSurface(
            string Hook,
            float StaminaUsageMultiplier,
            float SpeedMultiplier) {
            return IsCurrent && !Slot.Released ?
                ClimbSurfaces.Emit(
                    Hook,
                    StaminaUsageMultiplier,
                    SpeedMultiplier) :
                0;
        }
        internal int StopClimbSurface(string Hook) {
            return IsCurrent && !Slot.Released ?
                ClimbSurfaces.Stop(Hook) :
                0;
        }
        /// <summary>
        /// Restores every stinger and drops any pending enter stingers. Failures are collected and
        /// rethrown using the same one-or-many rule as deactivation.
        /// </summary>
        internal void ClearStingerRoute() {
            AutomaticStingersPending = false;
            List<Exception> RestoreFailures = null;
            foreach (StingerState Stinger in Stingers) {
                CleanupOperations.Capture(
                    ref RestoreFailures,
                    Stinger.Restore);
            }
            if (RestoreFailures != null && RestoreFailures.Count == 1) {
                ExceptionPropagation.Throw(RestoreFailures[0]);
            }
            if (RestoreFailures != null && RestoreFailures.Count > 1) {
                throw new AggregateException(
                    "Biome stinger occurrence cleanup failed.",
                    RestoreFailures);
            }
        }

        /// <summary>
        /// Always removes the current generated entries first, which cuts the arrays back to their
        /// stable prefixes. A released slot then loses all flows and generated fog zones and
        /// publishes an empty generated zone set. Otherwise the additions are resolved, new arrays
        /// of stable prefix plus additions are built, and the fields are swapped only after every
        /// construction has succeeded.
        /// </summary>
        internal void RefreshGeneratedPresentation() {
            RemoveGeneratedPresentation();
            if (Slot.Released) {
                GeneratedFlows = Array.Empty<NativeFlowRuntime>();
                FixedFlows = Array.Empty<NativeFlowRuntime>();
                FlowPublications = Array.Empty<(NativeFlowRuntime, int, int, int)>();
                // FogSources is not trimmed by RemoveGeneratedPresentation, so it is cut back to
                // the stable fog zones here.
                if (FogSources.Length != StableFogZoneCount) {
                    (FogZoneState Zone, int ContractIndex)[] Stable =
                        new (FogZoneState Zone, int ContractIndex)[StableFogZoneCount];
                    Array.Copy(FogSources, Stable, StableFogZoneCount);
                    FogSources = Stable;
                }
                FogCommandSources.Clear();
                // Publishing an empty list replaces this occurrence's generated zones with none.
                PublishGeneratedZones(Array.Empty<(EffectZoneAuthoringContract, ResolvedEffectZone)>());
                return;
            }
            ResolvedGeneratedPresentation Additions =
                GeneratedPresentationRuntime.Resolve(Slot, Contract);
            // The new arrays are sized as stable count plus additions. For example, 4 stable
            // effects and 2 added give 6 slots, with the added effects at indices 4 and 5.
            EffectState[] NextEffects = new EffectState[
                StableEffectCount + Additions.Effects.Length];
            Array.Copy(Effects, NextEffects, StableEffectCount);
            EffectZoneState[] NextZones = new EffectZoneState[
                StableEffectZoneCount + Additions.EffectZones.Length];
            Array.Copy(EffectZones, NextZones, StableEffectZoneCount);
            VisualState[] NextVisuals = new VisualState[
                StableVisualCount + Additions.Visuals.Length];
            Array.Copy(Visuals, NextVisuals, StableVisualCount);
            SoundEmitterState[] NextEmitters = new SoundEmitterState[
                StableSoundEmitterCount + Additions.SoundEmitters.Length];
            Array.Copy(SoundEmitters, NextEmitters, StableSoundEmitterCount);
            int EffectIndex = 0;
            int VisualIndex = 0;
            int EmitterIndex = 0;
            try {
                for (; EffectIndex < Additions.Effects.Length; EffectIndex++) {
                    NextEffects[StableEffectCount + EffectIndex] =
                        new EffectState(this, Additions.Effects[EffectIndex]);
                }
                for (int ZoneIndex = 0;
                    ZoneIndex < Additions.EffectZones.Length;
                    ZoneIndex++) {
                    // Generated zones get occupancy key -1, so they never count toward occupancy.
                    // They reference NextEffects so their effect indices resolve against the
                    // combined array.
                    NextZones[StableEffectZoneCount + ZoneIndex] =
                        new EffectZoneState(
                            Additions.EffectZones[ZoneIndex],
                            NextEffects,
                            -1);
                }
                for (; VisualIndex < Additions.Visuals.Length; VisualIndex++) {
                    NextVisuals[StableVisualCount + VisualIndex] =
                        new VisualState(Additions.Visuals[VisualIndex]);
                }
                for (; EmitterIndex < Additions.SoundEmitters.Length; EmitterIndex++) {
                    NextEmitters[StableSoundEmitterCount + EmitterIndex] =
                        new SoundEmitterState(Additions.SoundEmitters[EmitterIndex]);
                }
                // Climb surfaces are refreshed inside the try, so a failure here also rolls back
                // the newly built emitters, visuals and effects.
                ClimbSurfaces.Refresh(Contract.ResolveClimbSurfaces(Slot));
            } catch (Exception ConstructionFailure) {
                // Only the added entries are rolled back. The live arrays have not been replaced
                // yet, so they still hold just the stable prefixes.
                List<Exception> RollbackFailures = null;
                for (int Restored = EmitterIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        NextEmitters[StableSoundEmitterCount + Restored].Restore);
                }
                for (int Restored = VisualIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        NextVisuals[StableVisualCount + Restored].Restore);
                }
                for (int Restored = EffectIndex - 1; Restored >= 0; Restored--) {
                    CleanupOperations.Capture(
                        ref RollbackFailures,
                        NextEffects[StableEffectCount + Restored].Restore);
                }
                if (RollbackFailures != null) {
                    RollbackFailures.Insert(0, ConstructionFailure);
                    throw new AggregateException(
                        "Generated presentation construction and rollback both failed.",
                        RollbackFailures);
                }
                throw;
            }
            // The new arrays are committed only once every new entry and the climb refresh have
            // succeeded.
            Effects = NextEffects;
            EffectZones = NextZones;
            Visuals = NextVisuals;
            SoundEmitters = NextEmitters;
            (FogZoneState Zone, int ContractIndex)[] NextFogZones =
                new (FogZoneState Zone, int ContractIndex)[
                    StableFogZoneCount + Additions.FogZones.Length];
            Array.Copy(FogSources, NextFogZones, StableFogZoneCount);
            // Old generated fog zones are keyed by source root and contract index. A refresh
            // therefore keeps the existing FogZoneState, along with any command it has adopted,
            // for each source whose root object still exists. Roots that Unity reports as
            // destroyed are skipped. Dictionary.Add throws if two old entries share both root and
            // contract index.
            Dictionary<(GameObject Root, int ContractIndex), FogZoneState> OldGeneratedZones =
                new Dictionary<(GameObject Root, int ContractIndex), FogZoneState>();
            for (int Index = StableFogZoneCount;
                Index < FogSources.Length;
                Index++) {
                if (FogSources[Index].Zone.Root) {
                    OldGeneratedZones.Add(
                        (FogSources[Index].Zone.Root,
                            FogSources[Index].ContractIndex),
                        FogSources[Index].Zone);
                }
            }
            for (int Index = 0; Index < Additions.FogZones.Length; Index++) {
                ResolvedGeneratedFogZone Addition = Additions.FogZones[Index];
                FogZoneState Runtime;
                // Reuses the matching old zone if there is one. Otherwise a new zone is created
                // with identity "request index/stable instance identity".
                NextFogZones[StableFogZoneCount + Index] = (
                    OldGeneratedZones.TryGetValue(
                        (Addition.Source.Root,
                            Addition.ContractIndex),
                        out Runtime) ? Runtime :
                        new FogZoneState(
                            Addition.Source,
                            Slot.Occurrence.RequestIndex.ToString(
                                CultureInfo.InvariantCulture) + "/" +
                            Addition.StableInstanceIdentity),
                    Addition.ContractIndex);
            }
            FogSources = NextFogZones;
            BindFogCommandSources();
            PublishGeneratedZones(Additions.ZoneMemberships);
            GeneratedFlows = Additions.NativeFlows;
            // Fixed flows are taken from the occurrence only once the slot's features are ready.
            // Until then only generated flows are published.
            FixedFlows = Slot.FeaturesReady ?
                Slot.Occurrence.FixedFlows :
                Array.Empty<NativeFlowRuntime>();
            FlowPublications =
                new (NativeFlowRuntime Runtime, int TargetIndex, int Generation, int SourceTargetIndex)[
                    GeneratedFlows.Length + FixedFlows.Length];
            for (int Index = 0; Index < GeneratedFlows.Length; Index++) {
                NativeFlowRuntime Runtime = GeneratedFlows[Index];
                // When the flow's source transform has a hooked lifetime, its target index and
                // generation are recorded so AdoptFlowPublications can look up the matching
                // presentation start.
                if (Run.HookedGeneration.TryGetSourceLifetime(
                        Runtime.SourceTransform,
                        out HookedPropTarget Target,
                        out int Generation)) {
                    FlowPublications[Index] = (
                        Runtime,
                        Target.TargetIndex,
                        Generation,
                        Contract.NativeSourceTargetIndex(Runtime.Contract));
                } else {
                    FlowPublications[Index] = (Runtime, -1, 0,
                        Contract.NativeSourceTargetIndex(Runtime.Contract));
                }
            }
            for (int Index = 0; Index < FixedFlows.Length; Index++) {
                FlowPublications[GeneratedFlows.Length + Index] = (
                    FixedFlows[Index], -1, 0,
                    Contract.NativeSourceTargetIndex(FixedFlows[Index].Contract));
            }
            // While the biome is not current, generated effects stay idle until SetCurrent(true)
            // starts its Timed effects. While current, generated Timed effects start immediately
            // and visuals are reapplied.
            if (!IsCurrent) {
                return;
            }
            for (int Index = StableEffectCount; Index < Effects.Length; Index++) {
                if (Effects[Index].Authoring.Mode == JalletixEffectMode.Timed) {
                    Effects[Index].Play(Time.time, PresentationClock);
                }
            }
            RefreshVisuals();
        }

        /// <summary>
        /// Containment uses the observed character's center. Occupancy counts only the local
        /// character. When the observed character is the local character, the zone's Active result
        /// just computed is reused instead of testing the volume a second time. A zone becomes
        /// active only if the biome is current, an observed character exists, the root is active in
        /// the hierarchy and the probe lies inside the volume.
        /// </summary>
        internal void Update(float Now, double Clock) {
            bool HadEffects = false;
            bool HasZones = OccupancyHooks.Length != 0;
            if (HasZones) {
                // The scratch counts restart at zero each call, because every counted zone adds
                // one below.
                Array.Clear(NextOccupancyCounts, 0, NextOccupancyCounts.Length);
            }
            Character LocalCharacter = HasZones ? Character.localCharacter : null;
            Character Observed = Character.observedCharacter;
            Vector3 Probe = Observed ? Observed.Center : default;
            bool UseProbeForLocal = LocalCharacter && Observed == LocalCharacter;
            Vector3 LocalProbe = UseProbeForLocal ? Probe :
                LocalCharacter ? LocalCharacter.Center : default;
            VisualEnvironment.Update(Observed, Probe, Clock);
            for (int Index = 0; Index < EffectZones.Length; Index++) {
                EffectZoneState Zone = EffectZones[Index];
                bool Enabled = Zone.Root && Zone.Root.activeInHierarchy;
                bool Active = Zone.SetActive(
                    IsCurrent && Observed && Enabled && JalletixZoneMath.Contains(
                        Zone.Root.transform,
                        Zone.Volume,
                        Probe),
                    Now,
                    Clock);
                if (Active && Zone.HasEffects) {
                    HadEffects = true;
                }
                if (Zone.OccupancyKey >= 0 && IsCurrent && LocalCharacter &&
                    Enabled && (UseProbeForLocal ? Zone.Active :
                        JalletixZoneMath.Contains(
                            Zone.Root.transform,
                            Zone.Volume,
                            LocalProbe))) {
                    // Several zones with the same hook each add one. For example, the local
                    // character inside two zones hooked "a" gives a count of 2 for "a".
                    NextOccupancyCounts[Zone.OccupancyKey]++;
                }
            }
            if (HasZones) {
                CommitOccupancy();
                // After occupancy is published, the code checks again whether the biome is still
                // current and the slot is not released. If either check fails, resolvers and
                // presentation are not ticked. Without hooked zones this check is skipped.
                if (!IsCurrent || Slot.Released) {
                    return;
                }
            }
            foreach (NativeResolverState Resolver in NativeResolvers) {
                if (Resolver.Update(Now, Clock)) {
                    HadEffects = true;
                }
            }
            // Visuals are reapplied whenever any active zone has effects or any resolver reports a
            // change. This can happen on every call while such a zone stays active.
            if (HadEffects) {
                RefreshVisuals();
            }
            TickPresentation(Now, Clock);
        }

        /// <summary>
        /// The zone fog request is the largest coverage among zones. For example, 0.2 and 0.7 give
        /// 0.7, and no zones give 0. Effects update before visuals tick, so an effect change
        /// reapplies visuals first. Emitters are told whether the biome is current, and every
        /// published flow is ticked.
        /// </summary>
        internal void TickPresentation(float Now, double Clock) {
            float RequestedZoneFog = 0f;
            foreach (EffectZoneState Zone in EffectZones) {
                Zone.TickEnvironment(Clock);
                RequestedZoneFog = Math.Max(
                    RequestedZoneFog,
                    Zone.EnvironmentalFogCoverage);
            }
            VisualEnvironment.SetZoneEnvironmentFog(RequestedZoneFog);
            VisualEnvironment.TickEnvironment(Clock);
            bool Changed = false;
            foreach (EffectState Effect in Effects) {
                if (Effect.Update(Now, Clock)) {
                    Changed = true;
                }
            }
            foreach (SoundEmitterState Emitter in SoundEmitters) {
                Emitter.Update(IsCurrent, Clock);
            }
            if (Changed) {
                RefreshVisuals();
            }
            foreach (VisualState Visual in Visuals) {
                Visual.Tick(Clock);
            }
            foreach (StingerState Stinger in Stingers) {
                Stinger.Tick(Clock);
            }
            foreach (var Flow in FlowPublications) {
                Flow.Runtime.Tick(Clock);
            }
        }

        /// <summary>
        /// Flows with no presentation start for their target and generation are skipped. The native
        /// source command lookup result is not checked, and Source is passed either way. The target
        /// index is shifted by one, so a fixed flow's -1 becomes 0 and target 4 becomes 5.
        /// </summary>
        internal void AdoptFlowPublications(double Clock) {
            foreach (var Flow in FlowPublications) {
                if (!Run.HookedGeneration.TryGetFlowPresentationStart(
                        Slot.Occurrence,
                        Flow.TargetIndex,
                        Flow.Generation,
                        out HookedPropGeneration.FlowPresentationStart Started)) {
                    continue;
                }
                Run.HookedGeneration.TryGetNativeSourceCommand(
                    Slot.Occurrence,
                    Flow.SourceTargetIndex,
                    out HookedPropGeneration.NativeSourceCommand Source);
                Flow.Runtime.AdoptPublication(
                    Started,
                    Source,
                    Flow.TargetIndex + 1,
                    Clock);
            }
        }

        /// <summary>
        /// Nothing is adopted for a released slot. Each contract index gets at most one lookup, and
        /// a command that is found is applied to every zone bound to that index.
        /// </summary>
        internal void AdoptFogCommands(double Clock) {
            if (Slot.Released) {
                return;
            }
            foreach (KeyValuePair<int, List<FogZoneState>> Source in FogCommandSources) {
                if (!Run.HookedGeneration.TryGetFogCommand(
                        Slot.Occurrence,
                        Source.Key,
                        out HookedPropGeneration.FogCommand Command)) {
                    continue;
                }
                foreach (FogZoneState Zone in Source.Value) {
                    Zone.Adopt(
                        Command.Target,
                        Command.StartCoverage,
                        Command.StartClock,
                        Command.CoverDelaySeconds,
                        Command.Revision,
                        Clock);
                }
            }
        }

        /// <summary>
        /// Groups FogSources by contract index. For example, [(A,0),(B,2),(C,0)] becomes {0: [A,
        /// C], 2: [B]}.
        /// </summary>
        private void BindFogCommandSources() {
            FogCommandSources.Clear();
            foreach ((FogZoneState Zone, int ContractIndex) in FogSources) {
                if (!FogCommandSources.TryGetValue(
                        ContractIndex,
                        out List<FogZoneState> Zones)) {
                    FogCommandSources.Add(ContractIndex, Zones = new List<FogZoneState>());
                }
                Zones.Add(Zone);
            }
        }

        /// <summary>
        /// HookedGeneration is called only when the biome has fog zone contracts or the occurrence
        /// has hooked targets. Otherwise the call is skipped, including the empty list sent by
        /// Restore and by released slots.
        /// </summary>
        private void PublishGeneratedZones(
            IReadOnlyList<(EffectZoneAuthoringContract Contract, ResolvedEffectZone Resolved)> Zones) {
            if (Contract.FogZoneContracts.Count != 0 ||
                Slot.Occurrence.HookedTargets.Length != 0) {
                Run.HookedGeneration.ReplaceGeneratedZones(Slot.Occurrence, Zones);
            }
        }

        /// <summary>
        /// Returns 0 when the biome is not current or the hook is not in the table. The binary
        /// search depends on the table's ordinal ordering.
        /// </summary>
        internal int GetOccupiedEffectZoneCount(string Hook) {
            if (!IsCurrent) {
                return 0;
            }
            int Index = Array.BinarySearch(
                OccupancyHooks,
                Hook,
                StringComparer.Ordinal);
            return Index >= 0 ? OccupancyCounts[Index] : 0;
        }

        /// <summary>
        /// With no hooks there is nothing to publish. Otherwise every pending count becomes zero
        /// and only hooks that were non-zero are published.
        /// </summary>
        private void CommitZeroOccupancy() {
            if (OccupancyHooks.Length == 0) {
                return;
            }
            Array.Clear(NextOccupancyCounts, 0, NextOccupancyCounts.Length);
            CommitOccupancy();
        }

        /// <summary>
        /// Swaps the buffers instead of copying them, then publishes only the hooks whose count
        /// changed. For example, previous [1,0] and new [1,2] publish only the second hook with
        /// count 2.
        /// </summary>
        private void CommitOccupancy() {
            int[] Previous = OccupancyCounts;
            OccupancyCounts = NextOccupancyCounts;
            NextOccupancyCounts = Previous;
            for (int Index = 0; Index < OccupancyHooks.Length; Index++) {
                if (OccupancyCounts[Index] != NextOccupancyCounts[Index]) {
                    AuthoringRuntime.PublishEffectZoneOccupancy(
                        Id,
                        OccupancyHooks[Index],
                        OccupancyCounts[Index]);
                }
            }
        }

        /// <summary>
        /// A visual with a negative EffectIndex is not tied to an effect. A visual whose index is
        /// past the end of Effects counts as inactive, which can happen once generated effects have
        /// been removed. A visual is shown only if the biome is current, its effect is playing and
        /// it is requested.
        /// </summary>
        internal void RefreshVisuals() {
            foreach (VisualState Visual in Visuals) {
                bool EffectActive = Visual.EffectIndex < 0 ||
                    Visual.EffectIndex < Effects.Length &&
                    Effects[Visual.EffectIndex].IsPlaying;
                Visual.Apply(
                    IsCurrent && EffectActive && Visual.Requested,
                    PresentationClock);
            }
        }

        /// <summary>
        /// Returns null when there are no effect sounds. Otherwise the sounds are cycled in order.
        /// For example, with 3 sounds, successive calls return sounds 0, 1, 2 and then 0 again.
        /// </summary>
        internal AudioClip NextEffectSound() {
            if (Contract.EffectSounds.Count == 0) {
                return null;
            }
            return Contract.EffectSounds[
                EffectSoundIndex++ % Contract.EffectSounds.Count];
        }

        /// <summary>
        /// Full teardown of the occurrence. IsCurrent is cleared and the fog bindings are emptied
        /// first, then every owner is released with failures captured. Flows are stopped and
        /// cleared, so later ticks and adoptions see nothing. Failures are rethrown using the
        /// one-or-many rule.
        /// </summary>
        internal void Restore() {
            IsCurrent = false;
            FogSources = Array.Empty<(FogZoneState Zone, int ContractIndex)>();
            FogCommandSources.Clear();
            List<Exception> Failures = null;
            // Release native owners while their generated controls still publish.
            CleanupOperations.Capture(
                ref Failures,
                () => PublishGeneratedZones(
                    Array.Empty<(EffectZoneAuthoringContract, ResolvedEffectZone)>()));
            CleanupOperations.Capture(
                ref Failures,
                CommitZeroOccupancy);
            // Climb surfaces and the visual environment are released before flows and native
            // resolvers are stopped.
            CleanupOperations.Capture(ref Failures, ClimbSurfaces.Deactivate);
            CleanupOperations.Capture(ref Failures, VisualEnvironment.Release);
            foreach (NativeFlowRuntime Flow in GeneratedFlows) {
                CleanupOperations.Capture(ref Failures, Flow.Stop);
            }
            foreach (NativeFlowRuntime Flow in FixedFlows) {
                CleanupOperations.Capture(ref Failures, Flow.Stop);
            }
            GeneratedFlows = Array.Empty<NativeFlowRuntime>();
            FixedFlows = Array.Empty<NativeFlowRuntime>();
            FlowPublications = Array.Empty<(NativeFlowRuntime, int, int, int)>();
            // Silence native communication sources before their mutators become
            // eligible to write the shared resources they own.
            for (int Index = NativeResolvers.Length - 1; Index >= 0; Index--) {
                CleanupOperations.Capture(
                    ref Failures,
                    NativeResolvers[Index].Restore);
            }
            // Each zone is forced inactive with zero time and clock and its environment is
            // stopped, as two separately captured steps.
            for (int Index = EffectZones.Length - 1; Index >= 0; Index--) {
                EffectZoneState Zone = EffectZones[Index];
                CleanupOperations.Capture(
                    ref Failures,
                    () => Zone.SetActive(false, 0f, 0d));
                CleanupOperations.Capture(ref Failures, Zone.StopEnvironment);
            }
            foreach (VisualState Visual in Visuals) {
                CleanupOperations.Capture(ref Failures, Visual.Restore);
            }
            foreach (EffectState Effect in Effects) {
                CleanupOperations.Capture(ref Failures, Effect.Restore);
            }
            foreach (SoundEmitterState Emitter in SoundEmitters) {
                CleanupOperations.Capture(ref Failures, Emitter.Restore);
            }
            foreach (StingerState Stinger in Stingers) {
                CleanupOperations.Capture(ref Failures, Stinger.Restore);
            }
            if (Failures != null && Failures.Count == 1) {
                ExceptionPropagation.Throw(Failures[0]);
            }
            if (Failures != null && Failures.Count > 1) {
                throw new AggregateException(
                    "Biome authoring occurrence cleanup failed.",
                    Failures);
            }
        }

        /// <summary>
        /// Tears down the generated entries in reverse, then cuts each array back to its stable
        /// prefix. Unlike the other teardown paths, failures here are not collected, so the first
        /// exception stops the removal and propagates. Arrays already at their stable length are
        /// kept as they are.
        /// </summary>
        private void RemoveGeneratedPresentation() {
            for (int ZoneIndex = EffectZones.Length - 1;
                ZoneIndex >= StableEffectZoneCount;
                ZoneIndex--) {
                EffectZones[ZoneIndex].SetActive(false, 0f, 0d);
                EffectZones[ZoneIndex].StopEnvironment();
            }
            for (int VisualIndex = Visuals.Length - 1;
                VisualIndex >= StableVisualCount;
                VisualIndex--) {
                Visuals[VisualIndex].Restore();
            }
            for (int EffectIndex = Effects.Length - 1;
                EffectIndex >= StableEffectCount;
                EffectIndex--) {
                Effects[EffectIndex].Restore();
            }
            for (int EmitterIndex = SoundEmitters.Length - 1;
                EmitterIndex >= StableSoundEmitterCount;
                EmitterIndex--) {
                SoundEmitters[EmitterIndex].Restore();
            }
            if (EffectZones.Length != StableEffectZoneCount) {
                EffectZoneState[] Stable =
                    new EffectZoneState[StableEffectZoneCount];
                Array.Copy(EffectZones, Stable, Stable.Length);
                EffectZones = Stable;
            }
            if (Visuals.Length != StableVisualCount) {
                VisualState[] Stable = new VisualState[StableVisualCount];
                Array.Copy(Visuals, Stable, Stable.Length);
                Visuals = Stable;
            }
            if (Effects.Length != StableEffectCount) {
                EffectState[] Stable = new EffectState[StableEffectCount];
                Array.Copy(Effects, Stable, Stable.Length);
                Effects = Stable;
            }
            if (SoundEmitters.Length != StableSoundEmitterCount) {
                SoundEmitterState[] Stable =
                    new SoundEmitterState[StableSoundEmitterCount];
                Array.Copy(SoundEmitters, Stable, Stable.Length);
                SoundEmitters = Stable;
            }
        }
    }
}
