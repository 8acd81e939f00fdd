/*
 * Turns an ordered plan of segment sources into placements. CreatePlacements groups each native
 * composite pair, and each ordinary segment with the Peak attachment that follows it, into one
 * placement. It then positions every later placement so that its entry port meets the previous
 * placement's exit port, optionally shifts it vertically to match floor heights, and lets
 * NativeBoundaryClearance adjust the slot. A Peak attachment gets its own frame derived from its
 * owner's exit boundary, and the placed-pose helpers route Peak sources through that frame instead
 * of the placement frame. BindIncomingAnchors consumes the resulting links and needs each
 * placement's Slots filled in first. CurrentLayout and ApplyMiniRunTerminal build and trim the
 * plan from the handler's segment table.
 */
using UnityEngine;
using System;
using System.Collections.Generic;

namespace JALLETIX.Library;

internal static class PlacementPlan
{
    /// <summary>
    /// Depth in metres of the search band below a custom port when looking for its floor; bounds or
    /// hits lower than the port height minus this value are ignored, and the band's upper limit is
    /// one metre above the port.
    /// </summary>
    private const float MaximumMarkerHeight = 40f;

    /// <summary>
    /// Returns one placement per group and one link per consecutive pair, so Links ends with
    /// placements.Count - 1 entries. SegmentCount ends as the number of non-Peak sources placed,
    /// and each placement's Index is that running count before its own sources are added. Throws
    /// when a Peak appears with no owner directly before it, when a composite pair does not share a
    /// container, or when a rotated frame appears anywhere but between a Peak and a Nadir.
    /// </summary>
    internal static List<Placement> CreatePlacements(
        IReadOnlyList<LayoutSegmentSource> Plan,
        IEnumerable<LayoutSegmentSource> Catalog,
        OriginalMapSources Originals,
        Transform StartPlane,
        Transform StartSpawns,
        out List<LayoutLink> Links,
        out int SegmentCount)
    {
        var placements = new List<Placement>(Plan.Count);
        // Built once from the start plane and start spawns and reused for every boundary in the
        // loop.
        var boundaryClearance = new NativeBoundaryClearance(new Transform[2] { StartPlane, StartSpawns });
        // One mesh resolver passed to every floor lookup made during this call.
        var meshes = new NativeMeshAssets();
        Links = new List<LayoutLink>(Math.Max(0, Plan.Count - 1));
        SegmentCount = 0;
        for (int index = 0; index < Plan.Count; index++)
        {
            LayoutSegmentSource[] sources;
            Transform container;
            Vector3 slot;
            // A composite pair takes two plan entries, or three when its second part is followed
            // by a Peak it can own; the loop index then skips past all of them so they form a
            // single placement.
            if (IsNativeMountainPair(Plan, index))
            {
                var groupCount = IsPeakGroup(Plan, index + 1) ? 3 : 2;
                sources = new LayoutSegmentSource[groupCount];
                for (int copy = 0; copy < groupCount; copy++) sources[copy] = Plan[index + copy];
                // With a Peak, the container comes from the last two sources (the pair's second
                // part and its Peak); without one, the first part's container is used, and in both
                // cases the second part must share it.
                container = groupCount == 3 ? PeakGroupContainer(sources) : sources[0].Container;
                if (sources[1].Container != container)
                    throw new InvalidOperationException(string.Concat("PEAK's native ", sources[0].Id, "/", sources[1].Id, " placement lost its shared container."));
                // Only the first sighting of a container records its active state, so a container
                // shared by several placements keeps the value read at that first sighting.
                if (!Originals.Active.ContainsKey(container.gameObject))
                    Originals.Active.Add(container.gameObject, container.gameObject.activeSelf);
                index += groupCount - 1;
            }
            else if (IsPeakGroup(Plan, index))
            {
                // An ordinary segment followed by a Peak it can own becomes a two-source
                // placement.
                sources = new LayoutSegmentSource[2] { Plan[index], Plan[index + 1] };
                container = PeakGroupContainer(sources);
                if (!Originals.Active.ContainsKey(container.gameObject))
                    Originals.Active.Add(container.gameObject, container.gameObject.activeSelf);
                index++;
            }
            else
            {
                // A Peak that reaches this branch had no owner directly in front of it.
                if (Plan[index] is PeakAttachmentSource)
                    throw new InvalidOperationException("Peak must remain attached to its preceding ordinary segment.");
                sources = new LayoutSegmentSource[1] { Plan[index] };
                container = Plan[index].Container;
            }
            // The first placement stays at a zero offset; every later one is solved from the
            // previous placement's last source.
            slot = Vector3.zero;
            if (placements.Count != 0)
            {
                var previousPlacement = placements[placements.Count - 1];
                var previousSource = LastSource(previousPlacement.Sources);
                var transition = ResolvePlacementTransition(previousPlacement, sources[0]);
                var local = sources[0].AuthoredPosition(transition.Entry);
                // A Peak boundary exists when the previous source is itself a Peak attachment or a
                // native segment whose bridged contextual Peak is not selected; in that case the
                // previous exit is read as a full pose so the next frame can also rotate.
                var peakBoundary = TryPeakSuccessor(previousPlacement.Sources, previousSource, out var peak)
                    || previousSource is PeakAttachmentSource;
                var destination = peakBoundary ? PlacedPose(previousPlacement, previousSource, transition.Exit) : default;
                // The slot is the previous exit's world position minus the next entry's authored
                // position. With the exit at (0, 0, 100) and the entry authored at (0, 0, -5), the
                // slot is (0, 0, 105), so entry plus slot equals the exit before any adjustment.
                slot = (peakBoundary ? destination.position : PlacedPosition(previousPlacement, previousSource, transition.Exit)) - local;
                // Floor matching is skipped at Peak boundaries.
                if (!peakBoundary) slot += GroundAlignment(previousSource, sources[0], meshes);
                // Peak boundaries resolve clearance against the Peak and its destination pose,
                // other boundaries against the previous placement's sources and offset; in both
                // cases the returned slot replaces the computed one.
                slot = TryPeakSuccessor(previousPlacement.Sources, previousSource, out peak)
                    ? boundaryClearance.ResolvePeak(peak, destination, sources[0], slot, new LayoutPort(transition.Connector, transition.Entry))
                    : boundaryClearance.Resolve(previousPlacement.Sources, previousPlacement.Offset, sources[0], slot, transition);
                // At a Peak boundary the rotation maps the next entry's authored rotation onto the
                // destination rotation; otherwise the previous frame's rotation is applied to the
                // transition rotation.
                var frameRotation = peakBoundary ? destination.rotation * Quaternion.Inverse(sources[0].AuthoredRotation(transition.Entry))
                    : previousPlacement.Frame.Rotate(transition.Rotation);
                // Comparing the absolute dot product treats a quaternion and its negation as the
                // same rotation, so a near-identity result becomes a plain translation frame.
                var identityFrame = Math.Abs(Quaternion.Dot(frameRotation.normalized, Quaternion.identity)) >= 0.999999F;
                // Only a Peak attachment followed by a Nadir source may carry a rotated frame.
                if (!identityFrame && (!(previousSource is PeakAttachmentSource) || !(sources[0] is NadirLayoutSegmentSource)))
                    throw new InvalidOperationException("A nonidentity placement frame is only valid from native Peak to terminal Nadir.");
                var frame = identityFrame ? new PlacementFrame(slot) : new PlacementFrame(local, slot, frameRotation);
                var placement = new Placement(sources, container, frame, SegmentCount);
                placements.Add(placement);
                Links.Add(new LayoutLink(previousPlacement, placement, transition));
            }
            else placements.Add(new Placement(sources, container, new PlacementFrame(slot), SegmentCount));
            // Peak attachments are not counted as segments: a native pair with its Peak adds two,
            // and a lone ordinary segment adds one.
            for (int i = 0; i < sources.Length; i++)
                if (sources[i] is not PeakAttachmentSource) SegmentCount++;
        }
        return placements;
    }

    /// <summary>
    /// Applies a vertical correction only when at least one side is custom, and only when both
    /// sides report a floor drop. The shift is the next entry's drop minus the previous exit's
    /// drop. A previous floor 2 m below its port and a next floor 0.5 m below its port give -1.5,
    /// which lowers the next segment so the two floors meet.
    /// </summary>
    private static Vector3 GroundAlignment(
        LayoutSegmentSource Previous,
        LayoutSegmentSource Next,
        NativeMeshAssets Meshes)
    {
        if (Previous is not CustomLayoutSegmentSource
            && Next is not CustomLayoutSegmentSource)
            return Vector3.zero;

        if (!TryFloorDrop(Previous, true, Meshes, out var previousDrop)
            || !TryFloorDrop(Next, false, Meshes, out var nextDrop))
            return Vector3.zero;
        var drop = nextDrop - previousDrop;
        // Differences under one centimetre are still applied but are not logged.
        if (Math.Abs(drop) >= 0.01F)
            Plugin.JALLETIXLog.LogInfo(
                $"Placement: '{Next.Id}' lined up with '{Previous.Id}' at floor level "
                + $"({(drop > 0f ? "+" : string.Empty)}{drop:F1} m from port to port).");
        return Vector3.up * drop;
    }

    /// <summary>
    /// Drop is the distance from a port down to its floor. Custom sources measure it from
    /// colliders, and native ordinary sources use their stored entry or exit value. Any other kind
    /// returns false, and GroundAlignment then leaves the slot unchanged.
    /// </summary>
    private static bool TryFloorDrop(LayoutSegmentSource Source, bool Exit,
        NativeMeshAssets Meshes, out float Drop)
    {
        switch (Source)
        {
            case CustomLayoutSegmentSource custom:
                Drop = CustomFloorDrop(custom, Exit, Meshes);
                return true;
            case NativeOrdinarySegmentSource native:
                Drop = Exit ? native.ExitGroundDrop : native.EntryGroundDrop;
                return true;
            default:
                Drop = 0f;
                return false;
        }
    }

    /// <summary>
    /// Finds the highest groundable mesh hit below the chosen port among the container's terrain
    /// colliders and returns the port height minus that hit. With the port at y 10 and hits at 8
    /// and 3, the result is 2. A missing port or container, or no acceptable hit, gives 0, which
    /// the caller still treats as a valid drop.
    /// </summary>
    private static float CustomFloorDrop(CustomLayoutSegmentSource Source, bool Exit,
        NativeMeshAssets Meshes)
    {
        var port = Exit ? Source.Registration.Exit.Source : Source.Registration.Entry.Source;
        var container = Source.Container;
        if (!port || !container) return 0f;
        var from = port.position;
        var markerMask = HelperFunctions.terrainMapMask.value;
        float best = float.NegativeInfinity;
        // Inactive children are gathered as well; the ActiveWithin test below filters them against
        // the container.
        var colliders = container.GetComponentsInChildren<MeshCollider>(true);
        for (int i = 0; i < colliders.Length; i++)
        {
            var collider = colliders[i];
            // A collider is used only if it is an enabled, solid, non-convex mesh with no
            // rigidbody, lies on a terrain map layer, is active under the container and is outside
            // any campfire authoring. Its world bounds must also cover the port horizontally and
            // overlap the band from 1 m above to 40 m below the port.
            if (!collider || !collider.enabled || collider.isTrigger || collider.convex
                || !collider.sharedMesh || collider.attachedRigidbody
                || (markerMask & (1 << collider.gameObject.layer)) == 0
                || !NativePlacement.ActiveWithin(collider.transform, container)
                || collider.GetComponentInParent<JalletixCampfireAuthoring>(true)
                || !NativePlacement.TryWorldBounds(collider, out var bounds)
                || from.x < bounds.min.x || from.x > bounds.max.x
                || from.z < bounds.min.z || from.z > bounds.max.z
                || bounds.min.y > from.y + 1f
                || bounds.max.y < from.y - MaximumMarkerHeight)
                continue;
            NativeMeshGeometry geometry;
            try
            {
                // A collider whose mesh cannot be resolved is skipped instead of failing the
                // placement.
                geometry = Meshes.Resolve(collider);
            }
            catch (Exception)
            {
                continue;
            }
            // A hit must be the unique nearest groundable one, lie inside the same band and be
            // higher than the best so far.
            if (!geometry.TryUniqueNearestGroundableIntersection(from, Vector3.down,
                    Vector3.up, out var hit) || hit.y > from.y + 1f
                || hit.y < from.y - MaximumMarkerHeight || hit.y <= best) continue;
            best = hit.y;
        }
        if (!float.IsNegativeInfinity(best)) return from.y - best;
        return 0f;
    }

    /// <summary>
    /// Starts from the ordinary transition between the previous placement's last source and the
    /// next source. When that last source leads into a Peak bridge, the exit becomes the bridge's
    /// successor boundary, which must use the same connector. The rotation is then rebuilt from the
    /// Peak's authored bridge rotation and the next entry's authored rotation.
    /// </summary>
    internal static LayoutTransition ResolvePlacementTransition(Placement PreviousPlacement, LayoutSegmentSource Next)
    {
        var previous = LastSource(PreviousPlacement.Sources);
        var ordinaryTransition = LayoutTransition.Resolve(previous, Next);
        if (!TryPeakSuccessor(PreviousPlacement.Sources, previous, out var peak))
            return ordinaryTransition;

        var peakPort = peak.BridgeSuccessorBoundary;
        if (!string.Equals(peakPort.Connector, ordinaryTransition.Connector, StringComparison.Ordinal))
            throw new InvalidOperationException("PEAK's current Peak Bridge boundary connector is invalid.");
        LayoutPort entry;
        // A native successor with its own Peak entry port uses that port, raised along the port's
        // up axis by the bridge walking clearance and divided per axis by the next source's root
        // scale. With clearance 1, root scale (2, 2, 2) and an upright pose, the local y rises by
        // 0.5.
        if (Next is NativeOrdinarySegmentSource native && native.PeakSuccessorEntry is { } zipline)
        {
            entry = zipline;
            var correctedPose = entry.Pose;
            var localClearance = correctedPose.rotation
                * (Vector3.up * peak.BridgeWalkingClearance);
            var streamScale = Next.RootScale;
            correctedPose.position += new Vector3(
                localClearance.x / streamScale.x,
                localClearance.y / streamScale.y,
                localClearance.z / streamScale.z);
            entry = new LayoutPort(entry.Connector, correctedPose);
        }
        else entry = new LayoutPort(ordinaryTransition.Connector, ordinaryTransition.Entry);
        var rotation = (peak.AuthoredRotation(peakPort.Pose) * Quaternion.Inverse(Next.AuthoredRotation(entry.Pose)))
            .normalized;
        return LayoutTransition.Create(peakPort, entry, rotation);
    }

    /// <summary>
    /// A source leads into a Peak when it is a Peak attachment itself, or when it is a native
    /// ordinary segment whose contextual Peak has a bridge root and is not among Sources; Peak is
    /// null whenever this returns false.
    /// </summary>
    internal static bool TryPeakSuccessor(
        IReadOnlyList<LayoutSegmentSource> Sources,
        LayoutSegmentSource Source,
        out PeakAttachmentSource Peak)
    {
        if (Source is PeakAttachmentSource currentPeak) { Peak = currentPeak; return true; }
        if (Source is NativeOrdinarySegmentSource native && native.ContextualPeak is { } peak
            && peak.BridgeRoot && !Selected(Sources, peak)) { Peak = peak; return true; }
        Peak = null;
        return false;
    }

    /// <summary>
    /// Throws on an empty list rather than returning null.
    /// </summary>
    internal static LayoutSegmentSource LastSource(IReadOnlyList<LayoutSegmentSource> Sources)
    {
        if (Sources.Count == 0) throw new InvalidOperationException("A placement contains no map source.");
        return Sources[Sources.Count - 1];
    }

    /// <summary>
    /// True as soon as any source is custom or Nadir.
    /// </summary>
    internal static bool AlwaysClone(Placement Placement)
    {
        for (int i = 0; i < Placement.Sources.Length; i++)
            if (Placement.Sources[i] is CustomLayoutSegmentSource or NadirLayoutSegmentSource) return true;
        return false;
    }

    /// <summary>
    /// Returns false when generated features are to be replaced, when any source has a non-random
    /// native variation, or when a non-Peak source's terrain parent is not in AuthoredTerrain. A
    /// non-Peak source with no campfire passes only if its campfire is optional; one with a
    /// campfire needs that campfire's instance ID in AuthoredCampfires.
    /// </summary>
    internal static bool CanReuseAuthoredFeatures(Placement Placement, HashSet<int> AuthoredTerrain,
        HashSet<int> AuthoredCampfires, bool ReplaceGenerated, BiomeLayoutConfigSnapshot Configuration)
    {
        if (ReplaceGenerated) return false;
        foreach (var source in Placement.Sources)
        {
            if (Configuration.NativeVariations.TryGetValue(source.Id, out var variation)
                && !variation.IsRandom) return false;
            // Peak attachments skip the terrain and campfire checks but not the variation check
            // above.
            if (source is PeakAttachmentSource) continue;
            if (!AuthoredTerrain.Contains(source.SegmentParent.GetInstanceID())) return false;
            if (!source.SegmentCampfire)
            {
                if (!FeatureGeneration.NativeCampfireOptional(source)) return false;
            }
            else if (!AuthoredCampfires.Contains(source.SegmentCampfire.GetInstanceID())) return false;
        }
        return true;
    }

    /// <summary>
    /// The Peak must be the last entry by reference, and the owner is the entry just before it;
    /// that owner may be neither another Peak nor a Nadir.
    /// </summary>
    internal static LayoutSegmentSource FullPeakOwner(IReadOnlyList<LayoutSegmentSource> Sources,
        PeakAttachmentSource Source)
    {
        if (Source == null || Sources.Count < 2 || !ReferenceEquals(Sources[Sources.Count - 1], Source))
            throw new InvalidOperationException("A full Peak requires its immediately preceding ordinary owner.");
        var owner = Sources[Sources.Count - 2];
        if (owner is PeakAttachmentSource)
            throw new InvalidOperationException("A full Peak cannot attach to another attachment.");
        if (owner is NadirLayoutSegmentSource)
            throw new InvalidOperationException("A full Peak does not support a Nadir owner exit.");
        return owner;
    }

    /// <summary>
    /// Keeps the exit's connector and position but takes the rotation of the bridge successor
    /// boundary.
    /// </summary>
    internal static LayoutPort LogicalPeakExit(PeakAttachmentSource Source, LayoutPort Exit)
    {
        var bridge = Source.BridgeSuccessorBoundary;
        return new LayoutPort(Exit.Connector, new Pose(Exit.Pose.position, bridge.Pose.rotation));
    }

    /// <summary>
    /// Builds a yaw-only rotation pointing from the owner boundary to the single summit port,
    /// ignoring height. From (0, 5, 0) to a summit at (3, 50, 4), the flattened direction is (3, 0,
    /// 4), about 37 degrees to the right of forward. A zero-length or non-finite direction throws.
    /// </summary>
    internal static Quaternion PeakOwnerRouteRotation(PeakAttachmentSource Source, Pose OwnerBoundary)
    {
        if (Source.ExitPorts.Count != 1)
            throw new InvalidOperationException("PEAK's full Peak route requires one summit port.");
        var direction = Source.AuthoredPosition(Source.ExitPorts[0].Pose) - Source.AuthoredPosition(OwnerBoundary);
        direction.y = 0F;
        if (float.IsNaN(direction.x) || float.IsInfinity(direction.x)
            || float.IsNaN(direction.z) || float.IsInfinity(direction.z) || direction.sqrMagnitude <= 0F)
            throw new InvalidOperationException("PEAK's full Peak owner-to-summit route is invalid.");
        var rotation = Quaternion.LookRotation(direction, Vector3.up);
        if (float.IsNaN(rotation.x) || float.IsInfinity(rotation.x)
            || float.IsNaN(rotation.y) || float.IsInfinity(rotation.y)
            || float.IsNaN(rotation.z) || float.IsInfinity(rotation.z)
            || float.IsNaN(rotation.w) || float.IsInfinity(rotation.w))
            throw new InvalidOperationException("PEAK's full Peak owner-to-summit route rotation is invalid.");
        return rotation;
    }

    /// <summary>
    /// Resolves the owner from Sources, applying FullPeakOwner's checks, before building the frame.
    /// </summary>
    internal static PlacementFrame FullPeakFrame(IReadOnlyList<LayoutSegmentSource> Sources,
        PlacementFrame OwnerFrame, PeakAttachmentSource Source)
    {
        var owner = FullPeakOwner(Sources, Source);
        return FullPeakFrame(owner, OwnerFrame, Source);
    }

    /// <summary>
    /// A native owner's own contextual Peak reuses the owner frame unchanged. Any other Peak is
    /// rotated so that its owner-to-summit route follows the world rotation of the owner's first
    /// exit port. Its bridge owner boundary is passed as the frame's first argument, with an offset
    /// that carries it to that world boundary position.
    /// </summary>
    internal static PlacementFrame FullPeakFrame(LayoutSegmentSource Owner, PlacementFrame OwnerFrame,
        PeakAttachmentSource Source)
    {
        if (Owner is NativeOrdinarySegmentSource native && native.ContextualPeak is { } nativePeak
            && ReferenceEquals(nativePeak, Source))
            return OwnerFrame;

        if (Owner.ExitPorts.Count == 0)
            throw new InvalidOperationException("The full Peak owner has no ExitPorts[0] pose.");
        if (Source.ExitPorts.Count == 0)
            throw new InvalidOperationException("PEAK's full Peak route is unavailable.");

        var bridge = Source.BridgeOwnerBoundary;
        var ownerPose = Owner.ExitPorts[0].Pose;
        var worldOwnerBoundary = OwnerFrame.Pose(new Pose(
            Owner.AuthoredPosition(ownerPose), Owner.AuthoredRotation(ownerPose)));
        // A custom owner must have its first exit facing world forward with world up; the
        // threshold allows almost no tilt.
        if (Owner is CustomLayoutSegmentSource
            && (Vector3.Dot(worldOwnerBoundary.rotation * Vector3.forward, Vector3.forward) < 0.999999F
                || Vector3.Dot(worldOwnerBoundary.rotation * Vector3.up, Vector3.up) < 0.999999F))
            throw new InvalidOperationException(
                "A custom full Peak owner requires ExitPorts[0] aligned to world forward and up.");
        var bridgePosition = Source.AuthoredPosition(bridge);
        var sourceRotation = PeakOwnerRouteRotation(Source, bridge);
        // For an owner exit facing world forward, this is just the inverse of the route rotation,
        // which turns the summit route onto world forward.
        var frameRotation = worldOwnerBoundary.rotation * Quaternion.Inverse(sourceRotation);
        return new PlacementFrame(
            bridgePosition, worldOwnerBoundary.position - bridgePosition, frameRotation);
    }

    /// <summary>
    /// Non-Peak sources use the placement frame directly; a Peak attachment goes through its full
    /// Peak frame, which requires the Peak to be the placement's last source.
    /// </summary>
    internal static Vector3 PlacedPosition(Placement Placement, LayoutSegmentSource Source, Pose Pose)
    {
        var local = Source.AuthoredPosition(Pose);
        if (Source is not PeakAttachmentSource peak) return Placement.Frame.Point(local);
        return FullPeakFrame(Placement.Sources, Placement.Frame, peak).Point(local);
    }

    /// <summary>
    /// Returns the bridge owner boundary in the local space of the Peak's segment parent transform,
    /// and throws when the Peak has no bridge root.
    /// </summary>
    internal static Vector3 PeakBridgeOwnerBoundaryLocalPosition(PeakAttachmentSource Source)
    {
        var boundary = Source.BridgeOwnerBoundary;
        if (!Source.BridgeRoot)
            throw new InvalidOperationException("PEAK's native Peak Bridge owner boundary is unavailable.");
        return Source.SegmentParent.transform.InverseTransformPoint(Source.AuthoredPosition(boundary));
    }

    /// <summary>
    /// Moves the attachment so that its authored hash pose lands where the frame maps it; PeakFrame
    /// reads a frame back from the result.
    /// </summary>
    internal static void PlaceFullPeakRoot(PeakAttachmentSource Source, Transform Attachment, PlacementFrame Frame)
    {
        if (!Attachment)
            throw new InvalidOperationException("A full Peak placement lost its root or authored root pose.");
        Attachment.SetPositionAndRotation(
            Frame.Point(Source.AuthoredPosition(Source.HashPose)),
            Frame.Rotate(Source.AuthoredRotation(Source.HashPose)));
    }

    /// <summary>
    /// Recovers a frame from a placed attachment: the rotation is the live rotation relative to the
    /// authored hash rotation. A near-identity result collapses to a translation frame, using the
    /// same test as CreatePlacements.
    /// </summary>
    internal static PlacementFrame PeakFrame(PeakAttachmentSource Source, Transform Attachment)
    {
        if (!Attachment)
            throw new InvalidOperationException("A placed Peak frame lost its live attachment or authored root pose.");
        var local = Source.AuthoredPosition(Source.HashPose);
        var rotation = (Attachment.rotation * Quaternion.Inverse(Source.AuthoredRotation(Source.HashPose))).normalized;
        var position = Attachment.position - local;
        return Math.Abs(Quaternion.Dot(rotation, Quaternion.identity)) >= 0.999999F
            ? new PlacementFrame(position)
            : new PlacementFrame(local, position, rotation);
    }

    /// <summary>
    /// Both the slot's Peak attachment and its Peak source must be set, or this throws.
    /// </summary>
    internal static PlacementFrame PlacedPeakFrame(MapSlot Slot)
    {
        var attachment = Slot.PeakAttachment
            ?? throw new InvalidOperationException("A placed Peak frame lost its attachment.");
        var source = Slot.PeakSource
            ?? throw new InvalidOperationException("A placed Peak frame lost its source.");
        return PeakFrame(source, attachment);
    }

    /// <summary>
    /// Returns the world pose of the single summit exit, carrying the bridge successor rotation,
    /// mapped through the full Peak frame built from the slot's source and frame.
    /// </summary>
    internal static Pose PlacedPeakExitPose(MapSlot Slot)
    {
        var source = Slot.PeakSource;
        if (source == null) throw new InvalidOperationException("A placed Peak exit lost its source.");
        if (source.ExitPorts.Count != 1)
            throw new InvalidOperationException("A placed Peak exit requires one summit port.");
        var local = LogicalPeakExit(source, source.ExitPorts[0]);
        var pose = new Pose(
            source.AuthoredPosition(local.Pose), source.AuthoredRotation(local.Pose));
        var frame = FullPeakFrame(Slot.Source, Slot.Frame, source);
        return frame.Pose(pose);
    }

    /// <summary>
    /// Pose counterpart of PlacedPosition, with the same routing of Peak sources through their full
    /// Peak frame.
    /// </summary>
    internal static Pose PlacedPose(Placement Placement, LayoutSegmentSource Source, Pose Pose)
    {
        var local = new Pose(Source.AuthoredPosition(Pose), Source.AuthoredRotation(Pose));
        if (Source is not PeakAttachmentSource peak) return Placement.Frame.Pose(local);
        return FullPeakFrame(Placement.Sources, Placement.Frame, peak).Pose(local);
    }

    /// <summary>
    /// Creates one entry anchor per link inside the receiving placement's first slot container, so
    /// every placement's Slots must be populated before this runs.
    /// </summary>
    internal static void BindIncomingAnchors(IReadOnlyList<LayoutLink> Links, List<GameObject> CreatedObjects)
    {
        foreach (var link in Links)
        {
            var destinationContainer = link.Next.Slots[0].Container;
            var source = link.Next.Sources[0];
            var localPose = PlacedPose(link.Next, source, link.Transition.Entry);
            // Link index 7 produces the name JALLETIX_Entry_007. The anchor becomes the segment's
            // reconnect spawn and is added to CreatedObjects with the other objects this build
            // creates.
            var entryAnchor = NativeFixtures.CreatePoseAnchor(
                destinationContainer,
                NativeFixtures.Rebase(destinationContainer, localPose),
                $"JALLETIX_Entry_{link.Next.Index:D3}");
            link.Next.Slots[0].Segment.reconnectSpawnPos = entryAnchor;
            CreatedObjects.Add(entryAnchor.gameObject);
        }
    }

    /// <summary>
    /// One placed group of sources sharing a container and frame. Sources, container, frame and
    /// index are fixed at construction, and the supplemental roots are created from the container
    /// and sources at that point. Slots starts empty; Slots, Reuse and AttachmentRespawn are
    /// assigned later.
    /// </summary>
    internal sealed class Placement
    {
        internal Placement(LayoutSegmentSource[] Sources, Transform Container, PlacementFrame Frame, int Index)
        {
            this.Sources = Sources;
            this.Container = Container;
            SupplementalRoots = NativeFeatureSourceContract.SupplementalRootContract.Create(Container, Sources);
            this.Frame = Frame;
            this.Index = Index;
        }

        internal LayoutSegmentSource[] Sources { get; }
        internal Transform Container { get; }
        internal NativeFeatureSourceContract.SupplementalRootContract[] SupplementalRoots { get; }
        internal PlacementFrame Frame { get; }
        internal Vector3 Offset => Frame.Offset;
        internal int Index { get; }
        internal MapSlot[] Slots { get; set; } = Array.Empty<MapSlot>();
        internal bool Reuse { get; set; }
        internal Transform AttachmentRespawn { get; set; }
    }

    /// <summary>
    /// Joins two consecutive placements with the transition that was used to place the second one.
    /// </summary>
    internal sealed class LayoutLink
    {
        internal LayoutLink(Placement Previous, Placement Next, LayoutTransition Transition)
        {
            this.Previous = Previous;
            this.Next = Next;
            this.Transition = Transition;
        }
        internal Placement Previous { get; }
        internal Placement Next { get; }
        internal LayoutTransition Transition { get; }
    }

    /// <summary>
    /// Returns all catalog values plus each native contextual Peak that is not already in the list,
    /// each Peak added once.
    /// </summary>
    internal static List<LayoutSegmentSource> CatalogSources(LayoutSegmentCatalog Catalog)
    {
        var sources = new List<LayoutSegmentSource>(Catalog.AllValues);
        foreach (var source in Catalog.Native.Sources.Values)
            if (source is NativeOrdinarySegmentSource { ContextualPeak: { } peak }
                && !sources.Contains(peak)) sources.Add(peak);
        return sources;
    }

    /// <summary>
    /// Matches each of the handler's first five segment roles to the first native catalog source
    /// with the same role, parent, campfire and biome, and throws if any role lacks an exact match.
    /// The list is then translated so that a composite appears only as its second part, which gives
    /// four entries when a composite closes five raw ones.
    /// </summary>
    internal static List<LayoutSegmentSource> CurrentLayout(LayoutSegmentCatalog Catalog, MapHandler Handler)
    {
        const int count = 5;
        if (Handler.segments == null || Handler.segments.Length < count)
            throw new InvalidOperationException("PEAK's ordinary native segment roles are unavailable.");
        var raw = new List<LayoutSegmentSource>(count);
        for (int role = 0; role < count; role++)
        {
            var segment = Handler.segments[role];
            var parent = segment.segmentParent;
            var campfire = segment.segmentCampfire;
            var biome = segment.biome;
            LayoutSegmentSource match = null;
            foreach (var source in Catalog.AllValues)
            {
                if (source is not NativeOrdinarySegmentSource native) continue;
                // The byte value of the native role must equal the role index in the handler's
                // array.
                if ((byte)native.NativeRole != role
                    || native.SegmentParent != parent || native.SegmentCampfire != campfire
                    || native.NativeBiome != biome) continue;
                match = native;
                break;
            }
            raw.Add(match ?? throw new InvalidOperationException(
                $"The effective map segment at index {role} did not exactly match PEAK's segment catalog."));
        }

        var translated = new List<LayoutSegmentSource>(raw.Count);
        for (int index = 0; index < raw.Count; index++)
        {
            var source = raw[index];
            if (source is NativeOrdinarySegmentSource { NativeRole: Segment.Caldera })
            {
                // Advancing the index to the partner keeps only the partner and stops it from
                // being checked again as its own entry.
                if (++index >= raw.Count || !NativeSegmentCatalog.IsCompositePair(source, raw[index]))
                    throw new InvalidOperationException(
                        $"PEAK's current map layout splits native composite prefix '{source.Id}'.");
                translated.Add(raw[index]);
                continue;
            }
            // A TheKiln entry reaching this point had no Caldera directly before it.
            if (source is NativeOrdinarySegmentSource { NativeRole: Segment.TheKiln })
                throw new InvalidOperationException(
                    $"PEAK's current map layout exposes native composite owner '{source.Id}' without its prefix.");
            translated.Add(source);
        }
        return translated;
    }

    /// <summary>
    /// Needs a following entry that can attach as a Peak; at the end of the plan this returns
    /// false.
    /// </summary>
    internal static bool IsPeakGroup(IReadOnlyList<LayoutSegmentSource> Plan, int Index) =>
        Index + 1 < Plan.Count && LayoutPlan.CanAttachPeak(Plan[Index], Plan[Index + 1]);

    /// <summary>
    /// Needs a following entry that completes a native composite; at the end of the plan this
    /// returns false.
    /// </summary>
    internal static bool IsNativeMountainPair(IReadOnlyList<LayoutSegmentSource> Plan, int Index) =>
        Index + 1 < Plan.Count && NativeSegmentCatalog.IsCompositePair(Plan[Index], Plan[Index + 1]);

    /// <summary>
    /// No boundary is reported once any Peak attachment is selected or when there is no successor.
    /// Otherwise a Nadir gets NadirGate, and a native segment whose bridged contextual Peak is
    /// unselected gets PeakBridge.
    /// </summary>
    internal static NativeProgressionBoundaryKind ProgressionBoundary(
        IReadOnlyList<LayoutSegmentSource> SelectedSources,
        LayoutSegmentSource Source,
        bool HasSuccessor)
    {
        for (int i = 0; i < SelectedSources.Count; i++)
            if (SelectedSources[i] is PeakAttachmentSource) return NativeProgressionBoundaryKind.None;
        if (!HasSuccessor) return NativeProgressionBoundaryKind.None;
        if (Source is NadirLayoutSegmentSource) return NativeProgressionBoundaryKind.NadirGate;
        if (Source is NativeOrdinarySegmentSource native
            && native.ContextualPeak is { } peak && peak.BridgeRoot
            && !Selected(SelectedSources, peak)) return NativeProgressionBoundaryKind.PeakBridge;
        return NativeProgressionBoundaryKind.None;
    }

    /// <summary>
    /// Does nothing outside a mini run. Otherwise it cuts the plan after the first native segment
    /// whose role equals the selected biome setting, and throws if no segment matches.
    /// </summary>
    internal static void ApplyMiniRunTerminal(List<LayoutSegmentSource> Plan)
    {
        if (!RunSettings.isMiniRun)
            return;
        var terminal = (Segment)(byte)RunSettings.GetValue(RunSettings.SETTINGTYPE.Biome, false);
        for (int index = 0; index < Plan.Count; index++)
            if (Plan[index] is NativeOrdinarySegmentSource native && native.NativeRole == terminal)
            {
                // A complete Volcano owner is its two native parts; other roles have no hidden successor.
                var end = index;
                if (native.NativeRole == Segment.Caldera)
                {
                    if (++end >= Plan.Count || !NativeSegmentCatalog.IsCompositePair(native, Plan[end]))
                        throw new InvalidOperationException(
                            $"Mini-run segment {terminal} resolved to an incomplete native composite.");
                }
                // With six entries and the terminal at index 2, the three entries from index 3
                // onward are removed.
                Plan.RemoveRange(end + 1, Plan.Count - end - 1);
                return;
            }
        throw new InvalidOperationException(
            $"The map layout does not contain the selected mini-run segment {terminal}.");
    }

    /// <summary>
    /// Uses a group's last two entries as owner and Peak. The owner's container must exist and
    /// contain the owner's segment parent, and the pair must be attachable. A native owner's own
    /// contextual Peak must share that container and sit inside it, while any other Peak needs an
    /// ordinary owner.
    /// </summary>
    internal static Transform PeakGroupContainer(IReadOnlyList<LayoutSegmentSource> Group)
    {
        var previous = Group[Group.Count - 2];
        var source = Group[Group.Count - 1];
        var container = previous.Container;
        if (!container
            || !LayoutPlan.CanAttachPeak(previous, source) || !TransformOwnership.Contains(container, previous.SegmentParent.transform))
            throw new InvalidOperationException("The ordinary segment cannot own its Peak attachment.");
        if (previous is NativeOrdinarySegmentSource native
            && native.ContextualPeak is { } nativePeak
            && ReferenceEquals(nativePeak, source))
        {
            if (container != source.Container
                || !TransformOwnership.Contains(container, source.SegmentParent.transform))
                throw new InvalidOperationException(
                    "The Volcano or Citadel owner lost its native Peak attachment.");
            return container;
        }
        if (previous is not OrdinaryLayoutSegmentSource)
            throw new InvalidOperationException("The ordinary segment has no pose for its external Peak attachment.");
        return container;
    }

    /// <summary>
    /// Tests membership by reference, so equal but distinct objects do not count.
    /// </summary>
    internal static bool Selected(IReadOnlyList<LayoutSegmentSource> Sources, LayoutSegmentSource Source)
    {
        for (int i = 0; i < Sources.Count; i++)
            if (ReferenceEquals(Sources[i], Source)) return true;
        return false;
    }
}
