/*
 * Places the scene's water floor, mesh and zone to follow the nearest earlier visited Beach slot,
 * and shows or hides each slot's void water. It also keeps a ledger of the original bounds and
 * heights of environment volumes, so they can be shifted into a placement frame and later written
 * back. The static helpers read shared Map state (slots, current index, run configuration) to
 * choose which water to show and where to put it. A Harmony postfix gives a hero-text trigger its
 * moved bounds again when it wakes. FakeItemTransaction snapshots the fake-item registry, per-item
 * state and the id high-water mark when it is built, and puts them all back on Restore.
 */
using HarmonyLib;
using Peak;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Owns the selected run's judgment-neutral environment and its rollback ledger.
    /// </summary>
    internal sealed class MapEnvironmentProjection
    {
        /// <summary>
        /// Parallel to AuthoredWaterPositions: the entry at each index is placed at the position
        /// with the same index.
        /// </summary>
        internal GameObject[] WaterObjects { get; set; } = Array.Empty<GameObject>();
        internal Vector3[] AuthoredWaterPositions { get; set; } = Array.Empty<Vector3>();

        /// <summary>
        /// Only drops the references; the objects are neither moved nor deactivated.
        /// </summary>
        internal void Release()
        {
            WaterObjects = Array.Empty<GameObject>();
            AuthoredWaterPositions = Array.Empty<Vector3>();
        }

        /// <summary>
        /// Does nothing unless the map is active, the index is in range, the slot is unreleased and
        /// sourced from Beach, and water objects were found. Water is also left alone when the
        /// configuration disables it or does not tie it to Beach slots; otherwise it is moved by
        /// that slot's offset and turned on.
        /// </summary>
        internal static void ActivateWater(int index)
        {
            if (!Map.Active || index < 0 || index >= Map.Slots.Length || Map.Slots[index].Released ||
                Map.Slots[index].Source.Id != "Beach" || Map.CurrentRun.Environment.WaterObjects.Length == 0)
                return;
            var environment = Map.CurrentRun.Configuration.Environment;
            if (environment.NoWater || !environment.WaterFollowsBeach)
                return;
            MoveWater(Map.CurrentRun.Environment.WaterObjects, Map.CurrentRun.Environment.AuthoredWaterPositions,
                Map.Slots[index].Offset);
            SetActive(Map.CurrentRun.Environment.WaterObjects, true);
        }

        /// <summary>
        /// AuthoredPositions must have at least as many entries as Values. Destroyed objects are
        /// skipped.
        /// </summary>
        internal static void MoveWater(IReadOnlyList<GameObject> Values, IReadOnlyList<Vector3> AuthoredPositions, Vector3 Offset)
        {
            for (int slot = 0; slot < Values.Count; ++slot)
            {
                GameObject value = Values[slot];
                if (!value) continue;
                Vector3 position = AuthoredPositions[slot] + Offset;
                // WaterZone bounds are in world space and do not follow the transform, so they are
                // shifted by the same delta. The delta is taken before the transform moves.
                // Example: authored (0,0,0), offset (0,0,500), current (0,0,200) gives delta
                // (0,0,300), and a zone centred at (10,0,200) moves to (10,0,500).
                Vector3 delta = position - value.transform.position;
                foreach (var zone in value.GetComponentsInChildren<WaterZone>(true))
                {
                    Bounds bounds = zone.zoneBounds;
                    bounds.center += delta;
                    zone.zoneBounds = bounds;
                }
                value.transform.position = position;
            }
        }

        internal static void SetActive(IEnumerable<GameObject> Values, bool Active)
        {
            foreach (GameObject value in Values)
                if (value)
                    value.SetActive(Active);
        }

        /// <summary>
        /// Searches only the direct children of scene roots named "Misc". A second Water, WaterMesh
        /// or WaterZone, even under another Misc root, throws. The result is always ordered water,
        /// mesh, zone.
        /// </summary>
        internal static GameObject[] FindWaterObjects(MapHandler Handler)
        {
            GameObject water = null, mesh = null, zone = null;
            foreach (GameObject root in Handler.gameObject.scene.GetRootGameObjects())
            {
                if (root.name != "Misc") continue;
                for (int childIndex = 0; childIndex < root.transform.childCount; ++childIndex)
                {
                    Transform child = root.transform.GetChild(childIndex);
                    if (child.name == "Water")
                    {
                        if (water) throw new InvalidOperationException("The PEAK scene contains more than one Misc/Water floor.");
                        water = child.gameObject;
                    }
                    else if (child.name == "WaterMesh")
                    {
                        if (mesh) throw new InvalidOperationException("The PEAK scene contains more than one Misc/WaterMesh object.");
                        mesh = child.gameObject;
                    }
                    else if (child.name == "WaterZone")
                    {
                        if (zone) throw new InvalidOperationException("The PEAK scene contains more than one Misc/WaterZone object.");
                        zone = child.gameObject;
                    }
                }
            }
            // The floor must have exactly one child, named Collision and carrying a Collider.
            if (!water || water.transform.childCount != 1)
                throw new InvalidOperationException("The PEAK Misc/Water floor was not found.");
            Transform collision = water.transform.GetChild(0);
            if (collision.name != "Collision" || !collision.GetComponent<Collider>())
                throw new InvalidOperationException("The PEAK Misc/Water/Collision floor was not found.");
            if (!mesh || !zone)
                throw new InvalidOperationException("The PEAK water mesh or water zone was not found.");
            return new[] { water, mesh, zone };
        }

        /// <summary>
        /// Slot 0 is never checked. Any later Beach needs its previous slot to have a campfire or a
        /// native progression boundary. The message gives a 1-based position, so index 2 is
        /// reported as position 3.
        /// </summary>
        internal static void ValidateWater(IReadOnlyList<MapSlot> Slots)
        {
            for (int index = 1; index < Slots.Count; ++index)
                if (Slots[index].Source.Id == "Beach" && !Slots[index - 1].Segment.segmentCampfire &&
                    Slots[index - 1].ProgressionBoundary == NativeProgressionBoundaryKind.None)
                    throw new InvalidOperationException($"The Beach at layout position {index + 1} has no preceding campfire to activate its water floor.");
        }

        /// <summary>
        /// A root is shown only when void water is enabled and its slot is unreleased. If void
        /// water follows the nadir, the slot must also be the current index. Example: with index 2
        /// and following enabled, only slot 2's root stays active.
        /// </summary>
        internal static void SyncVoidWater()
        {
            if (!Map.HasPublishedLayout) return;
            var environment = Map.CurrentRun.Configuration.Environment;
            int index = Map.Index;
            for (int slot = 0; slot < Map.Slots.Length; ++slot)
            {
                var value = Map.Slots[slot];
                if (!value.VoidWaterRoot) continue;
                value.VoidWaterRoot.gameObject.SetActive(!environment.NoVoidWater && !value.Released &&
                    (!environment.VoidWaterFollowsNadir || slot == index));
            }
        }

        /// <summary>
        /// Presents the deliberately selected run environment for the visited slot.
        /// The run projection remains present while the player travels backward.
        /// </summary>
        internal static void SyncWater()
        {
            // Void water is synced first, so it is updated even when the water floor is then
            // disabled or always shown.
            if (!Map.HasPublishedLayout) return;
            SyncVoidWater();
            var environment = Map.CurrentRun.Configuration.Environment;
            if (environment.NoWater)
            {
                SetActive(Map.CurrentRun.Environment.WaterObjects, false);
                return;
            }
            if (!environment.WaterFollowsBeach)
            {
                SetActive(Map.CurrentRun.Environment.WaterObjects, true);
                return;
            }
            // Clamps the current index to the last slot, then walks backward to the nearest
            // unreleased Beach. Example: with 5 slots, index 7 starts at 4; if only slot 1 is a
            // Beach, the water takes slot 1's offset. The walk stops at the first match even if
            // ActivateWater returns without changing anything.
            int index = Math.Max(0, Math.Min(Map.Index, Map.Slots.Length - 1));
            for (; index >= 0; --index)
            {
                if (Map.Slots[index].Released || Map.Slots[index].Source.Id != "Beach")
                    continue;
                ActivateWater(index);
                return;
            }
            // No Beach at or before the current index, so the water floor is hidden.
            SetActive(Map.CurrentRun.Environment.WaterObjects, false);
        }

        /// <summary>
        /// A zero offset puts each object back on its prepared position, and its zone bounds move
        /// with it. The recorded active flags, read by the same index, are then reapplied.
        /// </summary>
        internal static void RestoreWater(PreparedMap Prepared)
        {
            MoveWater(Prepared.WaterObjects, Prepared.WaterPositions, Vector3.zero);
            for (int slot = 0; slot < Prepared.WaterObjects.Length; ++slot)
                if (Prepared.WaterObjects[slot])
                    Prepared.WaterObjects[slot].SetActive(Prepared.WaterStates[slot]);
        }

        /// <summary>
        /// Prefers the rollback owner over the publication owner. If neither exists, or the trigger
        /// was never rebased, its bounds are left as they are.
        /// </summary>
        [HarmonyPatch(typeof(ForceHeroTextTrigger), "Awake")]
        private static class ForceHeroTextTriggerAwakePatch
        {
            [HarmonyPostfix]
            private static void Postfix(ForceHeroTextTrigger __instance)
            {
                var owner = Map.CurrentRun?.RollbackOwner ?? Map.CurrentRun?.PublicationOwner;
                owner?.Environment.ApplyHeroTextBounds(__instance);
            }
        }

        /// <summary>
        /// Records original values keyed by component. TryAdd keeps the first value seen, so
        /// repeated capture passes never overwrite an original with an already-shifted value.
        /// </summary>
        internal sealed class EnvironmentState
        {
            private readonly Dictionary<WaterZone, Bounds> water = new Dictionary<WaterZone, Bounds>();
            private readonly Dictionary<WindChillZone, Bounds> wind = new Dictionary<WindChillZone, Bounds>();
            private readonly Dictionary<PlayerTrackParticles, Bounds> tracks = new Dictionary<PlayerTrackParticles, Bounds>();
            private readonly Dictionary<PlayerMoveZone, Bounds> movement = new Dictionary<PlayerMoveZone, Bounds>();
            /// <summary>
            /// Moved is computed once per trigger. Captured is null when the trigger was first seen
            /// without capturing, and Restore then leaves that trigger's bounds alone.
            /// </summary>
            private readonly Dictionary<ForceHeroTextTrigger, (Bounds Moved, Bounds? Captured)> heroText =
                new Dictionary<ForceHeroTextTrigger, (Bounds, Bounds?)>();
            private readonly Dictionary<WindHeightEffect, (float From, float To)> heights = new Dictionary<WindHeightEffect, (float, float)>();

            /// <summary>
            /// Records water-zone bounds without moving anything, skipping destroyed roots.
            /// </summary>
            internal void CaptureWater(IEnumerable<GameObject> Roots)
            {
                foreach (GameObject root in Roots)
                    if (root)
                        CaptureWater(root);
            }

            private void CaptureWater(GameObject Root)
            {
                foreach (var zone in Root.GetComponentsInChildren<WaterZone>(true))
                    water.TryAdd(zone, zone.zoneBounds);
            }

            /// <summary>
            /// Excluded must be a strict descendant of Root that has a parent, or this throws.
            /// Components that TransformOwnership reports as inside Excluded are skipped by every
            /// pass below.
            /// </summary>
            internal void Rebase(GameObject Root, PlacementFrame Frame, bool Capture, Transform Excluded = null)
            {
                if (Excluded)
                {
                    Transform inspectedRoot = Root.transform;
                    if (Excluded == inspectedRoot || !Excluded.IsChildOf(inspectedRoot) || !Excluded.parent)
                        throw new InvalidOperationException("The selected full Peak cannot be excluded from its owner environment pass.");
                }
                RebaseWater(Root, Frame, Capture, Excluded);
                foreach (var zone in Root.GetComponentsInChildren<WindChillZone>(true))
                {
                    if (Excluded && TransformOwnership.Contains(Excluded, zone.transform)) continue;
                    if (Capture) wind.TryAdd(zone, zone.windZoneBounds);
                    Bounds bounds = zone.windZoneBounds;
                    // A rotated frame transforms the whole box. Otherwise only the centre is reset
                    // to the component's current world position and the size is kept, so the
                    // transform must already be in place.
                    if (Frame.Rotated)
                        bounds = Frame.TransformBounds(bounds);
                    else
                        bounds.center = zone.transform.position;
                    zone.windZoneBounds = bounds;
                }
                foreach (var track in Root.GetComponentsInChildren<PlayerTrackParticles>(true))
                {
                    if (Excluded && TransformOwnership.Contains(Excluded, track.transform)) continue;
                    if (Capture) tracks.TryAdd(track, track.bounds);
                    Bounds bounds = track.bounds;
                    if (Frame.Rotated)
                        bounds = Frame.TransformBounds(bounds);
                    else
                        bounds.center = track.transform.position;
                    track.bounds = bounds;
                }
                foreach (var zone in Root.GetComponentsInChildren<PlayerMoveZone>(true))
                {
                    if (Excluded && TransformOwnership.Contains(Excluded, zone.transform)) continue;
                    if (Capture) movement.TryAdd(zone, zone.zoneBounds);
                    Bounds bounds = zone.zoneBounds;
                    if (Frame.Rotated)
                        bounds = Frame.TransformBounds(bounds);
                    else
                        bounds.center = zone.transform.position;
                    zone.zoneBounds = bounds;
                }
                foreach (var caption in Root.GetComponentsInChildren<ForceHeroTextTrigger>(true))
                {
                    if (Excluded && TransformOwnership.Contains(Excluded, caption.transform)) continue;
                    // Bounds are computed only the first time a trigger is seen; later passes
                    // reapply the same Moved value instead of shifting it again. When rotated and
                    // not capturing, the box is rebuilt from the trigger's position mapped back
                    // through the frame, plus centerOffset and extents, and then transformed
                    // forward.
                    if (!heroText.TryGetValue(caption, out var state))
                    {
                        Bounds? captured = Capture ? caption.bounds : (Bounds?)null;
                        Bounds moved = Frame.Rotated
                            ? Frame.TransformBounds(captured ??
                                new Bounds(Frame.InversePoint(caption.transform.position) + caption.centerOffset, caption.extents))
                            : new Bounds(caption.transform.position + caption.centerOffset, caption.extents);
                        state = (moved, captured);
                        heroText.Add(caption, state);
                    }
                    caption.bounds = state.Moved;
                }
                foreach (var fx in Root.GetComponentsInChildren<WindHeightEffect>(true))
                {
                    if (Excluded && TransformOwnership.Contains(Excluded, fx.transform)) continue;
                    if (Capture) heights.TryAdd(fx, (fx.fromHeight, fx.toHeight));
                    // Heights move only by the frame's vertical offset and are added again on
                    // every pass. Example: fromHeight 100 with offset y 250 becomes 350.
                    fx.fromHeight += Frame.Offset.y;
                    fx.toHeight += Frame.Offset.y;
                }
            }

            internal void ApplyHeroTextBounds(ForceHeroTextTrigger Trigger)
            {
                if (heroText.TryGetValue(Trigger, out var state))
                    Trigger.bounds = state.Moved;
            }

            /// <summary>
            /// Unlike the other volumes, water bounds always go through TransformBounds, rotated or
            /// not.
            /// </summary>
            private void RebaseWater(GameObject Root, PlacementFrame Frame, bool Capture, Transform Excluded)
            {
                foreach (var zone in Root.GetComponentsInChildren<WaterZone>(true))
                {
                    if (Excluded && TransformOwnership.Contains(Excluded, zone.transform)) continue;
                    if (Capture) water.TryAdd(zone, zone.zoneBounds);
                    zone.zoneBounds = Frame.TransformBounds(zone.zoneBounds);
                }
            }

            /// <summary>
            /// Hero text is restored only where it was captured, then cleared. The other ledgers
            /// stay filled, so a second Restore writes the same originals again. Destroyed
            /// components are skipped.
            /// </summary>
            internal void Restore()
            {
                foreach (var pair in heroText)
                    if (pair.Key)
                    {
                        if (pair.Value.Captured is Bounds bounds)
                            pair.Key.bounds = bounds;
                    }
                heroText.Clear();
                foreach (var pair in water)
                    if (pair.Key)
                        pair.Key.zoneBounds = pair.Value;
                foreach (var pair in wind)
                    if (pair.Key)
                        pair.Key.windZoneBounds = pair.Value;
                foreach (var pair in tracks)
                    if (pair.Key)
                        pair.Key.bounds = pair.Value;
                foreach (var pair in movement)
                    if (pair.Key)
                        pair.Key.zoneBounds = pair.Value;
                foreach (var pair in heights)
                    if (pair.Key)
                    {
                        pair.Key.fromHeight = pair.Value.From;
                        pair.Key.toHeight = pair.Value.To;
                    }
            }
        }
    }

    /// <summary>
    /// Exact registry and holder state captured for a selected Peak.
    /// </summary>
    internal sealed class FakeItemTransaction
    {
        private readonly FakeItemManager Manager;
        private readonly List<FakeItem> Items;
        private readonly List<int> HiddenItems;
        /// <summary>
        /// The network view-batch fake-item id high-water mark, read from the current run, which
        /// must exist when this is built.
        /// </summary>
        private readonly int HighWater;
        private readonly List<(FakeItem Item, int Index, bool PickedUp, bool Active)> States =
            new List<(FakeItem, int, bool, bool)>();

        /// <summary>
        /// With no manager, both lists start empty and Restore does nothing.
        /// </summary>
        internal FakeItemTransaction(MapHandler Handler)
        {
            Manager = FakeItemManager.Instance;
            Items = Manager && Manager.allFakeItems != null ? new List<FakeItem>(Manager.allFakeItems) : new List<FakeItem>();
            HiddenItems = Manager && Manager.fakeItemData.hiddenItems != null ? new List<int>(Manager.fakeItemData.hiddenItems) : new List<int>();
            HighWater = Map.CurrentRun.Network.ViewBatches.FakeItemIdHighWater;
            var seen = new HashSet<int>();
            foreach (var item in Items)
                Capture(item, seen);
            // Also records items under the handler, including inactive ones, that are not in the
            // registry. The instance-id set stores an item found in both places only once.
            foreach (var item in Handler.GetComponentsInChildren<FakeItem>(true))
                Capture(item, seen);
        }

        private void Capture(FakeItem Item, HashSet<int> Seen)
        {
            if (Item && Seen.Add(Item.GetInstanceID()))
                States.Add((Item, Item.index, Item.pickedUp, Item.gameObject.activeSelf));
        }

        /// <summary>
        /// The lists are copied again, so later edits to the live lists never reach the snapshot.
        /// The early return also skips restoring the high-water mark.
        /// </summary>
        internal void Restore()
        {
            if (!Manager) return;
            Manager.allFakeItems = new List<FakeItem>(Items);
            Manager.fakeItemData = new FakeItemManager.FakeItemData { hiddenItems = new List<int>(HiddenItems) };
            foreach (var state in States)
                if (state.Item)
                {
                    state.Item.index = state.Index;
                    state.Item.pickedUp = state.PickedUp;
                    state.Item.gameObject.SetActive(state.Active);
                }
            Map.CurrentRun.Network.ViewBatches.RestoreFakeItemHighWater(HighWater);
        }
    }
}
