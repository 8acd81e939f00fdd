/*
 * Moves the native special-day zones of placed map content so their bounds follow each slot's
 * placement frame, and publishes them in the SpecialDayManager's zone list in place of the zones
 * it held natively. It also runs per-slot adapter zones whose sky, lens-flare, shader and fog
 * effects are blended by a coverage value. Refresh builds the desired zone list, projects bounds
 * and merges the result into manager.zones. ReleaseProjection undoes all of this. Harmony patches
 * unwind adapter effects before each manager Update and compose them again after it. Zone
 * lifecycle callbacks trigger a Refresh unless SuppressLifecycle is set. Capture, Commit and
 * Rollback wrap a change in a transaction that records special-light states and can restore them.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class SpecialDayProjection
    {
        /// <summary>
        /// Zones the manager held before projection, captured from its list or from the scene.
        /// Merge removes them from the published list, unless they are also desired.
        /// </summary>
        private static SpecialDayZone[] NativeZones = Array.Empty<SpecialDayZone>();
        /// <summary>
        /// The zone list published by the last Refresh. The next Refresh compares against it to
        /// find stale entries, which it removes and whose lights it switches off.
        /// </summary>
        private static SpecialDayZone[] ProjectedZones = Array.Empty<SpecialDayZone>();

        /// <summary>
        /// Authored bounds for every zone ever projected or natively captured. The entry for a zone
        /// is kept from the first time it is seen, so repeated captures never adopt projected
        /// bounds as authored.
        /// </summary>
        private static Dictionary<SpecialDayZone, ZoneBounds> BoundsByZone = new();
        /// <summary>
        /// Special-light enabled states recorded by CaptureRollbackLights. They are only meaningful
        /// while TransactionCaptured is true.
        /// </summary>
        private static readonly Dictionary<SpecialDayZone, bool> RollbackLights = new();
        /// <summary>
        /// Kept sorted by slot index, so fog ties and restore order are stable.
        /// </summary>
        private static List<AdapterContribution> Contributions = new();
        /// <summary>
        /// The ambience instance whose maxFog was last written by ComposeEnvironmentalFog. The fog
        /// is only restored while it is still the current instance.
        /// </summary>
        private static AmbienceManager EnvironmentFogOwner;
        private static float EnvironmentFogBaseline;
        private static float EnvironmentFogApplied;
        private static bool EnvironmentFogProjected;
        private static SpecialDayManager Owner;
        private static bool TransactionCaptured;
        /// <summary>
        /// Set around activation changes made here, so the zone lifecycle patches do not call
        /// Refresh in the middle of an operation.
        /// </summary>
        private static bool SuppressLifecycle;

        /// <summary>
        /// Undoes the composed fog, then each adapter's effects. Both only write back when the live
        /// value still equals what was applied, so changes made by anything else since then are
        /// left alone.
        /// </summary>
        private static void RestoreContributions()
        {
            if (EnvironmentFogProjected)
            {
                EnvironmentFogProjected = false;
                if (EnvironmentFogOwner && ReferenceEquals(EnvironmentFogOwner, AmbienceManager.instance) &&
                    EnvironmentFogOwner.maxFog.Equals(EnvironmentFogApplied))
                    EnvironmentFogOwner.maxFog = EnvironmentFogBaseline;
            }
            // The loop runs in reverse because adapters are composed in list order. Each adapter's
            // baseline is the state left by the adapters before it, so unwinding from last to
            // first ends at the state before any adapter ran.
            for (int index = Contributions.Count - 1; index >= 0; index--)
                Contributions[index].Restore();
        }

        /// <summary>
        /// Picks the fog-overriding contribution with the highest FogCoverage and blends maxFog
        /// toward its density. Example: baseline 100, density 20, coverage 0.5 gives 60.
        /// </summary>
        private static void ComposeEnvironmentalFog()
        {
            float appliedCoverage = 0f;
            NativeFogSource appliedSource = null;
            foreach (AdapterContribution contribution in Contributions)
            {
                NativeFogSource source = contribution.Fog;
                if (source is not { OverrideFog: true }) continue;
                // Only a strictly higher coverage replaces the current pick. A coverage of zero or
                // below is never chosen, and on a tie the earlier, lower slot index wins.
                if (contribution.FogCoverage <= appliedCoverage) continue;
                appliedCoverage = contribution.FogCoverage;
                appliedSource = contribution.Fog;
            }
            if (appliedSource is null)
            {
                // No active fog-bearing contribution remains. The Harmony rollback
                // (RestoreContributions) ran in the Prefix and already re-asserted
                // ambience.maxFog to the captured native value before the vanilla
                // update resolved. Clearing ownership allows later Ambience-route
                // pipeline changes to be observed by the next vanilla write.
                EnvironmentFogOwner = null;
                return;
            }
            EnvironmentFogOwner = AmbienceManager.instance;
            // The baseline is read after the native Update has written its own fog value, so the
            // blend starts from that value.
            EnvironmentFogBaseline = EnvironmentFogOwner.maxFog;
            EnvironmentFogApplied = Mathf.Lerp(EnvironmentFogBaseline,
                appliedSource.FogDensity, appliedCoverage);
            EnvironmentFogOwner.maxFog = EnvironmentFogApplied;
            EnvironmentFogProjected = true;
        }

        /// <summary>
        /// Starts a transaction. Light states are recorded even when no manager exists, so a later
        /// Rollback can still restore them.
        /// </summary>
        internal static void Capture()
        {
            CaptureRollbackLights();
            SpecialDayManager manager = Owner ? Owner :
                UnityEngine.Object.FindAnyObjectByType<SpecialDayManager>();
            if (manager) Capture(manager);
        }

        /// <summary>
        /// Binding a different manager first releases the projection held on the old one, so no
        /// state carries over between managers.
        /// </summary>
        private static void Capture(SpecialDayManager Manager)
        {
            if (Owner == Manager) return;
            if (Owner is not null) ReleaseProjection();
            Owner = Manager;
            CaptureNativeZones(Manager);
        }

        /// <summary>
        /// Uses a copy of the manager's list, so later assignments to manager.zones cannot change
        /// this snapshot. When the list is empty, it falls back to the active zones in the scene.
        /// </summary>
        private static void CaptureNativeZones(SpecialDayManager Manager)
        {
            SpecialDayZone[] nativeZones = Manager.zones is { Length: > 0 }
                ? (SpecialDayZone[])Manager.zones.Clone()
                : UnityEngine.Object.FindObjectsByType<SpecialDayZone>(
                    FindObjectsInactive.Exclude, FindObjectsSortMode.None);
            SpecialDayZone defaultZone = Manager.defaultZone;
            // The default zone is appended when it is missing, so it also counts as native and is
            // displaced and restored along with the others.
            if (defaultZone && !ContainsInstance(nativeZones, defaultZone.GetInstanceID()))
            {
                Array.Resize(ref nativeZones, nativeZones.Length + 1);
                nativeZones[^1] = defaultZone;
            }

            NativeZones = nativeZones;
            foreach (SpecialDayZone zone in NativeZones)
                if (zone && !BoundsByZone.ContainsKey(zone))
                    BoundsByZone.Add(zone, new ZoneBounds(zone));
        }

        private static void CaptureRollbackLights()
        {
            RollbackLights.Clear();
            // Inactive zones are included so that lights under deactivated content are also
            // restored by Rollback.
            foreach (SpecialDayZone zone in UnityEngine.Object.FindObjectsByType<SpecialDayZone>(
                         FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (zone && zone.specialLight)
                    RollbackLights[zone] = zone.specialLight.enabled;
            TransactionCaptured = true;
        }

        /// <summary>
        /// Accepts the transaction by dropping the recorded light states.
        /// </summary>
        internal static void Commit()
        {
            RollbackLights.Clear();
            TransactionCaptured = false;
        }

        internal static void Release()
        {
            ReleaseProjection();
        }

        /// <summary>
        /// Both steps are attempted even if the first one throws. Two failures are reported
        /// together as one AggregateException, and the recorded states are cleared in every case.
        /// </summary>
        internal static void Rollback()
        {
            Exception failure = null;
            try { ReleaseProjection(); }
            catch (Exception error) { failure = error; }
            try { RestoreRollbackLights(); }
            catch (Exception error) { failure = failure is null
                ? error : new AggregateException(
                    "Special-day projection and light rollback both failed.", failure, error); }
            finally
            {
                RollbackLights.Clear();
                TransactionCaptured = false;
            }

            if (failure is not null) ExceptionPropagation.Throw(failure);
        }

        private static void RestoreRollbackLights()
        {
            // Does nothing outside a transaction. Otherwise it continues past zones that fail and
            // rethrows the first failure once all of them have been tried.
            if (!TransactionCaptured) return;
            Exception failure = null;
            foreach (KeyValuePair<SpecialDayZone, bool> entry in RollbackLights)
            {
                try
                {
                    if (entry.Key && entry.Key.specialLight)
                        entry.Key.specialLight.enabled = entry.Value;
                }
                catch (Exception error) { failure ??= error; }
            }

            if (failure is not null) ExceptionPropagation.Throw(failure);
        }

        /// <summary>
        /// Projection runs only while a map layout is published; without one, the whole projection
        /// is released.
        /// </summary>
        internal static void Refresh()
        {
            SpecialDayManager manager = Owner ? Owner :
                UnityEngine.Object.FindAnyObjectByType<SpecialDayManager>();
            if (!manager) return;
            if (Owner != manager) Capture(manager);
            if (!Map.HasPublishedLayout)
            {
                ReleaseProjection();
                return;
            }

            SpecialDayZone[] projectedZones = BuildDesired();
            // A zone that was projected last time but is no longer desired has its special light
            // switched off here, because Merge only drops it from the list.
            foreach (SpecialDayZone stale in ProjectedZones)
                if (stale && !ContainsInstance(projectedZones, stale.GetInstanceID()) && stale.specialLight)
                    stale.specialLight.enabled = false;

            // Merge returns the existing array when it already ends with exactly the desired
            // zones. In that case the manager keeps the same list instance.
            manager.zones = Merge(manager.zones, ProjectedZones, NativeZones, projectedZones);
            ProjectedZones = projectedZones;
        }

        /// <summary>
        /// Builds the ordered list of zones to publish. The default zone comes first, then zones
        /// found under each slot's container and peak attachment, then adapter zones with positive
        /// coverage. Each zone instance appears only once.
        /// </summary>
        private static SpecialDayZone[] BuildDesired()
        {
            MapSlot[] slots = Map.Slots;
            List<SpecialDayZone> zones = new List<SpecialDayZone>();
            HashSet<int> seenRoots = new HashSet<int>();
            HashSet<int> seenZones = new HashSet<int>();
            SpecialDayZone defaultZone = Owner?.defaultZone;
            if (defaultZone && seenZones.Add(defaultZone.GetInstanceID())) zones.Add(defaultZone);
            Dictionary<Transform, PlacementFrame> peakFrames = new Dictionary<Transform, PlacementFrame>();
            // The peak attachment of each unreleased slot is mapped to its placed peak frame. A
            // zone under that attachment uses the peak frame instead of its slot's frame.
            foreach (MapSlot slot in slots)
                if (!slot.Released && slot.PeakAttachment)
                    peakFrames.Add(slot.PeakAttachment, PlacementPlan.PlacedPeakFrame(slot));

            // The peak authority is visually on top of its coaster. Project it first
            // so descendants of the coaster container cannot claim it as their owner.
            foreach (MapSlot slot in slots)
            {
                if (slot.Released) continue;
                Collect(slot.Container, slot.Frame);
                Transform peak = slot.PeakAttachment;
                // The peak is collected separately only when it sits outside the container.
                // Otherwise collecting the container already reaches it.
                if (peak && (!slot.Container || (peak != slot.Container && !peak.IsChildOf(slot.Container))))
                    Collect(peak, peakFrames[peak]);
            }

            // Adapter zones are global and are appended without bounds projection. A contribution
            // with zero coverage is left out of the list entirely.
            foreach (AdapterContribution contribution in Contributions)
                if (contribution.Coverage > 0f && Publishable(contribution.Zone) &&
                    seenZones.Add(contribution.Zone.GetInstanceID()))
                    zones.Add(contribution.Zone);
            return zones.ToArray();

            // Collects each publishable zone under Root once and projects its bounds. The frame
            // used comes from the nearest ancestor that is a peak attachment, or is Frame when
            // there is none.
            void Collect(Transform Root, PlacementFrame Frame)
            {
                // Roots are deduplicated by instance ID, so a root reached through two slots is
                // scanned only once.
                if (!Root || !Root.gameObject.activeInHierarchy || !seenRoots.Add(Root.GetInstanceID())) return;
                // Inactive children are returned here but filtered out by Publishable, so only
                // active, enabled zones are projected.
                foreach (SpecialDayZone zone in Root.GetComponentsInChildren<SpecialDayZone>(true))
                {
                    if (!Publishable(zone) || !seenZones.Add(zone.GetInstanceID())) continue;
                    PlacementFrame frame = Frame;
                    for (Transform current = zone.transform; current; current = current.parent)
                        if (peakFrames.TryGetValue(current, out PlacementFrame peakFrame))
                        {
                            frame = peakFrame;
                            break;
                        }
                    // A zone first seen here gets its bounds recorded before they are overwritten
                    // by the projection.
                    if (!BoundsByZone.TryGetValue(zone, out ZoneBounds bounds))
                    {
                        bounds = new ZoneBounds(zone);
                        BoundsByZone.Add(zone, bounds);
                    }
                    bounds.Project(zone, frame);
                    zones.Add(zone);
                }
            }
        }

        /// <summary>
        /// A zone counts as publishable when it is alive, enabled and active in the hierarchy.
        /// </summary>
        private static bool Publishable(SpecialDayZone Zone)
        {
            return Zone && Zone.enabled && Zone.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Keeps every publishable entry of Current that is not in Projected, Displaced or Desired,
        /// in its order, and appends Desired. Example: Current [A, N, P], Projected [P], Displaced
        /// [N], Desired [D, Q] gives [A, D, Q].
        /// </summary>
        private static SpecialDayZone[] Merge(SpecialDayZone[] Current,
            IReadOnlyList<SpecialDayZone> Projected, IReadOnlyList<SpecialDayZone> Displaced,
            IReadOnlyList<SpecialDayZone> Desired)
        {
            // When Current already has the merged shape, it is returned unchanged instead of a new
            // array.
            if (Matches(Current, Projected, Displaced, Desired)) return Current;
            int count = 0;
            foreach (SpecialDayZone zone in Current)
            {
                if (!Publishable(zone)) continue;
                int id = zone.GetInstanceID();
                if (ContainsInstance(Projected, id) || ContainsInstance(Displaced, id) ||
                    ContainsInstance(Desired, id)) continue;
                count++;
            }

            // Counting first lets the result be allocated once, sized to the kept entries plus
            // Desired.
            SpecialDayZone[] merged = new SpecialDayZone[count + Desired.Count];
            int index = 0;
            foreach (SpecialDayZone zone in Current)
            {
                if (!Publishable(zone)) continue;
                int id = zone.GetInstanceID();
                if (ContainsInstance(Projected, id) || ContainsInstance(Displaced, id) ||
                    ContainsInstance(Desired, id)) continue;
                merged[index++] = zone;
            }

            for (int Index = 0; Index < Desired.Count; Index++) merged[index++] = Desired[Index];
            return merged;
        }

        /// <summary>
        /// Returns true only when Current ends with Desired in the same order, by instance ID, and
        /// every entry before that suffix is a publishable zone this projection does not own.
        /// </summary>
        private static bool Matches(SpecialDayZone[] Current, IReadOnlyList<SpecialDayZone> Projected,
            IReadOnlyList<SpecialDayZone> Displaced, IReadOnlyList<SpecialDayZone> Desired)
        {
            // Ownership is by live instance ID, not by object reference. The suffix
            // length identifies this exact transaction's range.
            if (Current.Length < Desired.Count) return false;
            // The length of the prefix that must contain only zones this projection does not own.
            int base_ = Current.Length - Desired.Count;
            // The restored prefix and every already displaced entry must identify
            // as neither our current nor desired contribution. Otherwise PEAK's
            // freshly assigned zones can false-positive as an already-merged suffix.
            for (int Index = 0; Index < base_; Index++)
            {
                SpecialDayZone current = Current[Index];
                if (!Publishable(current)) return false;
                int id = current.GetInstanceID();
                if (ContainsInstance(Projected, id) || ContainsInstance(Displaced, id) ||
                    ContainsInstance(Desired, id)) return false;
            }
            for (int Index = 0; Index < Desired.Count; Index++)
            {
                SpecialDayZone current = Current[base_ + Index];
                // A null slot or any instance ID that does not match in the suffix makes Current
                // need a rebuild.
                if (current is null || current.GetInstanceID() != Desired[Index].GetInstanceID()) return false;
            }
            return true;
        }

        /// <summary>
        /// A linear search by instance ID. Null entries never match.
        /// </summary>
        private static bool ContainsInstance(IReadOnlyList<SpecialDayZone> Values, int TargetId)
        {
            for (int index = 0; index < Values.Count; index++)
            {
                SpecialDayZone value = Values[index];
                if (value is not null && value.GetInstanceID() == TargetId) return true;
            }

            return false;
        }

        /// <summary>
        /// Prepares the manager for a new layout. Adapter effects are unwound, the projection is
        /// rebuilt, blend state is zeroed, and the default zone is then updated once with zero
        /// blend.
        /// </summary>
        internal static void Reconcile()
        {
            // Retire effects asynchronously scheduled by the previous map's zone
            // before the first refresh so it cannot leak onto the next plot.
            RestoreContributions();
            Refresh();
            if (!Owner) return;
            // Resetting the stored blend factor together with the sun and sky blends makes the
            // following update start from no special-day blend.
            Owner.lastBlendFactor = 0f;
            ResetNativeBlends();
            // No player is entering an authored trigger at this stage. A zero-coverage
            // effective update therefore initializes its owner-limited environment to
            // native state without drawing or retaining an authored special-day area.
            Owner.UpdateSpecialDayZone(Owner.defaultZone, 0f);
        }

        /// <summary>
        /// Zeroes the day-night manager's special sun and sky blends when the manager exists.
        /// </summary>
        private static void ResetNativeBlends()
        {
            DayNightManager day = DayNightManager.instance;
            if (day)
            {
                day.specialDaySunBlend = 0f;
                day.specialDaySkyBlend = 0f;
            }
        }

        /// <summary>
        /// Snapshots the global float of every shader parameter used by publishable zones under
        /// Value. It then deactivates Value, writes the snapshots back, and refreshes once at the
        /// end.
        /// </summary>
        internal static void DeactivatePreservingGlobals(GameObject Value)
        {
            // Preserve shared-shader globals through the entire deactivation,
            // including native OnDisable callbacks. Nested zone OnDisable/OnEnable
            // refreshes are suppressed to avoid restoring the intermediate mapping
            // before the captured value is written.
            DayNightManager Day = DayNightManager.instance;
            Dictionary<DayNightManager.ShaderParams, float> shaderSnapshots = new();
            foreach (SpecialDayZone Zone in Value.GetComponentsInChildren<SpecialDayZone>(true))
            {
                if (!Publishable(Zone)) continue;
                foreach (ShaderVal ShaderValue in Zone.globalShaderVals)
                {
                    // The day-night manager is required only when some zone actually carries
                    // shader values. Without any such values, no exception is thrown.
                    if (!Day) throw new InvalidOperationException("PEAK's DayNightManager is unavailable for special-day deactivation.");
                    DayNightManager.ShaderParams Parameter = ShaderValue.parameter;
                    // Only the first value read for each parameter is kept. The snapshot is taken
                    // once per parameter, before any zone is disabled.
                    if (!shaderSnapshots.ContainsKey(Parameter))
                        shaderSnapshots.Add(Parameter, Shader.GetGlobalFloat(Day.getShaderValue(Parameter)));
                }
            }
            Exception failure = null;
            try
            {
                // Lifecycle suppression makes the zone OnDisable patches skip their Refresh; the
                // single Refresh below replaces them.
                SuppressLifecycle = true;
                Value.SetActive(false);
            }
            catch (Exception error) { failure = error; }
            finally { SuppressLifecycle = false; }
            // Always apply the complete captured set.
            foreach (KeyValuePair<DayNightManager.ShaderParams, float> entry in shaderSnapshots)
                // Also restore the entire captured set after a callback fault.
                try { Shader.SetGlobalFloat(Day.getShaderValue(entry.Key), entry.Value); }
                catch (Exception error) { if (failure is null) failure = error; }
            // A Refresh failure is combined with any earlier failure instead of replacing it.
            try
            {
                if (Map.HasPublishedLayout) Refresh();
            }
            catch (Exception error) { failure = failure is null ? error
                    : new AggregateException("Special-day deactivation and projection refresh both failed.", failure, error); }
            if (failure is not null) ExceptionPropagation.Throw(failure);
        }

        /// <summary>
        /// Makes sure a manager is bound before an adapter zone is parented under it. It throws
        /// when no manager exists.
        /// </summary>
        internal static void PrepareAdapter()
        {
            SpecialDayManager Manager = Owner ? Owner : UnityEngine.Object.FindAnyObjectByType<SpecialDayManager>();
            if (!Manager) throw new InvalidOperationException("PEAK's SpecialDayManager is unavailable for the native visual adapter.");
            if (Owner != Manager) Capture(Manager);
        }

        /// <summary>
        /// Replaces the slot's adapter with a new inactive GameObject carrying a SpecialDayZone.
        /// The zone is reset, the snapshot is applied, the object is activated without lifecycle
        /// refreshes, and the zone is registered as a contribution and published.
        /// </summary>
        internal static void Apply(MapSlot Slot, NativeSpecialDaySnapshot Snapshot, NativeFogSource Fog)
        {
            // An earlier adapter for the same slot is always removed first, so each slot has at
            // most one adapter. A call where both inputs are null only removes it.
            Clear(Slot);
            if (Snapshot is null && Fog is null) return;
            PrepareAdapter();
            GameObject Root = new("JALLETIX_NativeSpecialDay");
            SpecialDayZone Zone = null;
            try
            {
                // The root is deactivated before the component is added. The zone's lifecycle
                // callbacks therefore run only after its values are set.
                Root.SetActive(false);
                Root.transform.SetParent(Owner.transform, false);
                Zone = Root.AddComponent<SpecialDayZone>();
                ClearAdapterValues(Zone, Root);
                Snapshot?.ApplyTo(Zone, Root.transform);
                SuppressLifecycle = true;
                Root.SetActive(true);
                Zone.globalZone = true;
                // The contribution reads Zone.globalShaderVals in its constructor, so it must be
                // created after the snapshot has been applied.
                Contributions.Add(new AdapterContribution(Slot, Root, Zone, Fog));
                Contributions.Sort((a, b) => a.Slot.Index.CompareTo(b.Slot.Index));
                Refresh();
            }
            catch (Exception error)
            {
                List<Exception> failures = null;
                // Cleanup unwinds effects, forgets the contribution, drops the zone from the
                // manager and destroys the root. The original error comes first among any cleanup
                // failures; when cleanup succeeds, the original exception is rethrown unchanged.
                CleanupOperations.Capture(ref failures, RestoreContributions);
                Contributions.RemoveAll(Value => Value.Root == Root);
                if (Zone && Owner) Owner.zones = Remove(Owner.zones, Zone);
                CleanupOperations.Capture(ref failures, () => ReleaseAdapter(Root, Zone));
                if (Map.HasPublishedLayout) CleanupOperations.Capture(ref failures, Refresh);
                if (failures is not null)
                {
                    failures.Insert(0, error);
                    throw new AggregateException("Special-day adapter creation and cleanup failed.", failures);
                }
                throw;
            }
            finally { SuppressLifecycle = false; }
        }

        /// <summary>
        /// Updates coverage for the slot's adapter. Refresh runs only when coverage crosses zero,
        /// because only then does the zone join or leave the published list. Example: 0 to 0.4
        /// refreshes; 0.4 to 0.8 does not.
        /// </summary>
        internal static void SetCoverage(MapSlot Slot, float Coverage, float FogCoverage)
        {
            foreach (AdapterContribution contribution in Contributions)
            {
                if (!ReferenceEquals(contribution.Slot, Slot)) continue;
                bool wasPublished = contribution.Coverage > 0f;
                contribution.Coverage = Coverage;
                contribution.FogCoverage = FogCoverage;
                if (wasPublished != Coverage > 0f && Map.HasPublishedLayout) Refresh();
                return;
            }
            // Setting coverage for a slot with no adapter is an error and throws.
            throw new InvalidOperationException("The native visual contribution has no owned SpecialDay adapter.");
        }

        /// <summary>
        /// Removes the slot's adapter, if it has one, and reapplies the remaining adapters at once.
        /// Their coverage is reapplied through the manager and the fog is composed again, without
        /// waiting for the next Update.
        /// </summary>
        internal static void Clear(MapSlot Slot)
        {
            for (int index = 0; index < Contributions.Count; index++)
            {
                AdapterContribution contribution = Contributions[index];
                if (!ReferenceEquals(contribution.Slot, Slot)) continue;
                // Retire the outgoing projected mapping before removing its zone from
                // the native manager and before reapplying the survivors.
                RestoreContributions();
                Contributions.RemoveAt(index);
                if (Owner) Owner.zones = Remove(Owner.zones, contribution.Zone);
                ReleaseAdapter(contribution.Root, contribution.Zone);
                if (Map.HasPublishedLayout) Refresh();
                if (Owner)
                {
                    foreach (AdapterContribution survivor in Contributions)
                        Owner.UpdateSpecialDayZone(survivor.Zone, survivor.Coverage);
                    ComposeEnvironmentalFog();
                }
                return;
            }
        }

        /// <summary>
        /// Resets the zone to neutral values: no light, no child objects, no sun, colour, shader or
        /// fog overrides, and empty bounds. Nothing from a previous configuration carries into the
        /// snapshot.
        /// </summary>
        private static void ClearAdapterValues(SpecialDayZone Zone, GameObject RootObject)
        {
            Zone.specialLight = null;
            if (RootObject)
            {
                Transform Root = RootObject.transform;
                for (int index = Root.childCount - 1; index >= 0; index--)
                {
                    // Each child is deactivated before DestroyImmediate, so its disable callbacks
                    // run while it still exists.
                    GameObject Child = Root.GetChild(index).gameObject;
                    Child.SetActive(false);
                    UnityEngine.Object.DestroyImmediate(Child);
                }
            }
            Zone.globalZone = false;
            Zone.overrideSun = false;
            Zone.daylLightIntensity = 0f;
            Zone.nightLightIntensity = 0f;
            Zone.specialSunColor = default;
            Zone.useCustomSun = false;
            Zone.useCustomColorVals = false;
            Zone.specialTopColor = default;
            Zone.specialMidColor = default;
            Zone.specialBottomColor = default;
            Zone.globalShaderVals = Array.Empty<ShaderVal>();
            Zone.overrideFog = false;
            Zone.fogDensity = 0f;
            Zone.hideLensFlare = false;
            Zone.bounds = default;
            Zone.outerBounds = default;
            Zone.blendSize = 0f;
            Zone.inBounds = false;
        }

        /// <summary>
        /// Creates the failure list only when the first failure is added.
        /// </summary>
        private static void AddFailure(ref List<Exception> Failures, Exception Failure)
        {
            (Failures ??= new List<Exception>()).Add(Failure);
        }

        /// <summary>
        /// Empties the shader values, deactivates the root under suppression, resets the zone and
        /// destroys the root. Each step is attempted even after a failure, and all failures are
        /// thrown together.
        /// </summary>
        private static void ReleaseAdapter(GameObject Root, SpecialDayZone Zone)
        {
            List<Exception> failures = null;
            if (Zone) Zone.globalShaderVals = Array.Empty<ShaderVal>();
            if (Root)
            {
                try { SuppressLifecycle = true; Root.SetActive(false); }
                catch (Exception error) { AddFailure(ref failures, error); }
                finally { SuppressLifecycle = false; }
            }
            try { if (Zone) ClearAdapterValues(Zone, Root); }
            catch (Exception error) { AddFailure(ref failures, error); }
            try { if (Root) UnityEngine.Object.DestroyImmediate(Root); }
            catch (Exception error) { AddFailure(ref failures, error); }
            CleanupOperations.Throw(failures, "Special-day adapter release failed.");
        }

        /// <summary>
        /// Returns Values itself when Target is absent. Otherwise it returns a new array with every
        /// entry matching Target's instance ID removed; null entries are kept.
        /// </summary>
        private static SpecialDayZone[] Remove(SpecialDayZone[] Values, SpecialDayZone Target)
        {
            int targetId = Target.GetInstanceID();
            int matchCount = 0;
            foreach (SpecialDayZone value in Values)
                if (value is not null && value.GetInstanceID() == targetId) matchCount++;
            if (matchCount == 0) return Values;
            // Counting matches first sizes the result exactly. Example: five entries with two
            // matches give a three-entry array.
            SpecialDayZone[] result = new SpecialDayZone[Values.Length - matchCount];
            int index = 0;
            foreach (SpecialDayZone value in Values)
                if (value is null || value.GetInstanceID() != targetId) result[index++] = value;
            return result;
        }

        /// <summary>
        /// Restores the manager to its native state. All static state is copied into locals and
        /// reset before any fallible step, so even a failure below leaves nothing bound.
        /// </summary>
        private static void ReleaseProjection()
        {
            SpecialDayManager owner = Owner;
            SpecialDayZone[] nativeZones = NativeZones;
            SpecialDayZone[] projectedZones = ProjectedZones;
            Dictionary<SpecialDayZone, ZoneBounds> boundsByZone = BoundsByZone;
            // Effects are unwound while Contributions still holds the adapters, before it is
            // replaced with an empty list.
            RestoreContributions();
            if (owner) ResetNativeBlends();
            List<AdapterContribution> contributions = Contributions;
            EnvironmentFogOwner = null;
            Owner = null;
            NativeZones = Array.Empty<SpecialDayZone>();
            ProjectedZones = Array.Empty<SpecialDayZone>();
            BoundsByZone = new Dictionary<SpecialDayZone, ZoneBounds>();
            Contributions = new List<AdapterContribution>();
            List<Exception> failures = null;

            foreach (SpecialDayZone zone in projectedZones)
                try { if (zone && zone.specialLight) zone.specialLight.enabled = false; }
                catch (Exception error) { AddFailure(ref failures, error); }
            // Authored bounds are written back to every recorded zone, native and projected alike.
            foreach (KeyValuePair<SpecialDayZone, ZoneBounds> entry in boundsByZone)
                try { if (entry.Key) entry.Value.Restore(entry.Key); }
                catch (Exception error) { AddFailure(ref failures, error); }
            try
            {
                if (owner)
                {
                    // The surviving native zones are publishable, unique by instance ID, and keep
                    // their captured order.
                    List<SpecialDayZone> survivors = new List<SpecialDayZone>(nativeZones.Length);
                    foreach (SpecialDayZone zone in nativeZones)
                        if (Publishable(zone) && !ContainsInstance(survivors, zone.GetInstanceID())) survivors.Add(zone);
                    SpecialDayZone[] current = owner.zones;
                    // Adapter zones are removed first so they are not kept as foreign entries.
                    // Merge then drops projected and native entries and appends the survivors.
                    foreach (AdapterContribution contribution in contributions)
                        current = Remove(current, contribution.Zone);
                    owner.zones = Merge(current, projectedZones, nativeZones, survivors);
                }
            }
            catch (Exception error) { AddFailure(ref failures, error); }
            foreach (AdapterContribution Contribution in contributions)
                CleanupOperations.Capture(ref failures,
                    () => ReleaseAdapter(Contribution.Root, Contribution.Zone));
            CleanupOperations.Throw(failures, "Special-day projection release failed.");
        }

        /// <summary>
        /// One adapter zone with its slot, its root, its fog source and its coverage values. It
        /// keeps the baseline and applied values of the manager state and shader globals, so it can
        /// undo only its own writes.
        /// </summary>
        private sealed class AdapterContribution
        {
            internal readonly MapSlot Slot;
            internal readonly GameObject Root;
            internal readonly SpecialDayZone Zone;
            internal readonly NativeFogSource Fog;
            private readonly int[] ShaderIds;
            private readonly float[] BaselineValues;
            private readonly float[] AppliedValues;
            private NativeState Baseline;
            private NativeState Applied;
            private bool Projected;
            internal float Coverage;
            internal float FogCoverage;

            internal AdapterContribution(MapSlot Slot, GameObject Root,
                SpecialDayZone Zone, NativeFogSource Fog)
            {
                this.Slot = Slot;
                this.Root = Root;
                this.Zone = Zone;
                this.Fog = Fog;
                DayNightManager day = DayNightManager.instance;
                // Index 0 is the SpecialDayBlend global. Index i above 0 is the global named by
                // the zone's shader parameter i-1.
                ShaderIds = new int[Zone.globalShaderVals.Length + 1];
                ShaderIds[0] = Shader.PropertyToID("SpecialDayBlend");
                for (int index = 1; index < ShaderIds.Length; index++)
                    ShaderIds[index] = Shader.PropertyToID(
                        day.getShaderValue(Zone.globalShaderVals[index - 1].parameter));
                BaselineValues = new float[ShaderIds.Length];
                AppliedValues = new float[ShaderIds.Length];
            }

            /// <summary>
            /// Called just before the native zone update, so the baseline is the state that update
            /// starts from.
            /// </summary>
            internal void CaptureBaseline()
            {
                Baseline = new NativeState();
                for (int index = 0; index < ShaderIds.Length; index++)
                    BaselineValues[index] = Shader.GetGlobalFloat(ShaderIds[index]);
            }

            /// <summary>
            /// Blends fog, lens flare, the special-day blend and each shader value from the
            /// baseline toward the zone's target by Coverage. Example: lens flare baseline 1 with a
            /// hidden flare at coverage 0.25 gives 0.75.
            /// </summary>
            internal void Compose()
            {
                DayNightManager day = DayNightManager.instance;
                AmbienceManager ambience = AmbienceManager.instance;
                if (Zone.overrideFog) ambience.maxFog = Mathf.Lerp(Baseline.Fog, Zone.fogDensity, Coverage);
                day.lensFlareStr = Mathf.Lerp(Baseline.LensFlare, Zone.hideLensFlare ? 0f : 1f, Coverage);
                Shader.SetGlobalFloat(ShaderIds[0], Mathf.Lerp(BaselineValues[0], 1f, Coverage));
                for (int index = 1; index < ShaderIds.Length; index++)
                    Shader.SetGlobalFloat(ShaderIds[index], Mathf.Lerp(BaselineValues[index],
                        Zone.globalShaderVals[index - 1].value, Coverage));
                // Records the result, which marks the contribution as projected so Restore will
                // act on it.
                CaptureApplied();
            }

            internal void CaptureApplied()
            {
                Applied = new NativeState();
                for (int index = 0; index < ShaderIds.Length; index++)
                    AppliedValues[index] = Shader.GetGlobalFloat(ShaderIds[index]);
                Projected = true;
            }

            /// <summary>
            /// Acts only once per composition. It restores the manager state and each shader global
            /// whose live value still equals the applied value, then switches off the zone's light.
            /// </summary>
            internal void Restore()
            {
                if (!Projected) return;
                Projected = false;
                Baseline.Restore(Applied);
                for (int index = 0; index < ShaderIds.Length; index++)
                    if (Shader.GetGlobalFloat(ShaderIds[index]).Equals(AppliedValues[index]))
                        Shader.SetGlobalFloat(ShaderIds[index], BaselineValues[index]);
                if (Zone.specialLight) Zone.specialLight.enabled = false;
            }
        }

        /// <summary>
        /// A copy of the day-night and ambience fields that special-day zones change, taken when
        /// the struct is constructed.
        /// </summary>
        private readonly struct NativeState
        {
            private readonly DayNightManager DayNight;
            private readonly AmbienceManager Ambience;
            private readonly Color Sun, Top, Mid, Bottom;
            private readonly float SunBlend, SkyBlend;
            internal readonly float Fog;
            internal readonly float LensFlare;

            public NativeState()
            {
                DayNight = DayNightManager.instance;
                Ambience = AmbienceManager.instance;
                Sun = DayNight.specialSunColor;
                Top = DayNight.specialTopColor;
                Mid = DayNight.specialMidColor;
                Bottom = DayNight.specialBottomColor;
                SunBlend = DayNight.specialDaySunBlend;
                SkyBlend = DayNight.specialDaySkyBlend;
                LensFlare = DayNight.lensFlareStr;
                Fog = Ambience.maxFog;
            }

            /// <summary>
            /// Writes a field back only when the same managers are still current and the live value
            /// still equals the applied one. A value changed by others is kept.
            /// </summary>
            internal void Restore(NativeState Applied)
            {
                if (DayNight && ReferenceEquals(DayNight, DayNightManager.instance))
                {
                    if (DayNight.specialSunColor.Equals(Applied.Sun)) DayNight.specialSunColor = Sun;
                    if (DayNight.specialTopColor.Equals(Applied.Top)) DayNight.specialTopColor = Top;
                    if (DayNight.specialMidColor.Equals(Applied.Mid)) DayNight.specialMidColor = Mid;
                    if (DayNight.specialBottomColor.Equals(Applied.Bottom)) DayNight.specialBottomColor = Bottom;
                    if (DayNight.specialDaySunBlend.Equals(Applied.SunBlend)) DayNight.specialDaySunBlend = SunBlend;
                    if (DayNight.specialDaySkyBlend.Equals(Applied.SkyBlend)) DayNight.specialDaySkyBlend = SkyBlend;
                    if (DayNight.lensFlareStr.Equals(Applied.LensFlare)) DayNight.lensFlareStr = LensFlare;
                }

                if (Ambience && ReferenceEquals(Ambience, AmbienceManager.instance) &&
                    Ambience.maxFog.Equals(Applied.Fog)) Ambience.maxFog = Fog;
            }
        }

        /// <summary>
        /// Keeps a zone's authored inner and outer bounds separately from the projected ones, so
        /// projection can be repeated and undone.
        /// </summary>
        private sealed class ZoneBounds
        {
            private Bounds AuthoredInner;
            private Bounds AuthoredOuter;
            private Bounds ProjectedInner;
            private Bounds ProjectedOuter;
            private bool HasProjection;

            internal ZoneBounds(SpecialDayZone Zone)
            {
                AuthoredInner = Zone.bounds;
                AuthoredOuter = Zone.outerBounds;
            }

            /// <summary>
            /// If the zone's live bounds differ from the last projection, something else has
            /// rewritten them. Those values become the new authored bounds, and the projection is
            /// marked stale.
            /// </summary>
            internal void CaptureChanges(SpecialDayZone Zone)
            {
                if (!HasProjection) return;
                bool changed = false;
                if (!Zone.bounds.Equals(ProjectedInner))
                {
                    AuthoredInner = Zone.bounds;
                    changed = true;
                }

                if (!Zone.outerBounds.Equals(ProjectedOuter))
                {
                    AuthoredOuter = Zone.outerBounds;
                    changed = true;
                }

                if (changed) HasProjection = false;
            }

            /// <summary>
            /// Moves the bounds to the zone's position within the frame. The outer bounds are the
            /// authored inner size grown by blendSize on each axis. Example: inner size (10,4,10)
            /// with blendSize 2 gives an outer size of (12,6,12).
            /// </summary>
            internal void Project(SpecialDayZone Zone, PlacementFrame Frame)
            {
                CaptureChanges(Zone);
                Bounds inner = AuthoredInner, outer = AuthoredOuter;
                if (Frame.Rotated)
                {
                    // For a rotated frame, the bounds are centred in the frame's local space and
                    // then transformed out of it.
                    Vector3 center = Frame.InversePoint(Zone.transform.position);
                    inner.center = center;
                    inner = Frame.TransformBounds(inner);
                    outer.center = center;
                    outer.size = AuthoredInner.size + Vector3.one * Zone.blendSize;
                    outer = Frame.TransformBounds(outer);
                }
                else
                {
                    inner.center = Zone.transform.position;
                    outer.center = Zone.transform.position;
                    outer.size = inner.size + Vector3.one * Zone.blendSize;
                }

                Zone.bounds = inner;
                Zone.outerBounds = outer;
                ProjectedInner = inner;
                ProjectedOuter = outer;
                HasProjection = true;
            }

            /// <summary>
            /// Adopts the zone's current bounds as authored and drops the projection.
            /// </summary>
            internal void Capture(SpecialDayZone Zone)
            {
                AuthoredInner = Zone.bounds;
                AuthoredOuter = Zone.outerBounds;
                HasProjection = false;
            }

            /// <summary>
            /// Writes the authored bounds back and marks the zone as not projected.
            /// </summary>
            internal void Restore(SpecialDayZone Zone)
            {
                Zone.bounds = AuthoredInner;
                Zone.outerBounds = AuthoredOuter;
                HasProjection = false;
            }
        }

        [HarmonyPatch(typeof(SpecialDayManager), "Update")]
        private static class ManagerUpdatePatch
        {
            /// <summary>
            /// Before the bound manager updates, adapter effects are unwound and the blends are
            /// zeroed, so the native update starts from native state.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(SpecialDayManager __instance)
            {
                if (__instance != Owner) return;
                RestoreContributions();
                ResetNativeBlends();
            }

            [HarmonyPostfix]
            private static void Postfix(SpecialDayManager __instance)
            {
                // Fog is composed after the native update, so it overrides whatever maxFog that
                // update wrote.
                if (__instance == Owner) ComposeEnvironmentalFog();
            }

            [HarmonyFinalizer]
            private static void Finalizer(SpecialDayManager __instance, Exception __exception)
            {
                // If the update throws, any partly composed adapter effects are unwound.
                if (__exception is not null && __instance == Owner)
                    RestoreContributions();
            }
        }

        [HarmonyPatch(typeof(SpecialDayManager), "UpdateSpecialDayZone")]
        private static class AdapterUpdatePatch
        {
            /// <summary>
            /// For an adapter zone with positive coverage, it records the baseline and forces the
            /// blend factor to the coverage. Zero coverage skips the native call and leaves no
            /// state. Other zones and managers pass through unchanged.
            /// </summary>
            [HarmonyPrefix]
            private static bool Prefix(SpecialDayManager __instance, SpecialDayZone zone,
                ref float forceBlendFactor, out AdapterContribution __state)
            {
                __state = null;
                if (__instance != Owner) return true;
                foreach (AdapterContribution contribution in Contributions)
                {
                    if (contribution.Zone != zone) continue;
                    if (contribution.Coverage == 0f) return false;
                    __state = contribution;
                    contribution.CaptureBaseline();
                    forceBlendFactor = contribution.Coverage;
                    return contribution.Coverage > 0f;
                }
                return true;
            }

            /// <summary>
            /// Composes the adapter on top of the native update's result.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(AdapterContribution __state) => __state?.Compose();

            [HarmonyFinalizer]
            private static void Finalizer(AdapterContribution __state, Exception __exception)
            {
                // If the update throws, whatever was applied is recorded first, so Restore can
                // unwind it to the baseline.
                if (__state is null || __exception is null) return;
                __state.CaptureApplied();
                __state.Restore();
            }
        }

        /// <summary>
        /// Once a manager's Start has run with a layout published, it is bound or has its native
        /// zones recaptured, and the projection is rebuilt.
        /// </summary>
        [HarmonyPatch(typeof(SpecialDayManager), "Start")]
        private static class ManagerStartPatch
        {
            [HarmonyPostfix]
            private static void Postfix(SpecialDayManager __instance)
            {
                if (!Map.HasPublishedLayout) return;
                if (Owner != __instance) Capture(__instance);
                else CaptureNativeZones(__instance);
                Refresh();
            }
        }

        [HarmonyPatch(typeof(SpecialDayZone), "Start")]
        private static class ZoneStartPatch
        {
            /// <summary>
            /// Authored bounds are put back before the native Start, so Start works from authored
            /// values, not projected ones.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix(SpecialDayZone __instance)
            {
                if (BoundsByZone.TryGetValue(__instance, out ZoneBounds bounds))
                    bounds.Restore(__instance);
            }

            [HarmonyPostfix]
            private static void Postfix(SpecialDayZone __instance)
            {
                // Whatever bounds Start produced become the authored ones before the projection is
                // rebuilt.
                if (BoundsByZone.TryGetValue(__instance, out ZoneBounds bounds))
                    bounds.Capture(__instance);
                ZoneChanged();
            }
        }

        [HarmonyPatch(typeof(SpecialDayZone), "OnEnable")]
        private static class ZoneEnablePatch
        {
            [HarmonyPostfix]
            private static void Postfix(SpecialDayZone __instance)
            {
                // Only zones this projection has recorded trigger a Refresh when they are enabled.
                if (BoundsByZone.ContainsKey(__instance)) ZoneChanged();
            }
        }

        [HarmonyPatch(typeof(SpecialDayZone), "OnDisable")]
        private static class ZoneDisablePatch
        {
            [HarmonyPostfix]
            private static void Postfix(SpecialDayZone __instance)
            {
                // Bound edits made while the zone was projected are kept as authored before the
                // zone drops out.
                if (BoundsByZone.TryGetValue(__instance, out ZoneBounds bounds))
                    bounds.CaptureChanges(__instance);
                ZoneChanged();
            }
        }

        /// <summary>
        /// The shared entry point for zone lifecycle refreshes. It does nothing while lifecycle
        /// events are suppressed or when no layout is published.
        /// </summary>
        private static void ZoneChanged()
        {
            if (SuppressLifecycle || !Map.HasPublishedLayout) return;
            Refresh();
        }
    }
}
