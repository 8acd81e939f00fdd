/*
 * Takes over a scene's FogCutoutHandler so its cutout zones follow the published map layout
 * instead of the scene's own list. Capture snapshots the handler's zones, current zone, index,
 * enabled flag and the four fog-cutout shader globals. Refresh clones one template zone per
 * eligible map slot under a hidden root, and Publish swaps the clones into the disabled handler
 * and selects the zone for the current segment. SelectProjection later moves between the published
 * zones, SetEnvironmentFog feeds a per-frame blend of the shader globals, and Release puts the
 * snapshot back. Harmony patches on OnEnable keep the handler from re-enabling itself while a
 * layout is published, and a separate class switches off native fog hazards under a placement
 * root.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// All state is static, so only one handler is tracked at a time; capturing a different handler
    /// releases the previous one first.
    /// </summary>
    internal static class FogCutoutProjection
    {
        /// <summary>
        /// Handler whose native state is held below. It is cleared by Release and tested with
        /// Unity's destroyed-object check, so a destroyed owner reads as absent.
        /// </summary>
        private static FogCutoutHandler Owner;
        /// <summary>
        /// Null when the captured handler had no zones; Refresh then throws for any slot that has
        /// no custom template.
        /// </summary>
        private static NativeFogCutoutTable NativeTemplates;
        private static readonly FogCutoutZone[] EmptyZones = Array.Empty<FogCutoutZone>();
        private static readonly ZoneProjection[] EmptyProjections = Array.Empty<ZoneProjection>();
        /// <summary>
        /// NativeZones through NativeShader are the snapshot that Release writes back to the
        /// handler and the shader globals.
        /// </summary>
        private static FogCutoutZone[] NativeZones = EmptyZones;
        private static FogCutoutZone NativeCurrent;
        private static int NativeIndex;
        private static bool NativeEnabled;
        private static ShaderState NativeShader;
        /// <summary>
        /// Kept in the same order as the handler's cutoutZones after Publish, so an index into one
        /// is an index into the other.
        /// </summary>
        private static ZoneProjection[] ProjectedZones = EmptyProjections;
        /// <summary>
        /// Coverage per slot. Zero entries are removed rather than stored, and the blend uses the
        /// largest value.
        /// </summary>
        private static readonly Dictionary<MapSlot, float> EnvironmentContributions = new();
        private static NativeFogSource EnvironmentSource;
        /// <summary>
        /// Baseline holds the globals just before the blend and Applied the values the blend wrote;
        /// EnvironmentProjected says whether the globals still hold a blend that has not been
        /// undone.
        /// </summary>
        private static ShaderState EnvironmentBaseline;
        private static ShaderState EnvironmentApplied;
        private static bool EnvironmentProjected;
        /// <summary>
        /// Clone root currently published; it is destroyed when a later Publish succeeds or on
        /// Release.
        /// </summary>
        private static GameObject ProjectionRoot;
        private static bool Captured;
        /// <summary>
        /// True while this class itself changes the handler, so the OnEnable patches ignore those
        /// changes.
        /// </summary>
        private static bool Publishing;
        /// <summary>
        /// Ids of the four global shader properties that ShaderState snapshots and restores.
        /// </summary>
        private static readonly int FogCutoutAmount = Shader.PropertyToID("FogCutoutAmount");
        private static readonly int FogCutoutPosition = Shader.PropertyToID("FogCutoutPosition");
        private static readonly int FogCutoutMinimum = Shader.PropertyToID("FogCutoutMin");
        private static readonly int FogCutoutMaximum = Shader.PropertyToID("FogCutoutMax");

        /// <summary>
        /// Lives on the clone root, so it runs only while that root is active. Update undoes last
        /// frame's blend and LateUpdate applies a fresh one, so each frame's blend starts from the
        /// current unblended values instead of compounding on the previous blend.
        /// </summary>
        private sealed class EnvironmentComposition : MonoBehaviour
        {
            private void Update() => RestoreEnvironmentProjection();

            private void LateUpdate() => ComposeEnvironmentProjection();
        }

        /// <summary>
        /// Each global is put back only if it still holds exactly the value the blend wrote; one
        /// that other code changed since keeps its new value. Publishing paths call this first so
        /// that their snapshots and writes see unblended values.
        /// </summary>
        private static void RestoreEnvironmentProjection()
        {
            if (!EnvironmentProjected)
                return;
            EnvironmentProjected = false;
            if (Shader.GetGlobalFloat(FogCutoutAmount).Equals(EnvironmentApplied.Amount))
                Shader.SetGlobalFloat(FogCutoutAmount, EnvironmentBaseline.Amount);
            if (Shader.GetGlobalFloat(FogCutoutMinimum).Equals(EnvironmentApplied.Minimum))
                Shader.SetGlobalFloat(FogCutoutMinimum, EnvironmentBaseline.Minimum);
            if (Shader.GetGlobalFloat(FogCutoutMaximum).Equals(EnvironmentApplied.Maximum))
                Shader.SetGlobalFloat(FogCutoutMaximum, EnvironmentBaseline.Maximum);
        }

        /// <summary>
        /// Coverage is the largest contribution, so 0.3 and 0.8 give 0.8. With a baseline Minimum
        /// of 10 and a source CutoutMin of 50, Minimum becomes 10 + 0.8 × 40 = 42. Mathf.Lerp
        /// clamps its factor, so coverage above 1 acts as 1, and only positive values can raise
        /// coverage from its start of 0.
        /// </summary>
        private static void ComposeEnvironmentProjection()
        {
            var coverage = 0f;
            foreach (var value in EnvironmentContributions.Values)
                coverage = Mathf.Max(coverage, value);
            // No positive contribution: the globals are left alone and nothing is marked for
            // restoring.
            if (coverage == 0f)
                return;
            var source = EnvironmentSource;
            // The baseline is taken anew each frame from the current globals. FogCutoutPosition is
            // captured but not blended.
            EnvironmentBaseline = ShaderState.Capture();
            Shader.SetGlobalFloat(FogCutoutMinimum, Mathf.Lerp(EnvironmentBaseline.Minimum, source.CutoutMin, coverage));
            Shader.SetGlobalFloat(FogCutoutMaximum, Mathf.Lerp(EnvironmentBaseline.Maximum, source.CutoutMax, coverage));
            Shader.SetGlobalFloat(FogCutoutAmount, Mathf.Lerp(EnvironmentBaseline.Amount, source.CutoutAmount, coverage));
            // Captured after the writes, so Restore compares against the exact stored floats.
            EnvironmentApplied = ShaderState.Capture();
            EnvironmentProjected = true;
        }

        /// <summary>
        /// Prefers the already captured handler and falls back to the first one found in the scene;
        /// with no handler there is nothing to capture.
        /// </summary>
        internal static void Capture()
        {
            var handler = Owner ? Owner : UnityEngine.Object.FindAnyObjectByType<FogCutoutHandler>();
            if (!handler)
                return;
            Capture(handler);
        }

        /// <summary>
        /// Capturing the same handler twice does nothing. A different handler causes the old
        /// capture to be released and restored first, so if the checks below then throw, nothing is
        /// captured at all.
        /// </summary>
        private static void Capture(FogCutoutHandler Handler)
        {
            if (Captured && Owner == Handler)
                return;
            if (Captured)
                Release(RestoreNative: true);
            // A null zone list is treated as empty.
            FogCutoutZone[] zones = Handler.cutoutZones ?? EmptyZones;
            var current = Handler.currentCutoutZone;
            // These checks run before any static field changes: an enabled handler must have
            // zones, and an active one must have a current zone.
            if (Handler.enabled && zones.Length == 0) throw new InvalidOperationException("PEAK's enabled FogCutoutHandler has no cutout zones.");
            if (Handler.isActiveAndEnabled && !current) throw new InvalidOperationException("PEAK's active FogCutoutHandler has no current cutout zone.");
            // Templates are read only when zones exist; otherwise NativeTemplates stays null.
            NativeFogCutoutTable templates = zones.Length == 0 ? null : NativeFogCutoutTable.Capture(Handler);
            Owner = Handler;
            NativeZones = zones;
            NativeTemplates = templates;
            NativeCurrent = current;
            NativeIndex = Handler.index;
            NativeEnabled = Handler.enabled;
            NativeShader = ShaderState.Capture();
            Captured = true;
        }

        /// <summary>
        /// Rebuilds every projected zone from the current map layout and publishes the set, or
        /// releases everything when no layout is published. It recaptures first when nothing is
        /// captured, or when the owner was destroyed and another handler was found.
        /// </summary>
        internal static void Refresh()
        {
            var handler = Owner ? Owner : UnityEngine.Object.FindAnyObjectByType<FogCutoutHandler>();
            if (!handler)
                return;
            if (!Captured || Owner != handler)
                Capture(handler);
            if (!Map.HasPublishedLayout) { Release(RestoreNative: true); return; }
            MapSlot[] slots = Map.Slots;
            var configuration = Map.CurrentRun.Configuration.Biomes;
            GameObject Root = null;
            var projections = new List<ZoneProjection>(slots.Length);
            // Root stays non-null until Publish has taken it, so the finally block destroys partly
            // built clones when anything here throws.
            try
            {
                for (var Index = 0; Index < slots.Length; ++Index)
                {
                    var slot = slots[Index];
                    // Released slots get no zone.
                    if (slot.Released)
                        continue;
                    var FogCutout = configuration.SpatialFor(slot.Source).FogCutout;
                    // A Nadir slot without an authored cutout gets no zone; CurrentProjectionIndex
                    // later falls back to a neighbouring slot's zone for it.
                    if (slot.Source is NadirLayoutSegmentSource && FogCutout == null)
                        continue;
                    (CustomLayoutSegmentSource Source, ResolvedSegment Resolved)? custom = null;
                    FogCutoutZone TemplateZone = null;
                    // A custom slot must carry a resolved segment, and that segment's runtime
                    // cutout, when present, is the template.
                    if (slot.Source is CustomLayoutSegmentSource customSource)
                    {
                        ResolvedSegment customResolved = slot.CustomResolved ?? throw new InvalidOperationException($"Custom segment '{slot.Source.Id}' has no resolved clone-local fog cutout.");
                        custom = (customSource, customResolved);
                        TemplateZone = customResolved.Runtime.FogCutout;
                    }
                    // Otherwise the native template for this source is used, which needs the
                    // handler to have had zones at capture.
                    if (!TemplateZone)
                    {
                        if (NativeTemplates == null)
                            throw new InvalidOperationException($"The {slot.Source.Id} fog cutout template was not found.");
                        TemplateZone = NativeTemplates.Select(slot.Source);
                    }
                    // The root is made on the first zone only, so a layout without zones publishes
                    // with a null root. It starts inactive, which keeps the clones and
                    // EnvironmentComposition from running until Publish activates it.
                    if (!Root)
                    {
                        Root = new GameObject("JALLETIX_FogCutouts");
                        Root.SetActive(false);
                        Root.transform.SetParent(handler.transform, false);
                        Root.AddComponent<EnvironmentComposition>();
                    }
                    // Keeps the template's world position; each branch below then adjusts position
                    // and transitionPoint as needed.
                    var instance = UnityEngine.Object.Instantiate(TemplateZone.gameObject, Root.transform, true);
                    // Index is the slot index, so names can skip numbers. Example: slot 7 with id
                    // "x" gives "JALLETIX_FogCutout_007_x".
                    instance.name = string.Format("JALLETIX_FogCutout_{0:D3}_{1}", Index, slot.Source.Id);
                    var zone = instance.GetComponent<FogCutoutZone>();
                    // Custom clones keep the resolved segment's position. Fogless registrations
                    // also get the native fog runtime's cutout. With the fog cutoff anchor at z
                    // 120 and the clone at z 100, transitionPoint becomes 20.
                    if (custom.HasValue)
                    {
                        var source = custom.GetValueOrDefault();
                        if (source.Source.Registration.FogMode == JalletixFogMode.Fogless)
                            NativeFogRuntime.Require().ApplyCutout(zone);
                        JalletixBiomePrefabAnchors anchors = source.Resolved.AuthoringAnchors;
                        if (anchors)
                            zone.transitionPoint = anchors.FogCutoffAnchor.position.z - zone.transform.position.z;
                    }
                    else if (slot.Source is NadirLayoutSegmentSource)
                    {
                        // Both the zone origin and the point transitionPoint further along z are
                        // mapped through the slot frame, and the new distance is their z gap. If
                        // the frame maps z 10 to 110 and z 15 to 118, a template at z 10 with
                        // transitionPoint 5 yields 8.
                        Vector3 local = TemplateZone.transform.position;
                        Vector3 origin = slot.Frame.Point(local);
                        instance.transform.position = origin;
                        local.z += TemplateZone.transitionPoint;
                        zone.transitionPoint = slot.Frame.Point(local).z - origin.z;
                    }
                    else
                    {
                        // Other slots are moved by the slot offset only; transitionPoint is a
                        // distance, so it carries over unchanged.
                        instance.transform.position = TemplateZone.transform.position + slot.Offset;
                    }
                    // Authored values are written last, so they override both the template's
                    // values and a Fogless cutout.
                    if (FogCutout != null)
                    {
                        var authored = FogCutout;
                        zone.min = authored.Minimum;
                        zone.max = authored.Maximum;
                        zone.amount = authored.Amount;
                    }
                    var projection = new ZoneProjection(slot, zone);
                    // Active itself but still hidden, because Root is inactive.
                    instance.SetActive(true);
                    projections.Add(projection);
                }
                // Zones is filled in projection order, which follows slot order, keeping the two
                // arrays parallel.
                var projected = projections.Count == 0 ? EmptyProjections : projections.ToArray();
                var zones = projected.Length == 0 ? EmptyZones : new FogCutoutZone[projected.Length];
                for (var Index = 0; Index < zones.Length; ++Index)
                    zones[Index] = projected[Index].Zone;
                Publish(handler, zones, projected, Root);
                // After Publish succeeds the root belongs to ProjectionRoot; clearing the local
                // stops the finally block from destroying it.
                Root = null;
            }
            finally
            {
                if (Root)
                    UnityEngine.Object.DestroyImmediate(Root);
            }
        }

        /// <summary>
        /// Installs the new zones into the handler and leaves it disabled. The previous handler
        /// state and unblended globals are taken first, and any failure restores them and rethrows.
        /// The old clone root is destroyed only after success, since a restored handler may still
        /// point at its zones.
        /// </summary>
        private static void Publish(FogCutoutHandler Handler, FogCutoutZone[] Zones, ZoneProjection[] Projections, GameObject Root)
        {
            RestoreEnvironmentProjection();
            var previous = new HandlerState(Handler);
            GameObject previousRoot = ProjectionRoot;
            try
            {
                // Publishing stays true through the catch as well, because catch runs before
                // finally.
                Publishing = true;
                Handler.StopAllCoroutines();
                Handler.enabled = false;
                Handler.cutoutZones = Zones;
                // With no zones the handler points at its native current zone and the cutout
                // amount is zeroed. Root is null in this case and is not touched.
                if (Zones.Length == 0)
                {
                    Handler.currentCutoutZone = NativeCurrent;
                    Handler.index = 0;
                    Shader.SetGlobalFloat(FogCutoutAmount, 0f);
                }
                else
                {
                    Root.SetActive(true);
                    // CurrentSlot throws when there is no live run, which sends control to the
                    // catch.
                    PublishOrdinaryProjection(Handler, Projections, CurrentProjectionIndex(Projections, CurrentSlot()));
                }
                ProjectedZones = Projections;
                ProjectionRoot = Root;
            }
            catch
            {
                Apply(Handler, previous);
                throw;
            }
            finally { Publishing = false; }
            if (previousRoot)
                UnityEngine.Object.DestroyImmediate(previousRoot);
        }

        /// <summary>
        /// Records one slot's coverage for the next LateUpdate blend. Nothing is written to the
        /// shader here beyond undoing the current blend. The source is resolved on the first
        /// positive coverage and kept until cleared. When the current run's scene is gone, all
        /// contributions and the source are dropped instead.
        /// </summary>
        internal static void SetEnvironmentFog(MapSlot Slot, float Coverage)
        {
            RestoreEnvironmentProjection();
            var run = Map.CurrentRun;
            if (run != null && run.SceneGone)
            {
                EnvironmentContributions.Clear();
                EnvironmentSource = null;
                return;
            }
            if (Coverage == 0f)
                EnvironmentContributions.Remove(Slot);
            else
            {
                EnvironmentSource ??= NativeFogRuntime.Require();
                EnvironmentContributions[Slot] = Coverage;
            }
        }

        /// <summary>
        /// Moves the published handler to the zone for Slot. It does nothing without a live
        /// captured handler, or when CurrentProjectionIndex returns -1, which happens for a Nadir
        /// slot when no zones were published.
        /// </summary>
        internal static void SelectProjection(MapSlot Slot)
        {
            var handler = Owner;
            if (!Captured || !handler)
                return;
            var index = CurrentProjectionIndex(ProjectedZones, Slot);
            if (index >= 0)
                PublishOrdinaryProjection(handler, ProjectedZones, index);
        }

        /// <summary>
        /// An active handler changes zones through its own setFogCutoutZone; one inactive in the
        /// hierarchy has the zone and shader values written directly instead. Index then points one
        /// past the selection, so selecting 0 of 3 gives 1.
        /// </summary>
        private static void PublishOrdinaryProjection(FogCutoutHandler Handler, IReadOnlyList<ZoneProjection> Projections, int Selected)
        {
            RestoreEnvironmentProjection();
            if (!Handler.gameObject.activeInHierarchy)
            {
                PublishProjection(Handler, Projections, Selected);
                return;
            }
            RequireProjectionZone(Handler, Projections, Selected);
            Handler.StopAllCoroutines();
            Handler.setFogCutoutZone(Selected);
            Handler.index = Math.Min(Selected + 1, Projections.Count);
        }

        /// <summary>
        /// Sets the handler's current zone and writes that zone's position, bounds and amount
        /// straight into the shader globals.
        /// </summary>
        private static void PublishProjection(FogCutoutHandler Handler, IReadOnlyList<ZoneProjection> Projections, int Selected)
        {
            RestoreEnvironmentProjection();
            var zone = RequireProjectionZone(Handler, Projections, Selected);
            Handler.StopAllCoroutines();
            Handler.currentCutoutZone = zone;
            Handler.index = Math.Min(Selected + 1, Projections.Count);
            Shader.SetGlobalVector(FogCutoutPosition, zone.transform.position);
            Shader.SetGlobalFloat(FogCutoutMinimum, zone.min);
            Shader.SetGlobalFloat(FogCutoutMaximum, zone.max);
            Shader.SetGlobalFloat(FogCutoutAmount, zone.amount);
        }

        /// <summary>
        /// A length mismatch shows the handler's array is no longer the one Publish installed.
        /// Otherwise the same index selects the zone.
        /// </summary>
        private static FogCutoutZone RequireProjectionZone(FogCutoutHandler Handler, IReadOnlyList<ZoneProjection> Projections, int Selected)
        {
            FogCutoutZone[] zones = Handler.cutoutZones;
            if (zones.Length != Projections.Count)
                throw new InvalidOperationException("The fog-cutout projection lost its sealed zone catalog.");
            return zones[Selected];
        }

        /// <summary>
        /// Scans the whole list so that a slot matched twice is reported rather than resolved to
        /// its first entry; no match also throws.
        /// </summary>
        private static int RequiredProjectionIndex(IReadOnlyList<ZoneProjection> Projections, MapSlot Slot)
        {
            var found = -1;
            for (var index = 0; index < Projections.Count; index++)
            {
                if (Projections[index].Slot != Slot)
                    continue;
                if (found >= 0)
                    throw new InvalidOperationException("A map slot resolves to more than one projected fog-cutout zone.");
                found = index;
            }
            if (found < 0)
                throw new InvalidOperationException($"The {Slot.Source.Id} map slot has no projected fog-cutout zone.");
            return found;
        }

        /// <summary>
        /// Non-Nadir slots must have exactly one zone. For Nadir slots, take zones on slots 2 and
        /// 6: slot 4 picks slot 2's zone, slot 1 picks slot 2's as the nearest after it, slot 7
        /// picks slot 6's, and an empty list gives -1.
        /// </summary>
        private static int CurrentProjectionIndex(IReadOnlyList<ZoneProjection> Projections, MapSlot Slot)
        {
            if (Slot.Source is not NadirLayoutSegmentSource)
                return RequiredProjectionIndex(Projections, Slot);
            // A Nadir slot may have no zone of its own. The nearest zone before it is used,
            // and otherwise the nearest zone after it.
            var previous = -1;
            var previousIndex = -1;
            var next = -1;
            var nextIndex = int.MaxValue;
            for (var index = 0; index < Projections.Count; index++)
            {
                MapSlot candidate = Projections[index].Slot;
                if (candidate == Slot)
                    return index;
                var candidateIndex = candidate.Index;
                if (candidateIndex < Slot.Index && candidateIndex > previousIndex)
                {
                    previous = index;
                    previousIndex = candidateIndex;
                }
                else if (candidateIndex > Slot.Index && candidateIndex < nextIndex)
                {
                    next = index;
                    nextIndex = candidateIndex;
                }
            }
            return previous >= 0 ? previous : next;
        }

        /// <summary>
        /// The current segment comes from the run's map handler. The run must own that handler and
        /// either have a published layout or be releasing, and the index must name an unreleased
        /// slot.
        /// </summary>
        private static MapSlot CurrentSlot()
        {
            MapRun run = Map.CurrentRun;
            MapHandler handler = run?.Handler;
            if (run == null || !handler || !run.Owns(handler) || !run.HasPublishedLayout && !run.Releasing)
                throw new InvalidOperationException("No live map run owns the current fog-cutout projection.");
            var index = handler.currentSegment;
            if (index < 0 || index >= run.Slots.Length || run.Slots[index].Released)
                throw new InvalidOperationException($"Map segment index {index} has no active fog-cutout slot.");
            return run.Slots[index];
        }

        /// <summary>
        /// Handler fields go first and the shader snapshot second, so the globals end as recorded.
        /// </summary>
        private static void Apply(FogCutoutHandler Handler, HandlerState State)
        {
            ApplyHandler(Handler, State);
            State.Shader.Apply();
        }

        private static void ApplyHandler(FogCutoutHandler Handler, HandlerState State)
        {
            // Establish one inert handler first, then publish the requested state, and assign
            // it again after re-enabling so the handler ends with exactly this state.
            Handler.StopAllCoroutines();
            Handler.enabled = false;
            Handler.cutoutZones = State.Zones;
            Handler.currentCutoutZone = State.Current;
            Handler.index = State.Index;
            // Enabling can run OnEnable. Both callers hold Publishing set, so the patches stand
            // aside, and the writes below overwrite what OnEnable or its coroutines changed.
            Handler.enabled = State.Enabled;
            Handler.StopAllCoroutines();
            Handler.cutoutZones = State.Zones;
            Handler.currentCutoutZone = State.Current;
            Handler.index = State.Index;
        }

        /// <summary>
        /// Static state is cleared before any cleanup step, so the class ends uncaptured even if a
        /// step fails. With RestoreNative false the handler's fields stay as they are, but the
        /// captured shader globals are still restored.
        /// </summary>
        internal static void Release(bool RestoreNative)
        {
            var handler = Owner;
            var previous = new HandlerState(NativeEnabled, NativeZones, NativeCurrent, NativeIndex, NativeShader);
            var captured = Captured;
            var root = ProjectionRoot;
            Owner = null;
            NativeZones = EmptyZones;
            NativeTemplates = null;
            NativeCurrent = null;
            NativeIndex = 0;
            NativeEnabled = false;
            NativeShader = default;
            ProjectedZones = EmptyProjections;
            RestoreEnvironmentProjection();
            EnvironmentContributions.Clear();
            EnvironmentSource = null;
            ProjectionRoot = null;
            Captured = false;
            List<Exception> failures = null;
            // Failures collected by the steps are raised afterwards: one on its own through
            // ExceptionPropagation.Throw, several together in an AggregateException.
            try
            {
                Publishing = true;
                // The clone root goes first, before the handler gets its native zones back.
                if (root)
                    CleanupOperations.Capture(ref failures, () => UnityEngine.Object.DestroyImmediate(root));
                if (RestoreNative && captured && handler)
                    CleanupOperations.Capture(ref failures, () => ApplyHandler(handler, previous));
                if (captured)
                    CleanupOperations.Capture(ref failures, previous.Shader.Apply);
            }
            finally { Publishing = false; }
            if (failures != null)
            {
                if (failures.Count == 1)
                    ExceptionPropagation.Throw(failures[0]);
                throw new AggregateException("Fog-cutout projection release failed.", failures);
            }
        }

        /// <summary>
        /// Snapshot of the four fog-cutout shader globals; Apply writes all four back.
        /// </summary>
        private readonly struct ShaderState
        {
            internal ShaderState(float Amount, Vector4 Position, float Minimum, float Maximum) { this.Amount = Amount; this.Position = Position; this.Minimum = Minimum; this.Maximum = Maximum; }
            internal float Amount { get; }
            internal Vector4 Position { get; }
            internal float Minimum { get; }
            internal float Maximum { get; }
            internal static ShaderState Capture() => new(Shader.GetGlobalFloat(FogCutoutAmount), Shader.GetGlobalVector(FogCutoutPosition), Shader.GetGlobalFloat(FogCutoutMinimum), Shader.GetGlobalFloat(FogCutoutMaximum));
            internal void Apply() { Shader.SetGlobalFloat(FogCutoutAmount, Amount); Shader.SetGlobalVector(FogCutoutPosition, Position); Shader.SetGlobalFloat(FogCutoutMinimum, Minimum); Shader.SetGlobalFloat(FogCutoutMaximum, Maximum); }
        }

        /// <summary>
        /// Snapshot of the handler fields that ApplyHandler restores, together with the shader
        /// globals.
        /// </summary>
        private readonly struct HandlerState
        {
            internal HandlerState(FogCutoutHandler Handler) : this(Handler.enabled, Handler.cutoutZones, Handler.currentCutoutZone, Handler.index, ShaderState.Capture()) { }
            internal HandlerState(bool Enabled, FogCutoutZone[] Zones, FogCutoutZone Current, int Index, ShaderState Shader) { this.Enabled = Enabled; this.Zones = Zones; this.Current = Current; this.Index = Index; this.Shader = Shader; }
            internal bool Enabled { get; }
            internal FogCutoutZone[] Zones { get; }
            internal FogCutoutZone Current { get; }
            internal int Index { get; }
            internal ShaderState Shader { get; }
        }

        /// <summary>
        /// Pairs a map slot with its cloned zone; the index lookups search these by slot.
        /// </summary>
        private readonly struct ZoneProjection
        {
            internal ZoneProjection(MapSlot Slot, FogCutoutZone Zone) { this.Slot = Slot; this.Zone = Zone; }
            internal MapSlot Slot { get; }
            internal FogCutoutZone Zone { get; }
        }

        [HarmonyPatch(typeof(FogCutoutHandler), "OnEnable")]
        private static class EnablePatch
        {
            [HarmonyPrefix]
            private static bool Prefix(FogCutoutHandler __instance)
            {
                // While a layout is published and this handler is owned, an enable not made by
                // this class is refused: the handler is set disabled again and the native OnEnable
                // is skipped.
                if (!Publishing && Map.HasPublishedLayout && Captured && Owner == __instance)
                {
                    __instance.enabled = false;
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Harmony runs postfixes even when a prefix skips the original, so a refused enable
            /// still reaches Refresh here. Without a published layout an owned handler is released;
            /// otherwise the handler is captured if needed and rebuilt.
            /// </summary>
            [HarmonyPostfix]
            private static void Postfix(FogCutoutHandler __instance)
            {
                if (Publishing)
                    return;
                if (!Map.HasPublishedLayout)
                {
                    if (Captured && Owner == __instance)
                        Release(RestoreNative: true);
                    return;
                }
                if (!Captured || Owner != __instance)
                    Capture(__instance);
                Refresh();
            }
        }
    }

    /// <summary>
    /// Switches off native fog hazards inside a placement root according to the run configuration.
    /// </summary>
    internal sealed class NativeFogHazards
    {
        internal static bool IsNativeRisingGhost(LavaRising Rising)
        {
            // Gloom and Ghost rising fields count as rising ghosts; other types are left alone.
            LavaRising.RisingFieldType type = Rising.risingFieldType;
            return type is LavaRising.RisingFieldType.Gloom or LavaRising.RisingFieldType.Ghost;
        }

        /// <summary>
        /// Returns the manager's fog field object after checking that it lies under Root, as
        /// TransformOwnership.Contains judges, and is not Root itself.
        /// </summary>
        internal static GameObject RequireNativeSleepFog(Peak.Island.GloomVoiceConfuser Manager, Transform Root)
        {
            if (!Manager)
                throw new InvalidOperationException("The native Gloom voice manager component is invalid.");
            Peak.StatusFieldGloom field = Manager.fogField;
            if (field == null || !field || !TransformOwnership.Contains(Root, field.transform))
                throw new InvalidOperationException("The native Gloom voice manager's fog field ownership is invalid.");
            if (field.transform == Root)
                throw new InvalidOperationException("The stationary Gloom fog field cannot own the native placement root.");
            return field.gameObject;
        }

        /// <summary>
        /// Inactive children are searched as well. Each matching object goes through
        /// PlacementExecution.SetPlacedActive with IsClone and Originals, and a hazard sitting on
        /// Root itself throws rather than being switched off.
        /// </summary>
        internal static void ConfigureNativeFogHazards(Transform Root, bool IsClone, Dictionary<GameObject, bool> Originals, RunEnvironmentConfiguration Configuration)
        {
            if (Configuration.NoRisingGhosts)
            {
                foreach (LavaRising rising in Root.GetComponentsInChildren<LavaRising>(true))
                    if (IsNativeRisingGhost(rising))
                    {
                        if (rising.transform == Root)
                            throw new InvalidOperationException("A rising Gloom or lost-soul field cannot own the native placement root.");
                        PlacementExecution.SetPlacedActive(rising.gameObject, false, IsClone, Originals);
                    }
            }
            if (!Configuration.NoSleepFog)
                return;
            foreach (Peak.Island.GloomVoiceConfuser manager in Root.GetComponentsInChildren<Peak.Island.GloomVoiceConfuser>(true))
                PlacementExecution.SetPlacedActive(RequireNativeSleepFog(manager, Root), false, IsClone, Originals);
        }
    }
}
