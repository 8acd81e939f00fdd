/*
 * Chooses one storm per frame for the observed character across all live map slots, and drives
 * fog, wind shader globals, day-night wind factors and storm audio from that storm alone.
 * BindEnvironment scans slot containers into cached inventories. SelectStorm and PublishStorm read
 * the merged lists, and Harmony patches on FogConfig, StormVisual and the wind components route
 * their work through that choice. Fog ownership lives in static fields that CaptureWeather,
 * CommitWeather and RollbackWeather snapshot and restore. The instance members hold per-run state,
 * while the static members always act on Map.CurrentRun's weather state.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

sealed class WeatherProjection {
    internal static readonly int GlobalWind = Shader.PropertyToID("GlobalWind");
    private static readonly int WeatherBlend = Shader.PropertyToID("_WeatherBlend");

    /// <summary>
    /// ReusableOriginal is true for storms captured from a non-clone slot. ClearEnvironment uses it
    /// to give those visuals back their pre-quiesce enabled state.
    /// </summary>
    internal readonly struct StormEntry {
        internal StormEntry(StormVisual Visual, WindChillZone Zone, bool ReusableOriginal) {
            this.Visual = Visual; this.Zone = Zone; this.ReusableOriginal = ReusableOriginal;
        }
        internal StormVisual Visual { get; }
        internal WindChillZone Zone { get; }
        internal bool ReusableOriginal { get; }
    }
    /// <summary>
    /// Cached per container instance ID so a later BindEnvironment can reuse the scan. Each wind
    /// component is paired with the RootsWind nearest to it inside the same container.
    /// </summary>
    internal sealed class EnvironmentInventory {
        internal EnvironmentInventory(Transform Container, StormEntry[] Storms, (DisableIfWindActive Component, RootsWind Owner)[] DisabledWindOwners, (WindAffectedStatusEmitter Component, RootsWind Owner)[] WindEmitterOwners) {
            this.Container = Container; this.Storms = Storms; this.DisabledWindOwners = DisabledWindOwners; this.WindEmitterOwners = WindEmitterOwners;
        }
        internal Transform Container { get; }
        internal StormEntry[] Storms { get; }
        internal (DisableIfWindActive Component, RootsWind Owner)[] DisabledWindOwners { get; }
        internal (WindAffectedStatusEmitter Component, RootsWind Owner)[] WindEmitterOwners { get; }
    }
    /// <summary>
    /// StormFrame and SelectedStorm cache SelectStorm's result for one frame, and -1 means not
    /// computed or no storm. QuiescedStorms maps each visual to its enabled flag from before the
    /// first Quiesce.
    /// </summary>
    internal sealed class WeatherState {
        internal StormEntry[] Storms = Array.Empty<StormEntry>();
        internal int StormFrame = -1;
        internal int SelectedStorm = -1;
        internal readonly Dictionary<int, EnvironmentInventory> Environments = new();
        internal readonly Dictionary<DisableIfWindActive, RootsWind> DisabledWindOwners = new();
        internal readonly Dictionary<WindAffectedStatusEmitter, RootsWind> WindEmitterOwners = new();
        internal readonly Dictionary<StormVisual, bool> QuiescedStorms = new();
        internal void Clear() {
            Storms = Array.Empty<StormEntry>(); StormFrame = -1; SelectedStorm = -1;
            Environments.Clear(); DisabledWindOwners.Clear(); WindEmitterOwners.Clear(); QuiescedStorms.Clear();
        }
    }
    internal WeatherState State { get; } = new();
    internal void Release() => State.Clear();
    /// <summary>
    /// Restores fog ownership before touching visuals. A visual is recorded only the first time, so
    /// a second Quiesce cannot replace its true enabled flag with the false written below.
    /// </summary>
    internal void Quiesce() {
        RestoreWeatherProjection();
        foreach (StormEntry StormEntry in State.Storms) {
            StormVisual Visual = StormEntry.Visual; if (!Visual || State.QuiescedStorms.ContainsKey(Visual)) continue;
            State.QuiescedStorms.Add(Visual, Visual.enabled); QuiesceVisual(Visual);
        }
        ClearStormGlobals();
        // Disables every recorded visual, including those recorded by earlier calls.
        foreach (StormVisual Visual in State.QuiescedStorms.Keys) if (Visual) Visual.enabled = false;
    }
    /// <summary>
    /// Restoration must happen before State.Clear, because Clear empties QuiescedStorms. Storms
    /// from clone slots are not re-enabled.
    /// </summary>
    internal void ClearEnvironment(bool RestoreReusableOriginals) {
        if (RestoreReusableOriginals) foreach (StormEntry StormEntry in State.Storms)
            if (StormEntry.ReusableOriginal && StormEntry.Visual && State.QuiescedStorms.TryGetValue(StormEntry.Visual, out bool Enabled)) StormEntry.Visual.enabled = Enabled;
        State.Clear(); ClearStormGlobals();
    }
    /// <summary>
    /// Stops and clears every particle system and hides the quad, without changing the component's
    /// own enabled flag.
    /// </summary>
    private static void QuiesceVisual(StormVisual Visual) {
        Visual.observedPlayerInWindZone = false;
        foreach (ParticleSystem P in Visual.part) if (P) P.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        if (Visual.quadRend) Visual.quadRend.enabled = false;
    }
    private static void ClearStormGlobals() {
        Shader.SetGlobalFloat(GlobalWind, 0f);
        DayNightManager Day = DayNightManager.instance;
        if (!Day) return;
        Day.rainstormWindFactor = 0f; Day.snowstormWindFactor = 0f;
    }

    /// <summary>
    /// Dereferences Map.CurrentRun directly, so every static member that uses it needs a current
    /// run.
    /// </summary>
    private static WeatherState Weather => Map.CurrentRun.Weather.State;
    /// <summary>
    /// Rebuilds the merged storm list and both owner maps from the unreleased slots. Cached
    /// inventories are reused, and only unknown containers are scanned.
    /// </summary>
    internal static void BindEnvironment() {
        List<StormEntry> Storms = new();
        HashSet<int> SeenStorms = new(), SeenContainers = new();
        Weather.DisabledWindOwners.Clear(); Weather.WindEmitterOwners.Clear();
        foreach (MapSlot Slot in Map.Slots) {
            if (Slot.Released) continue;
            Transform Root = Slot.Container;
            if (!Root) continue;
            int Id = Root.GetInstanceID();
            // Several slots can share one container, and each container is processed once per
            // bind.
            if (!SeenContainers.Add(Id)) continue;
            bool Known = Weather.Environments.TryGetValue(Id, out EnvironmentInventory Inventory);
            // An instance ID can be reused by a new object after the old one is destroyed. A
            // different Transform under the same ID therefore invalidates the cache entry.
            if (Known && !ReferenceEquals(Inventory.Container, Root)) { Weather.Environments.Remove(Id); Known = false; }
            if (!Known) {
                // A deferred slot whose occurrence is not ready is skipped without caching. The
                // next bind retries it.
                if (Map.CurrentRun.IsDeferredSlot(Slot.Index) && !LazyEnvironmentReady(Slot.Occurrence)) continue;
                Inventory = CaptureEnvironment(Root, !Slot.IsClone);
                Weather.Environments[Id] = Inventory;
            }
            foreach (StormEntry Storm in Inventory.Storms)
                if (Storm.Visual && SeenStorms.Add(Storm.Visual.GetInstanceID())) Storms.Add(Storm);
            foreach ((DisableIfWindActive Component, RootsWind Owner) in Inventory.DisabledWindOwners)
                if (Component && Owner) Weather.DisabledWindOwners[Component] = Owner;
            foreach ((WindAffectedStatusEmitter Component, RootsWind Owner) in Inventory.WindEmitterOwners)
                if (Component && Owner) Weather.WindEmitterOwners[Component] = Owner;
        }
        // Drops cached inventories whose container was not seen in this bind or has been
        // destroyed.
        List<int> StaleEnvironments = null;
        foreach (KeyValuePair<int, EnvironmentInventory> Pair in Weather.Environments)
            if (!SeenContainers.Contains(Pair.Key) || !Pair.Value.Container)
                (StaleEnvironments ??= new List<int>()).Add(Pair.Key);
        if (StaleEnvironments != null) foreach (int Key in StaleEnvironments) Weather.Environments.Remove(Key);
        // Resetting the frame stamp forces SelectStorm to recompute against the new list.
        Weather.Storms = Storms.ToArray(); Weather.StormFrame = -1; Weather.SelectedStorm = -1;
    }
    /// <summary>
    /// Forces a rescan of one occurrence's container. It throws if the cache holds a different
    /// Transform under the same ID.
    /// </summary>
    internal static void InvalidateEnvironment(FeatureOccurrence Occurrence) {
        int Id = Occurrence.Container.GetInstanceID();
        if (Weather.Environments.TryGetValue(Id, out EnvironmentInventory Existing) && !ReferenceEquals(Existing.Container, Occurrence.Container))
            throw new InvalidOperationException("A weather occurrence changed its captured container.");
        Weather.Environments.Remove(Id); BindEnvironment();
    }
    /// <summary>
    /// Ready only when every slot reports FeaturesReady and at least one root is active in the
    /// hierarchy. An occurrence with no roots is never ready.
    /// </summary>
    private static bool LazyEnvironmentReady(FeatureOccurrence Occurrence) {
        foreach (MapSlot Slot in Occurrence.Slots) if (!Slot.FeaturesReady) return false;
        foreach (Transform Root in Occurrence.Roots)
            if (Root && Root.gameObject.activeInHierarchy) return true;
        return false;
    }
    private static EnvironmentInventory CaptureEnvironment(Transform Root, bool ReusableOriginal) {
        List<StormEntry> Storms = new();
        // Includes inactive children. A visual with no zone of its own and no WindChillZone parent
        // is dropped.
        foreach (StormVisual Visual in Root.GetComponentsInChildren<StormVisual>(true)) {
            if (!Visual) continue;
            WindChillZone Zone = Visual.zone ? Visual.zone : Visual.GetComponentInParent<WindChillZone>(true);
            if (Zone) Storms.Add(new StormEntry(Visual, Zone, ReusableOriginal));
        }
        RootsWind[] Roots = Root.GetComponentsInChildren<RootsWind>(true);
        // Without any RootsWind there is no owner to assign, which also keeps Closest from
        // indexing an empty list.
        if (Roots.Length == 0) return new EnvironmentInventory(Root, Storms.ToArray(), Array.Empty<(DisableIfWindActive, RootsWind)>(), Array.Empty<(WindAffectedStatusEmitter, RootsWind)>());
        List<(DisableIfWindActive Component, RootsWind Owner)> Disabled = new();
        foreach (DisableIfWindActive Component in Root.GetComponentsInChildren<DisableIfWindActive>(true))
            if (Component) Disabled.Add((Component, Closest(Component.transform, Roots)));
        List<(WindAffectedStatusEmitter Component, RootsWind Owner)> Emitters = new();
        foreach (WindAffectedStatusEmitter Component in Root.GetComponentsInChildren<WindAffectedStatusEmitter>(true))
            if (Component) Emitters.Add((Component, Closest(Component.transform, Roots)));
        return new EnvironmentInventory(Root, Storms.ToArray(), Disabled.ToArray(), Emitters.ToArray());
    }
    /// <summary>
    /// Compares squared distances, and on a tie the earlier root wins. For example, roots 3 and 2
    /// units away give 9 and 4, so the second is chosen.
    /// </summary>
    private static RootsWind Closest(Transform Value, IReadOnlyList<RootsWind> Roots) {
        RootsWind Best = Roots[0];
        float Distance = (Best.transform.position - Value.position).sqrMagnitude;
        for (int I = 1; I < Roots.Count; I++) {
            float Candidate = (Roots[I].transform.position - Value.position).sqrMagnitude;
            if (Candidate < Distance) { Best = Roots[I]; Distance = Candidate; }
        }
        return Best;
    }
    /// <summary>
    /// A storm counts only while both its visual and its zone exist and are active and enabled.
    /// </summary>
    private static bool ValidStorm(int Index) => Index >= 0 && Index < Weather.Storms.Length &&
        Weather.Storms[Index].Visual && Weather.Storms[Index].Visual.isActiveAndEnabled &&
        Weather.Storms[Index].Zone && Weather.Storms[Index].Zone.isActiveAndEnabled;
    /// <summary>
    /// Among valid storms whose zone bounds contain the observed character's center, a wind-active
    /// zone beats an inactive one. Between zones of equal activity, the nearer bounds center wins.
    /// For example, inactive A at squared distance 1 and active B at 25: when B is reached,
    /// (!Active || true) and (false != true) both hold, so B replaces A. An inactive storm after an
    /// active best fails the first test.
    /// </summary>
    internal static StormVisual SelectStorm() {
        if (!Map.HasPublishedLayout) return null;
        // A repeat call in the same frame revalidates the cached index, because the storm may have
        // been disabled since.
        if (Weather.StormFrame == Time.frameCount) return ValidStorm(Weather.SelectedStorm) ? Weather.Storms[Weather.SelectedStorm].Visual : null;
        Weather.StormFrame = Time.frameCount;
        Character Observed = Character.observedCharacter;
        int Found = -1; bool Active = false; float BestDistance = float.PositiveInfinity;
        if (Observed) {
            Vector3 CenterPos = Observed.Center;
            for (int I = 0; I < Weather.Storms.Length; I++) {
                if (!ValidStorm(I)) continue;
                Bounds Bounds = Weather.Storms[I].Zone.windZoneBounds;
                if (!Bounds.Contains(CenterPos)) continue;
                bool CandidateActive = Weather.Storms[I].Zone.windActive;
                float Distance = (Bounds.center - CenterPos).sqrMagnitude;
                if (Found < 0 || ((!Active || CandidateActive) && (Active != CandidateActive || Distance < BestDistance))) {
                    Found = I; Active = CandidateActive; BestDistance = Distance;
                }
            }
        }
        // Without an observed character the previous choice is kept while it stays valid.
        if (Observed) Weather.SelectedStorm = Found;
        else if (!ValidStorm(Weather.SelectedStorm)) Weather.SelectedStorm = -1;
        return Weather.SelectedStorm >= 0 ? Weather.Storms[Weather.SelectedStorm].Visual : null;
    }
    /// <summary>
    /// While a layout is published, only the fog of the selected storm may apply, and it is
    /// recorded as OwnedFog. With no storm selected, FogFor returns null, so every SetFog is
    /// skipped.
    /// </summary>
    [HarmonyPatch(typeof(FogConfig), nameof(FogConfig.SetFog))]
    private static class FogConfigSetPatch {
        [HarmonyPrefix]
        private static bool Prefix(FogConfig __instance) {
            // With no published layout, ownership is dropped without clearing globals, and the
            // original SetFog runs.
            if (!Map.HasPublishedLayout) { OwnedFog = null; return true; }
            StormVisual Visual = SelectStorm();
            if (FogFor(Visual) != __instance) return false;
            OwnedFog = __instance; return true;
        }
    }
    /// <summary>
    /// Once the layout is unpublished, the first FogConfig update clears any fog this class still
    /// owns.
    /// </summary>
    [HarmonyPatch(typeof(FogConfig), "Update")]
    private static class FogConfigUpdatePatch {
        [HarmonyPrefix]
        private static void Prefix() {
            if (Map.HasPublishedLayout || OwnedFog is null) return;
            RestoreWeatherProjection();
        }
    }
    /// <summary>
    /// Without an observed character, the original LateUpdate is skipped and the storm is silenced.
    /// With a character, the postfix republishes after each visual's update, so the selected
    /// storm's values are the ones left in place.
    /// </summary>
    [HarmonyPatch(typeof(StormVisual), nameof(StormVisual.LateUpdate))]
    private static class StormVisualUpdatePatch {
        [HarmonyPrefix]
        private static bool Prefix(StormVisual __instance) {
            if (Character.observedCharacter) return true;
            SuppressStormFog(__instance); QuiesceVisual(__instance); ClearStormGlobals();
            return false;
        }
        [HarmonyPostfix]
        private static void Postfix() { if (Character.observedCharacter) PublishStorm(); }
    }
    /// <summary>
    /// The frame stamp is reset so the disabled storm stops being the cached choice before
    /// republishing.
    /// </summary>
    [HarmonyPatch(typeof(StormVisual), "OnDisable")]
    private static class StormVisualDisablePatch {
        [HarmonyPostfix]
        private static void Postfix(StormVisual __instance) {
            if (!Map.HasPublishedLayout) return;
            __instance.observedPlayerInWindZone = false; SuppressStormFog(__instance);
            Weather.StormFrame = -1; PublishStorm();
        }
    }
    /// <summary>
    /// RootsWind.instance is pointed at this component's nearest owner for the duration of
    /// FixedUpdate. The finalizer puts the saved value back even when FixedUpdate throws, and
    /// returning the exception rethrows it.
    /// </summary>
    [HarmonyPatch(typeof(DisableIfWindActive), nameof(DisableIfWindActive.FixedUpdate))]
    private static class DisableIfWindActivePatch {
        [HarmonyPrefix]
        private static void Prefix(DisableIfWindActive __instance, out RootsWind __state) {
            __state = RootsWind.instance;
            if (Map.Active && Weather.DisabledWindOwners.TryGetValue(__instance, out RootsWind Owner) && Owner) RootsWind.instance = Owner;
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, RootsWind __state) { RootsWind.instance = __state; return __exception; }
    }
    /// <summary>
    /// Same temporary RootsWind.instance swap as above, using the emitter owner map.
    /// </summary>
    [HarmonyPatch(typeof(WindAffectedStatusEmitter), nameof(WindAffectedStatusEmitter.FixedUpdate))]
    private static class WindAffectedStatusEmitterPatch {
        [HarmonyPrefix]
        private static void Prefix(WindAffectedStatusEmitter __instance, out RootsWind __state) {
            __state = RootsWind.instance;
            if (Map.Active && Weather.WindEmitterOwners.TryGetValue(__instance, out RootsWind Owner) && Owner) RootsWind.instance = Owner;
        }
        [HarmonyFinalizer]
        private static Exception Finalizer(Exception __exception, RootsWind __state) { RootsWind.instance = __state; return __exception; }
    }
    /// <summary>
    /// Prefers the visual's own fogConfig, then the nearest FogConfig among its parents, including
    /// inactive ones.
    /// </summary>
    private static FogConfig FogFor(StormVisual Visual) {
        if (!Visual) return null;
        FogConfig Fog = Visual.fogConfig; return Fog ? Fog : Visual.GetComponentInParent<FogConfig>(true);
    }
    /// <summary>
    /// Acts only when this storm's fog is the active global fog, so another storm's fog is left
    /// alone.
    /// </summary>
    private static void SuppressStormFog(StormVisual Visual) {
        FogConfig Fog = FogFor(Visual);
        if (!Fog || FogConfig.currentFog != Fog) return;
        FogConfig.currentFog = null; OwnedFog = null; Shader.SetGlobalFloat(WeatherBlend, 0f);
    }
    // A scene change may destroy the owning visual while its fog remains global.
    private static FogConfig OwnedFog;
    /// <summary>
    /// Snapshot taken by CaptureWeather. It is cleared by CommitWeather, and RollbackWeather
    /// restores it and then clears it.
    /// </summary>
    private static FogConfig RollbackFog, RollbackOwnedFog;
    private static float RollbackWeatherBlend;
    private static bool RollbackWeatherCaptured;
    /// <summary>
    /// "is null" tests for no reference, while "!" also catches a destroyed fog. The global fog is
    /// cleared only when it is still the owned one or has been destroyed. If another fog has taken
    /// over, only ownership is dropped.
    /// </summary>
    private static void RestoreWeatherProjection() {
        if (OwnedFog is null) return;
        if (FogConfig.currentFog == OwnedFog || !FogConfig.currentFog) {
            FogConfig.currentFog = null; Shader.SetGlobalFloat(WeatherBlend, 0f);
        }
        OwnedFog = null;
    }
    /// <summary>
    /// With no visual, Type is -1 and matches no storm type, so every factor and GlobalWind become
    /// 0. Visual is only dereferenced on branches where Type matched, which means Visual exists.
    /// </summary>
    internal static void PublishStorm() {
        if (!Map.Active) return;
        StormVisual Visual = SelectStorm();
        StormVisual.StormType Type = Visual ? Visual.stormType : (StormVisual.StormType)(-1);
        if (DayNightManager.instance) {
            // Rain and tornado storms both feed the rainstorm wind factor.
            DayNightManager.instance.rainstormWindFactor = Type is StormVisual.StormType.Rain or StormVisual.StormType.Tornado ? Visual.windFactor : 0f;
            DayNightManager.instance.snowstormWindFactor = Type == StormVisual.StormType.Snow ? Visual.windFactor : 0f;
        }
        Shader.SetGlobalFloat(GlobalWind, Type == StormVisual.StormType.Tornado ? Visual.windIntensity : 0f);
        Character Character = Character.observedCharacter;
        if (!Character || !Visual) return;
        // Only the audio slot matching the storm type is updated, and the other slots keep their
        // previous visuals.
        StormAudio Audio = Character.refs.animations.stormAudio;
        if (!Audio) return;
        if (Type == StormVisual.StormType.Rain) Audio.rainVisual = Visual;
        else if (Type == StormVisual.StormType.Snow) Audio.stormVisual = Visual;
        else if (Type == StormVisual.StormType.Tornado) Audio.windVisual = Visual;
    }
    /// <summary>
    /// Snapshots the fog globals before a change. CommitWeather or RollbackWeather must follow.
    /// </summary>
    internal static void CaptureWeather() {
        // Immediate rollback restores the captured FogConfig even when it is Unity reference-null.
        RollbackFog = FogConfig.currentFog; RollbackOwnedFog = OwnedFog;
        RollbackWeatherBlend = Shader.GetGlobalFloat(WeatherBlend); RollbackWeatherCaptured = true;
    }
    /// <summary>
    /// Clears leftover owned fog when the new state has no published layout.
    /// </summary>
    internal static void BindWeather() { if (!Map.HasPublishedLayout) RestoreWeatherProjection(); }
    internal static void CommitWeather() { RollbackFog = null; RollbackOwnedFog = null; RollbackWeatherCaptured = false; }
    /// <summary>
    /// Clears owned fog first, then reapplies the snapshot if one was taken. Failures from both
    /// steps are combined. The finally block discards the snapshot, so a second rollback only
    /// performs the restore step.
    /// </summary>
    internal static void RollbackWeather() {
        Exception Failure = null;
        try { RestoreWeatherProjection(); } catch (Exception Error) { Failure = Error; }
        try {
            if (RollbackWeatherCaptured) {
                FogConfig.currentFog = RollbackFog; OwnedFog = RollbackOwnedFog;
                Shader.SetGlobalFloat(WeatherBlend, RollbackWeatherBlend);
            }
        } catch (Exception Error) {
            Failure = Failure == null ? Error : new AggregateException("Weather projection and snapshot rollback both failed.", Failure, Error);
        } finally { RollbackFog = null; RollbackOwnedFog = null; RollbackWeatherCaptured = false; }
        if (Failure != null) ExceptionPropagation.Throw(Failure);
    }
}
