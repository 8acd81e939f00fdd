/*
 * Shape checks for climbing fixtures that return null when a rest point or hanging rope is usable,
 * and otherwise a message for the first rule it breaks. Each source-level Failure checks profile,
 * timing and hook settings first. It then passes plain values for ID, model, anchors and sizes to
 * a shape overload. Those overloads share OwnedPresentation. It requires a model under the owner
 * that is found once activated and carries an enabled renderer with a mesh. All hierarchy tests go
 * through TransformOwnership.
 */
namespace JALLETIX.Library;

using UnityEngine;

internal static class JalletixClimbingFixtureShape
{
    internal static string? Failure(JalletixRestPointAuthoring Source)
    {
        // A missing or disabled component fails before any of its fields are read.
        if (!Source || !Source.enabled)
        {
            return "Rest Point needs an enabled source and a stable local ID.";
        }

        // Only the safe-permanent and fragile mounted-tool profiles are accepted, each with a
        // Jungle or Native model.
        if ((Source.Profile != JalletixRestPointProfile.NativeSafePermanent &&
            Source.Profile != JalletixRestPointProfile.NativeFragileMountedTool) ||
            (Source.MountedModel != JalletixMountedToolModel.Jungle &&
             Source.MountedModel != JalletixMountedToolModel.Native))
        {
            return "Rest Point has an unsupported mounted-tool profile.";
        }
        // Generated terrain placement is allowed only for the fragile profile, and the insertion
        // offset must pass CanEncode under either placement.
        if ((Source.Placement != JalletixRestPointPlacement.Explicit &&
             Source.Placement != JalletixRestPointPlacement.GeneratedTerrain) ||
             !JalletixAuthoringValueContract.CanEncode(Source.InsertionOffset) ||
             (Source.Placement == JalletixRestPointPlacement.GeneratedTerrain &&
              Source.Profile != JalletixRestPointProfile.NativeFragileMountedTool))
        {
            return "Terrain insertion needs a fragile mounted tool and a finite insertion offset.";
        }
        if (Source.Profile == JalletixRestPointProfile.NativeFragileMountedTool)
        {
            // Hooks are checked only for the fragile profile, and an empty name passes.
            if (!Hook(Source.HangHook) || !Hook(Source.WarningHook) || !Hook(Source.BreakHook))
            {
                return "Mounted tool observations need valid hook names.";
            }
            // Crack and break presentations are checked separately, so each may use a different
            // profile.
            if (!Presentation(Source, Source.CrackPresentation, Source.CrackRoot) ||
                !Presentation(Source, Source.BreakPresentation, Source.BreakVfxRoot))
            {
                return "Mounted tool custom effects must be separate inactive children of the hold anchor.";
            }
        }
        // Only a fragile tool with the Native model takes the model check without the renderer
        // search; every other rest point needs a renderable model.
        return Failure(Source.transform,
                       Source.Id,
                       Source.ModelRoot,
                       Source.HoldAnchor,
                       Source.InteractionCenter,
                       Source.InteractionSize,
                       Source.Profile == JalletixRestPointProfile.NativeFragileMountedTool &&
                       Source.MountedModel == JalletixMountedToolModel.Native);
    }
    internal static string? Failure(Transform Owner,
                                         string Id,
                                         GameObject Model,
                                         Transform HoldAnchor,
                                         Vector3 InteractionCenter,
                                         Vector3 InteractionSize)
    {
        // Callers of this overload always get the full renderer check on the model.
        return Failure(Owner,
                       Id,
                       Model,
                       HoldAnchor,
                       InteractionCenter,
                       InteractionSize,
                       false);
    }
    internal static string? Failure(Transform Owner,
                                         string Id,
                                         GameObject Model,
                                         Transform HoldAnchor,
                                         Vector3 InteractionCenter,
                                         Vector3 InteractionSize,
                                         bool NativeModel)
    {
        if (!Owner || !JalletixAuthoringValueContract.IsLocalId(Id))
        {
            return "Rest Point needs a stable local ID.";
        }
        // Every size axis must be strictly positive, so a flat box such as (1, 0, 1) fails.
        if (!JalletixAuthoringValueContract.CanEncode(InteractionCenter) ||
            !JalletixAuthoringValueContract.CanEncode(InteractionSize) ||
            InteractionSize.x <= 0f || InteractionSize.y <= 0f || InteractionSize.z <= 0f)
        {
            return "Rest Point interaction bounds must be finite and positive.";
        }
        // A native model need only be an owned, discoverable descendant other than the owner,
        // while other models also need a mesh through OwnedPresentation; the hold anchor must be a
        // discoverable descendant distinct from the owner.
        if (!(NativeModel
                ? Model && Model != Owner.gameObject && TransformOwnership.Contains(Owner, Model.transform) &&
                          TransformOwnership.DiscoverableWhenActivated(Owner, Model.transform)
                : OwnedPresentation(Owner, Model)) || !HoldAnchor ||
            HoldAnchor == Owner || !TransformOwnership.Contains(Owner, HoldAnchor) ||
            !TransformOwnership.DiscoverableWhenActivated(Owner, HoldAnchor))
        {
            return "Rest Point needs an active model and an owned hold anchor.";
        }
        return null;
    }
    internal static string? Failure(JalletixHangingRopeAuthoring Source)
    {
        if (!Source || !Source.enabled)
        {
            return "Hanging Rope needs an enabled source and a stable local ID.";
        }
        // && binds tighter than ||, so this fails when the anchor behavior is neither supported
        // value or the appearance is none of the three supported ones.
        if (Source.AnchorBehavior != JalletixRopeAnchorBehavior.NativeSafePermanent &&
            Source.AnchorBehavior != JalletixRopeAnchorBehavior.NativeBreakableAnchor ||
            (Source.RopeAppearance != JalletixRopeAppearance.AutomaticSkin &&
             Source.RopeAppearance != JalletixRopeAppearance.NativeRole &&
             Source.RopeAppearance != JalletixRopeAppearance.CustomMesh))
        {
            return "Hanging Rope has an unsupported anchor or appearance profile.";
        }
        // Breakable anchors need finite, nonnegative timing with the maximum at least the minimum,
        // and segments plus dropped segments plus one must stay within 40: 30 segments with 9
        // dropped gives 40 and passes, while 10 dropped gives 41 and fails.
        if (Source.AnchorBehavior == JalletixRopeAnchorBehavior.NativeBreakableAnchor &&
            (!JalletixAuthoringValueContract.CanEncode(Source.BreakTimeMinimum) || Source.BreakTimeMinimum < 0f ||
             !JalletixAuthoringValueContract.CanEncode(Source.BreakTimeMaximum) ||
             Source.BreakTimeMaximum < Source.BreakTimeMinimum ||
             !JalletixAuthoringValueContract.CanEncode(Source.BreakAnimationSeconds) ||
             Source.BreakAnimationSeconds < 0f ||
             !JalletixAuthoringValueContract.CanEncode(Source.DropSegments) ||
             Source.DropSegments < 0f || Source.Segments + Source.DropSegments + 1f > 40f))
        {
            return "Breakable Rope timing must be nonnegative and its drop must fit the native segment limit.";
        }
        if (!Hook(Source.WarningHook) || !Hook(Source.BreakHook))
        {
            return "Rope observations need valid hook names.";
        }
        // Automatic skinning reads the rest mesh, and a custom mesh reads the rope mesh itself.
        Mesh RestSource = Source.RopeAppearance == JalletixRopeAppearance.AutomaticSkin
            ? Source.RopeRestMesh
            : Source.RopeMesh;
        // Native-role ropes skip these checks; the others need a readable mesh with one submesh,
        // both materials, and finite rest endpoints that are not equal.
        if (Source.RopeAppearance != JalletixRopeAppearance.NativeRole &&
            (!RestSource || !RestSource.isReadable || RestSource.subMeshCount != 1 ||
             !Source.RopeMaterial || !Source.RopeGhostMaterial ||
             !JalletixAuthoringValueContract.CanEncode(Source.RopeRestStart) ||
             !JalletixAuthoringValueContract.CanEncode(Source.RopeRestEnd) ||
             (Source.RopeRestEnd - Source.RopeRestStart).sqrMagnitude == 0f))
        {
            return "Custom Rope needs a readable single-slot mesh, rope and ghost materials, and distinct finite rest endpoints.";
        }
        return Failure(Source.transform,
                       Source.Id,
                       Source.ModelRoot,
                       Source.GhostRoot,
                       Source.AnchorPoint,
                       Source.Segments,
                       Source.SpoolOutSeconds);
    }
    internal static string? Failure(Transform Owner,
                                         string Id,
                                         GameObject Model,
                                         GameObject Ghost,
                                         Transform AnchorPoint,
                                         float Segments,
                                         float SpoolOutSeconds)
    {
        if (!Owner || !JalletixAuthoringValueContract.IsLocalId(Id))
        {
            return "Hanging Rope needs a stable local ID.";
        }
        // Both 1 and 40 are accepted, while 0.5 or 41 fail.
        if (!JalletixAuthoringValueContract.CanEncode(Segments) ||
            Segments < 1f || Segments > 40f)
        {
            return "Hanging Rope segment count exceeds the supported native range.";
        }
        if (!JalletixAuthoringValueContract.CanEncode(SpoolOutSeconds) || SpoolOutSeconds < 0f)
        {
            return "Hanging Rope spool time must be finite and nonnegative.";
        }
        // The ghost must be an inactive descendant of the owner, distinct from the model, and not
        // reported by Overlaps as overlapping it; the anchor point must be a discoverable
        // descendant other than the owner and not inside the ghost.
        if (!OwnedPresentation(Owner, Model) || !Ghost || Ghost == Model ||
            Ghost == Owner.gameObject || Ghost.activeSelf ||
            !TransformOwnership.Contains(Owner, Ghost.transform) ||
            TransformOwnership.Overlaps(Model.transform, Ghost.transform) ||
            !AnchorPoint || AnchorPoint == Owner ||
            !TransformOwnership.Contains(Owner, AnchorPoint) ||
            !TransformOwnership.DiscoverableWhenActivated(Owner, AnchorPoint) ||
            TransformOwnership.Contains(Ghost.transform, AnchorPoint))
        {
            return "Hanging Rope needs an active model, separate inactive ghost and owned anchor point.";
        }
        return null;
    }

    private static bool OwnedPresentation(Transform Owner, GameObject Model)
    {
        if (!Model || Model == Owner.gameObject || !TransformOwnership.Contains(Owner, Model.transform))
        {
            return false;
        }
        if (!TransformOwnership.DiscoverableWhenActivated(Owner, Model.transform))
        {
            return false;
        }

        // Inactive objects are searched, but disabled renderers and those not discoverable from
        // the model are skipped; the first renderer with a mesh ends the search.
        foreach (Renderer Renderer in Model.GetComponentsInChildren<Renderer>(true))
        {
            if (!Renderer.enabled ||
                !TransformOwnership.DiscoverableWhenActivated(Model.transform, Renderer.transform))
            {
                continue;
            }
            // A MeshRenderer counts only with a MeshFilter on the same object that has a mesh; a
            // SkinnedMeshRenderer counts with its own mesh, and other renderer types never count.
            if (Renderer is MeshRenderer && Renderer.TryGetComponent(out MeshFilter Filter) && Filter.sharedMesh ||
                Renderer is SkinnedMeshRenderer Skinned && Skinned.sharedMesh)
            {
                return true;
            }
        }
        return false;
    }

    private static bool Hook(string? Value)
    {
        // Null fails, empty means no hook and passes, and any other text must satisfy IsHook.
        return Value != null && (Value.Length == 0 || JalletixAuthoringValueContract.IsHook(Value));
    }

    private static bool Presentation(JalletixRestPointAuthoring Source, JalletixFixturePresentation Profile, GameObject? Root)
    {
        // None and Native need no root, but fail when DestroyedReference reports the root; a
        // Custom root must be inactive itself, lie under the hold anchor and not overlap the model
        // root; unknown profiles fail.
        return Profile switch
        {
            JalletixFixturePresentation.None or JalletixFixturePresentation.Native =>
                !JalletixAuthoringValueContract.DestroyedReference(Root),
            JalletixFixturePresentation.Custom =>
                Root && Source.HoldAnchor && Source.ModelRoot && !Root!.activeSelf &&
                TransformOwnership.Contains(Source.HoldAnchor, Root.transform) &&
                !TransformOwnership.Overlaps(Source.ModelRoot!.transform, Root.transform),
            _ => false
        };
    }
}
