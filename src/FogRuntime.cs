/*
 * Takes over the game's native orb fog so that its boundaries follow a placed slot layout instead
 * of the stock map. Capture must run first. It records the handler, its origin array and each
 * FogSphere's active flag and shader scalars. Bind then reads that state, clones one template
 * origin per slot boundary under a projection root, moves each clone to where the slot actually
 * ends, links its Fogwall_Next and Fogwall_Prev children into the slot segments, and publishes the
 * clones as the handler's origins. Harmony patches keep reapplying that array and suppress rising
 * fog on fogless runs, past the last published origin, or in custom segments whose fog mode is not
 * Normal. Release tears the projection down and can put the captured native state back.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library;

/// <summary>
/// Captures PEAK's native fog hierarchy and derives its boundary origins from the final slot plan.
///
/// The native voxel wall-chain keeps using PEAK's own components and materials.
/// </summary>
internal static class FogRuntime
{
    /// <summary>
    /// Handler recorded by Capture. Bind requires it to still be alive, and Release hands it back
    /// and clears it.
    /// </summary>
    private static OrbFogHandler Owner;
    /// <summary>
    /// Origin array as it was at capture time. It is restored into the handler when Bind fails or
    /// Release restores, and RequireEnabledNativeTemplate searches it.
    /// </summary>
    private static FogSphereOrigin[] CapturedOrigins = [];
    /// <summary>
    /// Array most recently published by Bind. OriginPatch pushes it back into the handler before
    /// every SetFogOrigin call. It is empty when nothing is published and on fogless runs.
    /// </summary>
    private static FogSphereOrigin[] BoundOrigins = [];
    /// <summary>
    /// Set only by PublishBinding. The patches compare against it so they act only on the handler
    /// that Bind configured.
    /// </summary>
    private static OrbFogHandler BoundOwner;
    private static RunEnvironmentConfiguration BoundConfiguration;
    /// <summary>
    /// Active flag and shader scalars of every FogSphere under the handler at capture time,
    /// inactive spheres included.
    /// </summary>
    private static FogSphereSnapshot[] Spheres = [];
    /// <summary>
    /// Parent of every cloned origin, or the single inactive placeholder on fogless runs. It is
    /// destroyed and rebuilt on each Bind.
    /// </summary>
    private static GameObject ProjectionRoot;

    /// <summary>
    /// Resets only the published binding. Owner, the captured origins and the sphere snapshots
    /// survive, so a later Bind can reuse them.
    /// </summary>
    private static void ClearBinding()
    {
        BoundOwner = null;
        BoundConfiguration = null;
        BoundOrigins = [];
    }

    /// <summary>
    /// Called only after every clone and wall link is in place, so the patches never act on a
    /// half-built binding.
    /// </summary>
    private static void PublishBinding(
        OrbFogHandler Handler,
        FogSphereOrigin[] Origins,
        RunEnvironmentConfiguration Configuration)
    {
        BoundOrigins = Origins;
        BoundOwner = Handler;
        BoundConfiguration = Configuration;
    }

    /// <summary>
    /// Clears any earlier binding before looking at the new handler, so the patches stop touching
    /// the old one even if this call throws.
    /// </summary>
    internal static void Capture(MapHandler MapOwner)
    {
        ClearBinding();
        OrbFogHandler Handler = Singleton<OrbFogHandler>.Instance;
        // The singleton must live in the same scene as the map; a handler left over from another
        // scene is rejected.
        if (!Handler || Handler.gameObject.scene != MapOwner.gameObject.scene)
        {
            throw new InvalidOperationException(
                "PEAK's native fog handler does not belong to the map scene.");
        }

        Owner = Handler;
        FogSphereOrigin[] Origins = Handler.origins;
        // The handler's own array is cloned so CapturedOrigins does not share it with the handler.
        // When that array is null or empty, the fallback collects origins from the handler's whole
        // root hierarchy, and only from active objects because includeInactive is not passed.
        CapturedOrigins = Origins is not null && Origins.Length > 0
            ? (FogSphereOrigin[])Origins.Clone()
            : Handler.transform.root.GetComponentsInChildren<FogSphereOrigin>();
        // Inactive spheres are included so that RestoreSpheres can later return them to their
        // inactive state.
        FogSphere[] Components = Handler.GetComponentsInChildren<FogSphere>(true);
        Spheres = Array.ConvertAll(Components, Component => new FogSphereSnapshot(Component));
    }

    internal static void Bind(MapSlot[] Slots, RunEnvironmentConfiguration Configuration)
    {
        if (Configuration is null)
        {
            throw new ArgumentNullException(nameof(Configuration));
        }

        // The binding is cleared before any work, so during the build and after a failure the
        // patches treat the handler as unbound.
        ClearBinding();
        OrbFogHandler Handler = Owner;
        if (!Handler)
        {
            throw new InvalidOperationException(
                "PEAK's captured fog handler is no longer available.");
        }

        bool Succeeded = false;
        try
        {
            // Destroying the previous projection and restoring sphere active flags first means
            // repeated Bind calls all start from the captured baseline.
            if (ProjectionRoot)
            {
                UnityEngine.Object.DestroyImmediate(ProjectionRoot);
            }
            RestoreSpheres(Spheres);

            // Fogless path: one inactive placeholder serves as both walls of every slot, and the
            // handler gets an empty origin array.
            if (Configuration.Fogless)
            {
                ProjectionRoot = new GameObject("JALLETIX_FoglessWall");
                ProjectionRoot.transform.SetParent(Handler.transform.root, false);
                ProjectionRoot.SetActive(false);

                FogSphereOrigin[] DisabledOrigins = [];
                Handler.origins = DisabledOrigins;
                foreach (MapSlot Slot in Slots)
                {
                    Slot.Segment.wallNext = ProjectionRoot;
                    Slot.Segment.wallPrevious = ProjectionRoot;
                }

                if (Handler.sphere)
                {
                    // BoundOwner is still null here, so OriginPatch's prefix leaves the empty
                    // array alone. The suppression is applied explicitly once PublishBinding has
                    // run.
                    Handler.SetFogOrigin(Map.Index);
                    DisableSpheres(Handler);
                }
                PublishBinding(Handler, DisabledOrigins, Configuration);
                ApplyRisingFogState(Handler);
                Succeeded = true;
                return;
            }

            ProjectionRoot = new GameObject("JALLETIX_FogOrigins");
            ProjectionRoot.transform.SetParent(Handler.transform.root, false);

            // There is one boundary between each adjacent pair of slots. For example, 4 slots give
            // 3 boundaries. If the last two slots are a peak attachment followed by a Nadir, only
            // 2 are published. Zero slots gives 0 without going negative.
            int BoundaryCount = Math.Max(0, Slots.Length - 1);
            FogSphereOrigin[] Published = new FogSphereOrigin[
                BoundaryCount - (EndsWithPeakAttachmentNadir(Slots) ? 1 : 0)];
            // A single slot has no boundary, so it gets an inactive placeholder as its wallNext.
            if (Slots.Length == 1)
            {
                GameObject SoleWall = new("JALLETIX_WallNext_000");
                SoleWall.transform.SetParent(ProjectionRoot.transform, false);
                SoleWall.SetActive(false);
                Slots[0].Segment.wallNext = SoleWall;
            }

            // Both wall arrays are indexed by boundary. The second loop needs them after every
            // clone exists.
            GameObject[] Walls = new GameObject[BoundaryCount];
            GameObject[] PreviousWalls = new GameObject[BoundaryCount];
            for (int Index = 0; Index < BoundaryCount; Index++)
            {
                // Placed reports whether the template already stands at its placed position, in
                // which case the slot Offset is not added to the clone's transform.
                FogSphereOrigin Template = SelectTemplate(Slots, Index, out bool Placed);
                // Exactly one origin component on the template guarantees that GetComponent on the
                // clone returns the copy of that same origin.
                if (Template.gameObject.GetComponents<FogSphereOrigin>().Length != 1)
                {
                    throw new InvalidOperationException(
                        "The " + Slots[Index].Source.Id + " fog origin is ambiguous.");
                }

                // Passing true keeps the template's world pose when the clone is parented under
                // the projection root.
                GameObject Projection = UnityEngine.Object.Instantiate(
                    Template.gameObject,
                    ProjectionRoot.transform,
                    true);
                Projection.name = $"JALLETIX_FogOrigin_{Index:D3}";
                FogSphereOrigin Origin = Projection.GetComponent<FogSphereOrigin>();
                // The final peak-attachment-to-Nadir boundary still gets a clone for its walls,
                // but its origin falls past the published array.
                if (Index < Published.Length)
                {
                    Published[Index] = Origin;
                }
                Walls[Index] = RequireUniqueChild(Projection.transform, "Fogwall_Next");
                PreviousWalls[Index] = RequireUniqueChild(Projection.transform, "Fogwall_Prev");
                // Same test as UsesVisualFog. Terminal visual slots are placed by their exit point
                // rather than by the slot offset.
                bool VisualFog = Slots[Index].PeakAttachment ||
                    Slots[Index].Source is NadirLayoutSegmentSource ||
                    (Slots[Index].Source is NativeOrdinarySegmentSource Native &&
                     Native.ContextualPeak is not null && !Slots[Index].PeakAttachment);
                if (VisualFog)
                {
                    // The whole clone shifts so its Fogwall_Next lands on the slot's exit. For
                    // example, an exit at (0,10,50) with the wall at (0,4,20) gives a delta of
                    // (0,6,30).
                    Vector3 SourceExit = Slots[Index].PeakAttachment
                        ? PlacementPlan.PlacedPeakExitPose(Slots[Index]).position
                        : Slots[Index].PlacedExit;
                    Vector3 ExitDelta = SourceExit - Walls[Index].transform.position;
                    Projection.transform.position += ExitDelta;
                    PlacementFrame NextFrame = Slots[Index + 1].Frame;
                    // When the next slot's frame is rotated, the clone turns around the wall point
                    // that was just placed, so that point stays fixed.
                    if (NextFrame.Rotated)
                    {
                        Vector3 Pivot = Walls[Index].transform.position;
                        Projection.transform.SetPositionAndRotation(
                            Pivot + NextFrame.Direction(Projection.transform.position - Pivot),
                            NextFrame.Rotate(Projection.transform.rotation));
                    }
                    // The same delta moves the origin's trigger values. Continuing the example,
                    // moveOnHeight rises by 6 and moveOnForward by 30. The x component and the
                    // rotation do not affect them.
                    Origin.moveOnHeight += ExitDelta.y;
                    Origin.moveOnForward += ExitDelta.z;
                }
                else
                {
                    // Custom segments take absolute y and z from the authoring FogBeginAnchor when
                    // anchors exist. Otherwise they keep the clone-local values.
                    if (Slots[Index].Source is CustomLayoutSegmentSource)
                    {
                        JalletixBiomePrefabAnchors Anchors = Slots[Index].CustomResolved?
                            .AuthoringAnchors;
                        if (Anchors)
                        {
                            Origin.moveOnHeight = Anchors.FogBeginAnchor.position.y;
                            Origin.moveOnForward = Anchors.FogBeginAnchor.position.z;
                        }
                    }
                    else if (!Placed)
                    {
                        Projection.transform.position += Slots[Index].Offset;
                    }
                    // For every non-custom slot the origin values shift by the Offset's y and z,
                    // whether or not the transform itself was moved.
                    if (Slots[Index].Source is not CustomLayoutSegmentSource)
                    {
                        Origin.moveOnHeight += Slots[Index].Offset.y;
                        Origin.moveOnForward += Slots[Index].Offset.z;
                    }
                }
                // Clones stay inactive until the move and the value edits are finished.
                Projection.SetActive(true);
            }

            // Second pass: linking needs every clone in place, because each boundary touches both
            // the left and the right slot.
            for (int Index = 0; Index < BoundaryCount; Index++)
            {
                // Peak zone boundaries get no walls at all. Both children are destroyed and both
                // segment references are nulled.
                if (IsPeakZoneBoundary(Slots, Index))
                {
                    UnityEngine.Object.DestroyImmediate(Walls[Index]);
                    UnityEngine.Object.DestroyImmediate(PreviousWalls[Index]);
                    Slots[Index].Segment.wallNext = null;
                    Slots[Index + 1].Segment.wallPrevious = null;
                    continue;
                }
                // On a progression boundary the forward wall is disabled and unlinked, while the
                // next slot still receives its previous wall.
                if (Slots[Index].ProgressionBoundary is not
                    NativeProgressionBoundaryKind.None)
                {
                    Walls[Index].SetActive(false);
                    Slots[Index].Segment.wallNext = null;
                }
                else
                {
                    Slots[Index].Segment.wallNext = Walls[Index];
                }
                Slots[Index + 1].Segment.wallPrevious = PreviousWalls[Index];
            }
            Handler.origins = Published;
            PublishBinding(Handler, Published, Configuration);
            if (Handler.sphere)
            {
                // This call passes through OriginPatch, which reapplies BoundOrigins and then the
                // rising-fog suppression.
                Handler.SetFogOrigin(Map.Index);
            }
            Succeeded = true;
        }
        finally
        {
            // Any exception leaves no binding, no projection and the captured origin array back in
            // the handler. The sphere active flags stay as RestoreSpheres left them.
            if (!Succeeded)
            {
                ClearBinding();
                if (ProjectionRoot)
                {
                    UnityEngine.Object.DestroyImmediate(ProjectionRoot);
                }
                Handler.origins = CapturedOrigins;
                ProjectionRoot = null;
            }
        }
    }

    /// <summary>
    /// Chooses the origin to clone for the boundary after Slots[Index]. The placed segment's origin
    /// is preferred over the source segment's. Placed is true only for custom slots and for
    /// templates found through the placed segment.
    /// </summary>
    private static FogSphereOrigin SelectTemplate(
        IReadOnlyList<MapSlot> Slots,
        int Index,
        out bool Placed)
    {
        MapSlot Slot = Slots[Index];
        if (Slot.Source is CustomLayoutSegmentSource)
        {
            Placed = true;
            return Slot.CustomResolved?.Runtime.FogOrigin
                ?? throw new InvalidOperationException(
                    "Custom segment '" + Slot.Source.Id +
                    "' has no resolved clone-local fog origin.");
        }
        // An internal composite boundary needs one origin that owns both the left slot's wallNext
        // and the right slot's wallPrevious. The placed hierarchy is tried first, then the source
        // hierarchy.
        if (IsInternalCompositeBoundary(Slots, Index))
        {
            MapSlot Right = Slots[Index + 1];
            FogSphereOrigin Placement = FogOriginAncestor(Slot.Segment.wallNext);
            if (FogOriginContract.IsNativeTemplate(Placement, true) &&
                RequireUniqueChild(Placement.transform, "Fogwall_Next") == Slot.Segment.wallNext &&
                RequireUniqueChild(Placement.transform, "Fogwall_Prev") ==
                    Right.Segment.wallPrevious)
            {
                Placed = true;
                return Placement;
            }
            FogSphereOrigin Source = FogOriginAncestor(Slot.Source.WallNext);
            if (FogOriginContract.IsNativeTemplate(Source, true) &&
                RequireUniqueChild(Source.transform, "Fogwall_Next") == Slot.Source.WallNext &&
                RequireUniqueChild(Source.transform, "Fogwall_Prev") ==
                    Right.Source.WallPrevious)
            {
                Placed = false;
                return Source;
            }
            throw new InvalidOperationException(
                "The " + Slot.Source.Id + "/" + Right.Source.Id +
                " internal fog boundary is invalid.");
        }
        // Ordinary boundaries only need the origin above wallNext, checked with the flag set to
        // false.
        FogSphereOrigin PlacementTemplate = FogOriginAncestor(Slot.Segment.wallNext);
        if (FogOriginContract.IsNativeTemplate(PlacementTemplate, false))
        {
            Placed = true;
            return PlacementTemplate;
        }
        FogSphereOrigin SourceTemplate = FogOriginAncestor(Slot.Source.WallNext);
        if (FogOriginContract.IsNativeTemplate(SourceTemplate, false))
        {
            Placed = false;
            return SourceTemplate;
        }
        // A visual terminal slot with no origin of its own borrows the first captured native
        // template.
        if (UsesVisualFog(Slot))
        {
            Placed = false;
            return RequireEnabledNativeTemplate();
        }
        throw new InvalidOperationException(
            "The " + Slot.Source.Id + " fog origin was not found.");
    }

    /// <summary>
    /// Both sides must be the same occurrence in the same container, and the catalog must list the
    /// two sources as a composite pair. The first check also keeps Index + 1 in range.
    /// </summary>
    private static bool IsInternalCompositeBoundary(
        IReadOnlyList<MapSlot> Slots,
        int Index)
    {
        return Index + 1 < Slots.Count &&
            Slots[Index].Occurrence == Slots[Index + 1].Occurrence &&
            Slots[Index].Container == Slots[Index + 1].Container &&
            NativeSegmentCatalog.IsCompositePair(
                Slots[Index].Source,
                Slots[Index + 1].Source);
    }

    private static bool UsesVisualFog(MapSlot Slot)
    {
        // PEAK treats final Nadir and contextual final Peak as visual terminal geometry.
        return Slot.PeakAttachment || Slot.Source is NadirLayoutSegmentSource ||
            (Slot.Source is NativeOrdinarySegmentSource Native && Native.ContextualPeak is not null &&
             !Slot.PeakAttachment);
    }

    /// <summary>
    /// True when the layout ends with a peak attachment followed directly by a Nadir. That last
    /// boundary is then left out of the published origins.
    /// </summary>
    private static bool EndsWithPeakAttachmentNadir(IReadOnlyList<MapSlot> Slots)
    {
        return Slots.Count >= 2 && Slots[Slots.Count - 2].PeakAttachment &&
            Slots[Slots.Count - 1].Source is NadirLayoutSegmentSource;
    }

    /// <summary>
    /// Index + 1 must be a valid slot, which holds because callers loop only up to BoundaryCount.
    /// </summary>
    private static bool IsPeakZoneBoundary(IReadOnlyList<MapSlot> Slots, int Index)
    {
        return Slots[Index].ProgressionBoundary == NativeProgressionBoundaryKind.PeakBridge ||
            Slots[Index].PeakAttachment ||
            (Slots[Index + 1].PeakAttachment && Slots[Index].Occurrence == Slots[Index + 1].Occurrence);
    }

    /// <summary>
    /// Returns the first captured origin that passes IsNativeTemplate with the flag false, and
    /// throws when none does.
    /// </summary>
    private static FogSphereOrigin RequireEnabledNativeTemplate()
    {
        foreach (FogSphereOrigin Candidate in CapturedOrigins)
        {
            if (FogOriginContract.IsNativeTemplate(Candidate, false))
            {
                return Candidate;
            }
        }

        throw new InvalidOperationException(
            "PEAK's enabled native fog-wall template was not found.");
    }

    /// <summary>
    /// The checks run in a fixed order. Native base map ownership wins first. An unbound handler or
    /// an unpublished layout never suppresses. A fogless run always does. A negative currentID does
    /// not. An index at or past the published count does: with 3 published origins, currentID 3
    /// suppresses. Otherwise only a registered custom segment whose FogMode is not Normal
    /// suppresses.
    /// </summary>
    private static bool SuppressesRisingFog(OrbFogHandler Handler)
    {
        if (NativeBaseMap.OwnsFog(Handler))
        {
            return true;
        }
        if (BoundOwner != Handler || !Map.HasPublishedLayout)
        {
            return false;
        }
        if (BoundConfiguration?.Fogless == true)
        {
            return true;
        }

        int Current = Handler.currentID;
        if (Current < 0)
        {
            return false;
        }
        if (Current >= BoundOrigins.Length)
        {
            return true;
        }
        if (Current < Map.Slots.Length && Map.Slots[Current].Source is
            CustomLayoutSegmentSource Custom &&
            Custom.Registration is not null)
        {
            return Custom.Registration.FogMode != JalletixFogMode.Normal;
        }
        return false;
    }

    /// <summary>
    /// When suppression is off, only the captured active flags come back, not the scalars. When it
    /// is on, the handler is marked as arrived and not moving, the fog shader values are zeroed,
    /// the local character leaves fog, and the extra sphere objects are deactivated.
    /// </summary>
    private static void ApplyRisingFogState(OrbFogHandler Handler)
    {
        if (NativeBaseMap.ApplyFogless(Handler))
        {
            return;
        }
        if (BoundOwner != Handler || !Map.HasPublishedLayout)
        {
            return;
        }
        if (!SuppressesRisingFog(Handler))
        {
            RestoreSpheres(Spheres);
            return;
        }
        Handler.currentWaitTime = 0f;
        Handler.hasArrived = true;
        Handler.isMoving = false;
        // syncCounter is raised to at least 5 and never lowered.
        if (Handler.syncCounter < 5f)
        {
            Handler.syncCounter = 5f;
        }
        for (int Index = 0; Index < Spheres.Length; Index++)
        {
            FogSphere Sphere = Spheres[Index].Sphere;
            if (Sphere)
            {
                Sphere.ENABLE = 0f;
                Sphere.REVEAL_AMOUNT = 0f;
            }
        }
        Character LocalCharacter = Character.localCharacter;
        if (LocalCharacter)
        {
            CharacterData Data = LocalCharacter.data;
            if (Data is not null)
            {
                Data.isInFog = false;
            }
        }
        if (Handler.sphere)
        {
            DisableSpheres(Handler);
        }
    }

    /// <summary>
    /// Used as a Harmony prefix: returning false skips the original method, and the suppression is
    /// applied in its place.
    /// </summary>
    private static bool AllowRisingFog(OrbFogHandler Handler)
    {
        if (!SuppressesRisingFog(Handler))
        {
            return true;
        }
        ApplyRisingFogState(Handler);
        return false;
    }

    /// <summary>
    /// Replaces the single Mathf.Approximately call in SetSharderVars, so it first repeats that
    /// comparison. It also reports false on a non-final Nadir slot. With 5 slots, currentID 2
    /// holding a Nadir gives false, while currentID 4 falls through to true.
    /// </summary>
    private static bool GameplayFogEnabled(float Value, float Expected)
    {
        if (!Mathf.Approximately(Value, Expected))
        {
            return false;
        }
        if (NativeBaseMap.FoglessActive)
        {
            return false;
        }
        if (!BoundOwner || !Map.HasPublishedLayout)
        {
            return true;
        }

        // BoundOwner is alive here, so its currentID selects the slot to test.
        int Index = BoundOwner.currentID;
        return !SuppressesRisingFog(BoundOwner) &&
            (Index < 0 || Index >= Map.Slots.Length - 1 ||
             Map.Slots[Index].Source is not NadirLayoutSegmentSource);
    }

    /// <summary>
    /// Walks from the wall up to the scene root and requires at most one origin on the whole chain.
    /// A second one anywhere throws rather than choosing the nearer. A null or destroyed wall
    /// yields null.
    /// </summary>
    private static FogSphereOrigin FogOriginAncestor(GameObject Wall)
    {
        if (!Wall)
        {
            return null;
        }
        FogSphereOrigin Match = null;
        for (Transform Parent = Wall.transform; Parent; Parent = Parent.parent)
        {
            FogSphereOrigin[] Origins = Parent.GetComponents<FogSphereOrigin>();
            if (Origins.Length > 1 || (Origins.Length == 1 && Match))
            {
                throw new InvalidOperationException(
                    "The fog origin above " + Wall.name + " is ambiguous.");
            }
            if (Origins.Length == 1)
            {
                Match = Origins[0];
            }
        }
        return Match;
    }

    /// <summary>
    /// Searches the hierarchy, including inactive objects and its own root, for exactly one object
    /// with this name. It throws on none or on duplicates.
    /// </summary>
    private static GameObject RequireUniqueChild(Transform Hierarchy, string Name)
    {
        Transform Match = null;
        Transform[] Descendants = Hierarchy.GetComponentsInChildren<Transform>(true);
        for (int Index = 0; Index < Descendants.Length; Index++)
        {
            if (Descendants[Index].name == Name)
            {
                if (Match)
                {
                    throw new InvalidOperationException(
                        "The fog hierarchy contains more than one " + Name + ".");
                }
                Match = Descendants[Index];
            }
        }
        if (!Match)
        {
            throw new InvalidOperationException(
                "The fog hierarchy contains no " + Name + ".");
        }
        return Match.gameObject;
    }

    /// <summary>
    /// All static state is cleared before any cleanup runs, so it is already empty even if
    /// destruction or restoration throws.
    /// </summary>
    internal static void Release(bool RestoreNative)
    {
        OrbFogHandler Handler = Owner;
        FogSphereOrigin[] Origins = CapturedOrigins;
        FogSphereSnapshot[] CapturedSpheres = Spheres;
        GameObject Root = ProjectionRoot;
        ClearBinding();
        Owner = null;
        CapturedOrigins = [];
        Spheres = [];
        ProjectionRoot = null;
        List<Exception> Failures = null;
        if (Root)
        {
            // Each cleanup step runs through CleanupOperations.Capture, so a failure in one step
            // does not stop the later ones.
            CleanupOperations.Capture(ref Failures, () => UnityEngine.Object.DestroyImmediate(Root));
        }
        if (RestoreNative && Handler)
        {
            CleanupOperations.Capture(ref Failures, () => Handler.origins = Origins);
        }
        if (RestoreNative)
        {
            // Only Release restores the shader scalars as well as the active flags.
            CleanupOperations.Capture(ref Failures, () => RestoreSpheres(CapturedSpheres, true));
        }
        // A single failure is rethrown on its own, while several are wrapped together in one
        // AggregateException.
        if (Failures is { Count: 1 })
        {
            ExceptionPropagation.Throw(Failures[0]);
        }
        if (Failures is not null)
        {
            throw new AggregateException("Fog projection release failed.", Failures);
        }
    }

    /// <summary>
    /// The handler's own object is skipped so the handler component itself stays active.
    /// </summary>
    private static void DisableSpheres(OrbFogHandler Handler)
    {
        for (int Index = 0; Index < Spheres.Length; Index++)
        {
            FogSphere Sphere = Spheres[Index].Sphere;
            if (Sphere && Sphere.gameObject != Handler.gameObject)
            {
                Sphere.gameObject.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Each sphere is handled independently: destroyed spheres are skipped, and a failure on one
    /// does not stop the rest. Errors are thrown afterwards in the same way as in Release.
    /// </summary>
    private static void RestoreSpheres(
        FogSphereSnapshot[] CapturedSpheres,
        bool RestoreScalars = false)
    {
        List<Exception> Failures = null;
        for (int Index = 0; Index < CapturedSpheres.Length; Index++)
        {
            try
            {
                FogSphereSnapshot Captured = CapturedSpheres[Index];
                if (!Captured.Sphere)
                {
                    continue;
                }
                if (RestoreScalars)
                {
                    Captured.Sphere.ENABLE = Captured.Enable;
                    Captured.Sphere.REVEAL_AMOUNT = Captured.Reveal;
                }
                Captured.Sphere.gameObject.SetActive(Captured.Active);
            }
            catch (Exception E)
            {
                (Failures ??= []).Add(E);
            }
        }
        if (Failures is { Count: 1 })
        {
            ExceptionPropagation.Throw(Failures[0]);
        }
        if (Failures is not null)
        {
            throw new AggregateException("Fog sphere restoration failed.", Failures);
        }
    }

    /// <summary>
    /// Immutable record of one sphere's state at capture time. It keeps the component reference so
    /// the sphere can be restored later.
    /// </summary>
    private readonly struct FogSphereSnapshot
    {
        internal FogSphereSnapshot(FogSphere Sphere)
        {
            this.Sphere = Sphere;
            Active = Sphere.gameObject.activeSelf;
            Enable = Sphere.ENABLE;
            Reveal = Sphere.REVEAL_AMOUNT;
        }

        internal FogSphere Sphere { get; }
        internal bool Active { get; }
        internal float Enable { get; }
        internal float Reveal { get; }
    }

    /// <summary>
    /// Once the handler starts, the published binding is reapplied, because Start may run after
    /// Bind.
    /// </summary>
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.Start))]
    private static class StartPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OrbFogHandler __instance)
        {
            ApplyBinding(__instance);
        }
    }

    /// <summary>
    /// The prefix keeps the handler reading the published array even if something else reassigned
    /// origins. The postfix then reapplies the suppression for the new current origin.
    /// </summary>
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.SetFogOrigin))]
    private static class OriginPatch
    {
        [HarmonyPrefix]
        private static void Prefix(OrbFogHandler __instance)
        {
            if (BoundOwner == __instance && Map.HasPublishedLayout)
            {
                __instance.origins = BoundOrigins;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(OrbFogHandler __instance)
        {
            ApplyRisingFogState(__instance);
        }
    }

    /// <summary>
    /// The postfix defers to the native base map. The transpiler swaps the one Mathf.Approximately
    /// call in SetSharderVars for GameplayFogEnabled, which has the same signature, so the
    /// evaluation stack is unchanged.
    /// </summary>
    [HarmonyPatch(typeof(FogSphere), nameof(FogSphere.SetSharderVars))]
    private static class GameplayTailPatch
    {
        [HarmonyPostfix]
        private static void Postfix(FogSphere __instance)
        {
            NativeBaseMap.ApplyFogless(__instance);
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions)
        {
            MethodInfo Approximately = AccessTools.DeclaredMethod(
                typeof(Mathf),
                nameof(Mathf.Approximately),
                [typeof(float), typeof(float)]) ??
                throw new MissingMethodException(
                    typeof(Mathf).FullName,
                    nameof(Mathf.Approximately));
            MethodInfo Replacement = new Func<float, float, bool>(GameplayFogEnabled).Method;
            bool Replaced = false;
            foreach (CodeInstruction Instruction in Instructions)
            {
                if (Instruction.Calls(Approximately))
                {
                    // Finding zero matches or more than one is treated as a mismatch with the game
                    // code, and patching fails instead of guessing.
                    if (Replaced)
                    {
                        throw new AmbiguousMatchException(
                            "FogSphere's gameplay fog condition is ambiguous.");
                    }
                    // The replacement is static, so a plain call is used whatever opcode the
                    // original call had.
                    Instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    Instruction.operand = Replacement;
                    Replaced = true;
                }
                yield return Instruction;
            }
            if (!Replaced)
            {
                throw new MissingMethodException(
                    "FogSphere's gameplay fog condition was not found.");
            }
        }
    }

    /// <summary>
    /// Covers the three methods that start or drive the fog's movement. Each one is skipped while
    /// suppression holds.
    /// </summary>
    [HarmonyPatch]
    private static class MovementPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(
                typeof(OrbFogHandler),
                nameof(OrbFogHandler.StartMovingRPC))
                ?? throw new MissingMethodException(
                    typeof(OrbFogHandler).FullName,
                    nameof(OrbFogHandler.StartMovingRPC));
            yield return AccessTools.DeclaredMethod(
                typeof(OrbFogHandler),
                nameof(OrbFogHandler.WaitToMove))
                ?? throw new MissingMethodException(
                    typeof(OrbFogHandler).FullName,
                    nameof(OrbFogHandler.WaitToMove));
            yield return AccessTools.DeclaredMethod(
                typeof(OrbFogHandler),
                nameof(OrbFogHandler.Move))
                ?? throw new MissingMethodException(
                    typeof(OrbFogHandler).FullName,
                    nameof(OrbFogHandler.Move));
        }

        [HarmonyPrefix]
        private static bool Prefix(OrbFogHandler __instance) => AllowRisingFog(__instance);
    }

    /// <summary>
    /// After fog sync and init RPCs run, the suppression is reapplied on top of whatever state they
    /// wrote.
    /// </summary>
    [HarmonyPatch]
    private static class SyncPatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            yield return AccessTools.DeclaredMethod(
                typeof(OrbFogHandler),
                nameof(OrbFogHandler.RPCA_SyncFog))
                ?? throw new MissingMethodException(
                    typeof(OrbFogHandler).FullName,
                    nameof(OrbFogHandler.RPCA_SyncFog));
            yield return AccessTools.DeclaredMethod(
                typeof(OrbFogHandler),
                nameof(OrbFogHandler.RPC_InitFog))
                ?? throw new MissingMethodException(
                    typeof(OrbFogHandler).FullName,
                    nameof(OrbFogHandler.RPC_InitFog));
        }

        [HarmonyPostfix]
        private static void Postfix(OrbFogHandler __instance)
        {
            ApplyRisingFogState(__instance);
        }
    }

    /// <summary>
    /// The catch-up coroutine is wrapped only for the bound handler during an active map, or for a
    /// natively owned handler.
    /// </summary>
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.WaitForFogCatchUp))]
    private static class CatchUpPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OrbFogHandler __instance, ref IEnumerator __result)
        {
            if ((BoundOwner == __instance && Map.Active) ||
                NativeBaseMap.OwnsFog(__instance))
            {
                __result = FollowFogCatchUp(__instance, __result, __instance.currentID);
            }
        }
    }

    /// <summary>
    /// Reports the current segment as not fogging while suppression holds. An unbound handler falls
    /// through to the original getter.
    /// </summary>
    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.IsFoggingCurrentSegment), MethodType.Getter)]
    private static class FoggingQueryPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            OrbFogHandler Handler = BoundOwner;
            if (!Handler || !SuppressesRisingFog(Handler))
            {
                return true;
            }
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(OrbFogHandler), nameof(OrbFogHandler.WaitForReveal))]
    private static class RevealPatch
    {
        [HarmonyPostfix]
        private static void Postfix(OrbFogHandler __instance, ref IEnumerator __result)
        {
            if ((BoundOwner == __instance && Map.Active) ||
                NativeBaseMap.OwnsFog(__instance))
            {
                __result = FollowReveal(__instance, __result, __instance.currentID);
            }
        }
    }

    /// <summary>
    /// Reapplies the published origins and the suppression to a handler that starts after Bind has
    /// run.
    /// </summary>
    private static void ApplyBinding(OrbFogHandler Handler)
    {
        if (NativeBaseMap.ApplyFogless(Handler))
        {
            return;
        }
        if (BoundOwner != Handler || !Map.HasPublishedLayout)
        {
            return;
        }
        Handler.origins = BoundOrigins;
        if (Handler.sphere)
        {
            Handler.SetFogOrigin(Map.Index);
        }
        ApplyRisingFogState(Handler);
    }

    /// <summary>
    /// Steps the native routine only while the handler stays on the origin it started with. If it
    /// starts at 2 and currentID becomes 3, the wrapper stops without stepping it again.
    /// Suppression is reapplied on each step and once more at the end.
    /// </summary>
    private static IEnumerator FollowFogCatchUp(
        OrbFogHandler Handler,
        IEnumerator Routine,
        int OriginIndex)
    {
        while (Handler.currentID == OriginIndex && Routine.MoveNext())
        {
            if (SuppressesRisingFog(Handler))
            {
                ApplyRisingFogState(Handler);
            }
            yield return Routine.Current;
        }
        if (Handler.currentID == OriginIndex && SuppressesRisingFog(Handler))
        {
            ApplyRisingFogState(Handler);
        }
    }

    /// <summary>
    /// Like FollowFogCatchUp, except that a completed reveal on a slot whose native role is
    /// TheKiln, with suppression off, resets the fog origin to the current map index.
    /// </summary>
    private static IEnumerator FollowReveal(
        OrbFogHandler Handler,
        IEnumerator Routine,
        int OriginIndex)
    {
        while (Handler.currentID == OriginIndex && Routine.MoveNext())
        {
            if (SuppressesRisingFog(Handler))
            {
                ApplyRisingFogState(Handler);
            }
            yield return Routine.Current;
        }
        if (Handler.currentID != OriginIndex)
        {
            yield break;
        }
        if (SuppressesRisingFog(Handler))
        {
            ApplyRisingFogState(Handler);
            yield break;
        }
        if (BoundOwner == Handler && Map.Active &&
            Map.Index >= 0 && Map.Index < Map.Slots.Length &&
            Map.Slots[Map.Index].NativeRole == Segment.TheKiln &&
            Handler.sphere)
        {
            Handler.SetFogOrigin(Map.Index);
        }
    }
}
