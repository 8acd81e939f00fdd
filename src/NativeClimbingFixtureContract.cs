/*
 * Builds, checks and records per-biome climbing fixture contracts for the rest points and hanging
 * ropes authored on a template. CreateAll scans the candidate graph and enforces unique IDs,
 * non-overlapping roots and placement under the floor or campfire branch for non-generated owners.
 * It then constructs one contract per authoring component, and each contract copies the authored
 * settings and binds the native components it drives. Validate rechecks the template against that
 * copy, and WriteManifest serializes it in a fixed field order. Bind or TryBindGenerated resolves
 * the same bindings under a given root, rechecks them and returns a NativeClimbingFixtureBinding.
 * ResolveExternal attaches the native sources and ClearExternal drops them; Bind for a rope, or
 * for a mounted-tool rest point, throws until ResolveExternal has run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library
{
    /// <summary>
    /// Base for one climbing fixture found on a template. Subclasses copy the authored settings
    /// into readonly fields at construction, so later Validate and Bind calls can detect a template
    /// or instance that no longer matches that copy.
    /// </summary>
    internal abstract class NativeClimbingFixtureContract
    {
        /// <summary>
        /// Candidate that owns this fixture. Every binding in the contract is created relative to
        /// its BindingRoot, and its Generated flag relaxes the floor/campfire placement rule in
        /// RequireOwner.
        /// </summary>
        protected readonly AuthoringBindingOwner Owner;
        /// <summary>
        /// Binding to the authored model object, created relative to Owner.BindingRoot so Bind can
        /// resolve it again under another root.
        /// </summary>
        protected readonly ObjectBinding Model;

        protected NativeClimbingFixtureContract(AuthoringBindingOwner Owner, GameObject Model)
        {
            this.Owner = Owner;
            this.Model = ObjectBinding.Create(Owner.BindingRoot, Model);
        }

        internal bool Generated => Owner.Generated;
        /// <summary>
        /// True when ResolveExternal must receive a hanging rope source before Bind can succeed.
        /// </summary>
        internal abstract bool RequiresRope { get; }
        /// <summary>
        /// True when ResolveExternal must receive a mounted-tool source; only the fragile
        /// mounted-tool rest point overrides this.
        /// </summary>
        internal virtual bool RequiresMountedTool => false;
        internal abstract Component Source { get; }
        /// <summary>
        /// The base ignores both sources, so a subclass that needs neither does not have to
        /// override it.
        /// </summary>
        internal virtual void ResolveExternal(NativeHangingRopeSource Rope, NativeMountedToolSource Tool = null) { }
        internal virtual void ClearExternal() { }
        /// <summary>
        /// Resolves the stored bindings under Root, rechecks them against the copied settings and
        /// returns the runtime binding. Throws InvalidOperationException on a mismatch or on a
        /// missing external source.
        /// </summary>
        internal abstract NativeClimbingFixtureBinding Bind(Transform Root, BiomeId Biome,
            NativeSpawnAdmission Admission, FeatureOccurrence Occurrence);
        /// <summary>
        /// Binds only when Source is the same fixture kind with the same ID and matches this
        /// contract's generated owner. Otherwise it sets Binding to null and returns false without
        /// throwing.
        /// </summary>
        internal abstract bool TryBindGenerated(Component Source, BiomeId Biome, NativeSpawnAdmission Admission,
            FeatureOccurrence Occurrence, out NativeClimbingFixtureBinding Binding);
        internal abstract void Validate(Transform Template, AuthoringCandidateGraph Graph, BiomeId Biome);
        /// <summary>
        /// Writes a kind tag and then the fields in a fixed order. With External set, the attached
        /// native source's manifest is appended, so a reader has to know which form was written.
        /// </summary>
        internal abstract void WriteManifest(BinaryWriter Writer, bool External);

        /// <summary>
        /// Collects every rest point and hanging rope in the candidate graph and returns one
        /// contract per component, rest points first. Example: 2 rest points and 3 ropes give an
        /// array of 5, with rest points at 0 and 1 and ropes at 2 to 4. The first invalid fixture
        /// throws ArgumentException, so no partial array is returned.
        /// </summary>
        internal static NativeClimbingFixtureContract[] CreateAll(Transform Template, Transform Floor,
            Transform Campfire, BiomeId Biome, AuthoringCandidateGraph Graph)
        {
            List<(AuthoringBindingOwner Owner, string Path, JalletixRestPointAuthoring Source)> rests =
                AuthoringBindingOwner.GraphComponents<JalletixRestPointAuthoring>(Template, Biome, Graph, "Rest Point");
            List<(AuthoringBindingOwner Owner, string Path, JalletixHangingRopeAuthoring Source)> ropes =
                AuthoringBindingOwner.GraphComponents<JalletixHangingRopeAuthoring>(Template, Biome, Graph, "Hanging Rope");
            NativeClimbingFixtureContract[] contracts =
                new NativeClimbingFixtureContract[rests.Count + ropes.Count];
            // IDs use ordinal comparison, so 'a' and 'A' count as different. One set is shared by
            // both kinds, so a rest point and a rope may not share an ID either.
            HashSet<string> ids = new HashSet<string>(StringComparer.Ordinal);
            // Roots of every fixture accepted so far, shared across both kinds for the overlap
            // check.
            List<Transform> roots = new List<Transform>();
            int index = 0;
            foreach (var row in rests)
            {
                // Ownership, uniqueness and overlap are checked before the shape, so a duplicate
                // ID is reported even when the shape is also wrong.
                RequireOwner(row.Owner, row.Source, row.Source.Id, Template, Floor, Campfire, Biome, ids, roots);
                string failure = JalletixClimbingFixtureShape.Failure(row.Source);
                if (failure != null)
                    throw new ArgumentException(failure, nameof(Template));
                // The constructor runs its own component checks and can also throw
                // ArgumentException.
                contracts[index++] = new RestPoint(row.Owner, row.Source, Biome);
            }
            foreach (var row in ropes)
            {
                RequireOwner(row.Owner, row.Source, row.Source.Id, Template, Floor, Campfire, Biome, ids, roots);
                string failure = JalletixClimbingFixtureShape.Failure(row.Source);
                if (failure != null)
                    throw new ArgumentException(failure, nameof(Template));
                contracts[index++] = new HangingRope(row.Owner, row.Source, Biome);
            }
            return contracts;
        }

        /// <summary>
        /// Enforces the placement rules for one fixture and records its ID and root in the shared
        /// collections. The ID goes in first; Add returning false is the duplicate case.
        /// </summary>
        private static void RequireOwner(AuthoringBindingOwner Owner, Component Source, string Id,
            Transform Template, Transform Floor, Transform Campfire, BiomeId Biome, HashSet<string> Ids,
            List<Transform> Roots)
        {
            if (!Ids.Add(Id))
                throw new ArgumentException($"Biome '{Biome}' contains duplicate climbing fixture ID '{Id}'.",
                    nameof(Template));
            // The fixture root is the authoring component's own transform, not its model or
            // anchor.
            Transform root = Source.transform;
            // The root must be discoverable once the owner activates, with no prop spawner between
            // owner and root. For a non-generated owner it must also lie strictly inside the floor
            // or campfire branch: the floor or campfire transform itself fails, and so does a root
            // outside both. Generated owners skip this last part.
            if (!TransformOwnership.DiscoverableWhenActivated(Owner.BindingRoot, root) ||
                TransformOwnership.HasPropSpawnerInPath(Owner.BindingRoot, root) ||
                (!Owner.Generated && (ReferenceEquals(root, Floor) || ReferenceEquals(root, Campfire) ||
                    (!TransformOwnership.Contains(Floor, root) && !TransformOwnership.Contains(Campfire, root)))))
                throw new ArgumentException(
                    $"Biome '{Biome}' climbing fixture '{Id}' must belong to a stable floor/campfire branch or reachable candidate.",
                    nameof(Template));
            // Each new root is compared with every earlier one, so the work grows with the square
            // of the fixture count. Any overlap fails the whole template.
            foreach (Transform existing in Roots)
                if (TransformOwnership.Overlaps(existing, root))
                    throw new ArgumentException($"Biome '{Biome}' climbing fixture roots overlap.",
                        nameof(Template));
            // Added only after passing, so Roots holds accepted roots alone.
            Roots.Add(root);
            // && binds tighter than ||, so this reads as a permanent rest point or a permanent
            // rope. Only those two cases must be free of breakable parts.
            if (Source is JalletixRestPointAuthoring rest && rest.Profile == JalletixRestPointProfile.NativeSafePermanent ||
                Source is JalletixHangingRopeAuthoring rope && rope.AnchorBehavior == JalletixRopeAnchorBehavior.NativeSafePermanent)
                RequirePermanent(root, Biome);
        }

        /// <summary>
        /// Scans the whole subtree, inactive objects included (the true argument), and throws if
        /// any of the three listed components is present.
        /// </summary>
        protected static void RequirePermanent(Transform Root, BiomeId Biome)
        {
            if (Root.GetComponentInChildren<ShittyPiton>(true) ||
                Root.GetComponentInChildren<BreakableRopeAnchor>(true) ||
                Root.GetComponentInChildren<BrokenRopeCheck>(true))
                throw new InvalidOperationException(
                    $"Biome '{Biome}' permanent climbing fixture contains breakable mechanics.");
        }

        /// <summary>
        /// Requires exactly one PhotonView on the object itself. It must be enabled, have ViewID 0
        /// (no network ID assigned yet), use Fixed ownership transfer and observe no components.
        /// Returns that view.
        /// </summary>
        protected static PhotonView RequireView(GameObject Root, BiomeId Biome)
        {
            PhotonView[] views = Root.GetComponents<PhotonView>();
            if (views.Length != 1 || !views[0].enabled || views[0].ViewID != 0 ||
                views[0].OwnershipTransfer != OwnershipOption.Fixed ||
                views[0].ObservedComponents.Count != 0)
                throw new ArgumentException(
                    $"Biome '{Biome}' climbing fixture must own one unassigned fixed PhotonView.");
            return views[0];
        }

        /// <summary>
        /// Contract for a rest point whose hold carries a ClimbHandle, a disabled interaction
        /// BoxCollider and a PhotonView on its HoldAnchor. With the fragile mounted-tool profile it
        /// also carries one disabled ShittyPiton and optional crack and break presentation roots.
        /// </summary>
        private sealed class RestPoint : NativeClimbingFixtureContract
        {
            private readonly ComponentBinding<JalletixRestPointAuthoring> Authoring;
            private readonly ComponentBinding<ClimbHandle> Handle;
            private readonly ComponentBinding<PhotonView> View;
            private readonly ComponentBinding<BoxCollider> Interaction;
            private readonly string Id;
            /// <summary>
            /// Copied interaction bounds. The collider on the hold must equal these exactly, both
            /// at construction and in every later recheck.
            /// </summary>
            private readonly Vector3 Center;
            private readonly Vector3 Size;
            private readonly JalletixRestPointProfile Profile;
            private readonly JalletixMountedToolModel MountedModel;
            private readonly JalletixFixturePresentation CrackPresentation;
            private readonly JalletixFixturePresentation BreakPresentation;
            private readonly ObjectBinding Crack, BreakVfx;
            private readonly string HangHook, WarningHook, BreakHook;
            private readonly JalletixRestPointPlacement Placement;
            private readonly float InsertionOffset;
            /// <summary>
            /// Set only for the fragile mounted-tool profile; null otherwise.
            /// </summary>
            private readonly ComponentBinding<ShittyPiton> Fragile;
            /// <summary>
            /// Mounted-tool source attached by ResolveExternal and cleared by ClearExternal. Bind
            /// and an external manifest need it whenever a mounted tool is required.
            /// </summary>
            private NativeMountedToolSource NativeTool;

            internal RestPoint(AuthoringBindingOwner Owner, JalletixRestPointAuthoring Source, BiomeId Biome)
                : base(Owner, Source.ModelRoot)
            {
                Authoring = ComponentBinding<JalletixRestPointAuthoring>.Create(Owner.BindingRoot, Source);
                Id = Source.Id;
                // Each authored setting is copied here so RequireGraph can compare a later state
                // of the authoring component against this copy.
                Center = Source.InteractionCenter;
                Size = Source.InteractionSize;
                Profile = Source.Profile;
                MountedModel = Source.MountedModel;
                CrackPresentation = Source.CrackPresentation;
                BreakPresentation = Source.BreakPresentation;
                HangHook = Source.HangHook;
                WarningHook = Source.WarningHook;
                BreakHook = Source.BreakHook;
                Placement = Source.Placement;
                InsertionOffset = Source.InsertionOffset;
                // A terrain-placed rest point must be the generated owner's root itself. A child
                // of that root fails, and so does a fixture under a non-generated owner.
                if (Placement == JalletixRestPointPlacement.GeneratedTerrain &&
                    (!Owner.Generated || Source.transform != Owner.BindingRoot))
                    throw new ArgumentException("Terrain-mounted tools must own the complete generated candidate root.");
                // Crack and break effect roots are optional. A null root gives a null binding, and
                // later resolves through ?. then yield null.
                Crack = Source.CrackRoot == null ? null :
                    ObjectBinding.Create(Owner.BindingRoot, Source.CrackRoot);
                BreakVfx = Source.BreakVfxRoot == null ? null :
                    ObjectBinding.Create(Owner.BindingRoot, Source.BreakVfxRoot);
                // Only components on HoldAnchor itself are read here. The subtree-wide counts
                // below confirm that no other copy exists elsewhere.
                ClimbHandle[] handles = Source.HoldAnchor.GetComponents<ClimbHandle>();
                BoxCollider[] colliders = Source.HoldAnchor.GetComponents<BoxCollider>();
                ShittyPiton[] mounted = Source.HoldAnchor.GetComponents<ShittyPiton>();
                // Fragile profile: exactly one ShittyPiton, staged disabled on the hold, may exist
                // in the whole subtree, with no BreakableRopeAnchor or BrokenRopeCheck alongside
                // it.
                if (Profile == JalletixRestPointProfile.NativeFragileMountedTool)
                {
                    if (mounted.Length != 1 || mounted[0].enabled ||
                        Source.GetComponentsInChildren<ShittyPiton>(true).Length != 1 ||
                        Source.GetComponentInChildren<BreakableRopeAnchor>(true) ||
                        Source.GetComponentInChildren<BrokenRopeCheck>(true))
                        throw new ArgumentException(
                            $"Biome '{Biome}' mounted tool '{Id}' needs one staged fragile tool.");
                    Fragile = ComponentBinding<ShittyPiton>.Create(Owner.BindingRoot, mounted[0]);
                }
                // The handle must be enabled, have no hanger yet, and be flagged isPickaxe exactly
                // when the profile is the fragile mounted tool. The collider must be disabled, not
                // a trigger, free of a rigidbody and sized to the copied bounds, and the hold must
                // be on layer 0. The subtree may hold only one ClimbHandle and one PhotonView;
                // with RequireView on HoldAnchor, that single view must be the hold's.
                if (handles.Length != 1 || !handles[0].enabled ||
                    handles[0].isPickaxe != (Profile == JalletixRestPointProfile.NativeFragileMountedTool) ||
                    handles[0].hanger != null || colliders.Length != 1 || colliders[0].enabled ||
                    colliders[0].isTrigger || colliders[0].attachedRigidbody != null ||
                    colliders[0].center != Center || colliders[0].size != Size ||
                    Source.HoldAnchor.gameObject.layer != 0 ||
                    Source.GetComponentsInChildren<ClimbHandle>(true).Length != 1 ||
                    Source.GetComponentsInChildren<PhotonView>(true).Length != 1)
                    throw new ArgumentException(
                        $"Biome '{Biome}' Rest Point '{Id}' has an incomplete staged hold graph.");
                Handle = ComponentBinding<ClimbHandle>.Create(Owner.BindingRoot, handles[0]);
                Interaction = ComponentBinding<BoxCollider>.Create(Owner.BindingRoot, colliders[0]);
                // RequireView runs last, after the subtree count has already limited PhotonViews
                // to one.
                View = ComponentBinding<PhotonView>.Create(Owner.BindingRoot,
                    RequireView(Source.HoldAnchor.gameObject, Biome));
            }

            internal override bool RequiresRope => false;
            internal override bool RequiresMountedTool =>
                Profile == JalletixRestPointProfile.NativeFragileMountedTool;
            internal override Component Source => Authoring.Source;

            internal override void ResolveExternal(NativeHangingRopeSource Rope,
                NativeMountedToolSource Tool = null)
            {
                // Only the fragile mounted-tool profile stores the tool. For other profiles Tool
                // is ignored, even when it is null.
                if (RequiresMountedTool)
                    NativeTool = Tool ?? throw new InvalidOperationException("The native mounted-tool source was not captured.");
            }

            /// <summary>
            /// Drops the tool, so a later Bind for a fragile rest point throws until
            /// ResolveExternal runs again.
            /// </summary>
            internal override void ClearExternal() => NativeTool = null;

            internal override NativeClimbingFixtureBinding Bind(Transform Root, BiomeId Biome,
                NativeSpawnAdmission Admission, FeatureOccurrence Occurrence)
            {
                JalletixRestPointAuthoring authoring = Authoring.Resolve(Root, Biome, "Rest Point");
                ClimbHandle handle = Handle.Resolve(Root, Biome, "Rest Point handle");
                BoxCollider collider = Interaction.Resolve(Root, Biome, "Rest Point interaction bounds");
                PhotonView view = View.Resolve(Root, Biome, "Rest Point view");
                // Rechecks the resolved parts against the copy before anything is changed, so a
                // mismatched instance throws without being modified.
                RequireGraph(authoring, handle, collider, view,
                    Model.Resolve(Root, Biome, "Rest Point model"),
                    Crack?.Resolve(Root, Biome, "Mounted crack"),
                    BreakVfx?.Resolve(Root, Biome, "Mounted break effect"), Biome);
                // A non-null result means the fragile profile. Permanent rest points skip the tool
                // setup and pass null for both the tool and the model.
                ShittyPiton mounted = Fragile?.Resolve(Root, Biome, "Mounted Tool");
                GameObject model = null;
                if (mounted != null)
                {
                    // The tool source must have been attached by ResolveExternal; otherwise Bind
                    // throws, after the graph check.
                    NativeMountedToolSource tool = NativeTool ??
                        throw new InvalidOperationException("The mounted-tool recipe was not native-source sealed.");
                    // With the Native model option the tool builds its model under the handle and
                    // the authored model is hidden, so only one model shows. With any other option
                    // the authored model stays and model remains null.
                    if (MountedModel == JalletixMountedToolModel.Native)
                    {
                        model = tool.CreateModel(handle.transform);
                        authoring.ModelRoot.SetActive(false);
                    }
                    // Presentations are created under the handle from the copied presentation
                    // choices and the authored crack and break roots, then stored on the
                    // ShittyPiton. The crack call passes true and the break call passes false.
                    mounted.crack = tool.CreatePresentation(CrackPresentation, authoring.CrackRoot,
                        handle.transform, true);
                    mounted.vfx = tool.CreatePresentation(BreakPresentation, authoring.BreakVfxRoot,
                        handle.transform, false);
                    // Sounds are bound only after both presentations are stored on the
                    // ShittyPiton.
                    tool.BindSounds(mounted, CrackPresentation, BreakPresentation);
                }
                return new NativeClimbingFixtureBinding.RestPoint(authoring, handle, view, collider,
                    mounted, model);
            }

            /// <summary>
            /// Compares every copied setting and reference with the live components and throws
            /// InvalidOperationException on any difference. The view and collider must sit on the
            /// handle's own object, and the marker's HoldAnchor must be the handle's transform. The
            /// collider's enabled state is not compared here; Validate checks it separately.
            /// </summary>
            private void RequireGraph(JalletixRestPointAuthoring Marker, ClimbHandle Native,
                BoxCollider Collider, PhotonView NativeView, GameObject ExpectedModel,
                GameObject ExpectedCrack, GameObject ExpectedBreak, BiomeId Biome)
            {
                if (!Marker.enabled || Marker.Id != Id || Marker.ModelRoot != ExpectedModel ||
                    Marker.HoldAnchor != Native.transform || Marker.InteractionCenter != Center ||
                    Marker.InteractionSize != Size || Marker.Profile != Profile ||
                    Marker.MountedModel != MountedModel || Marker.CrackPresentation != CrackPresentation ||
                    Marker.BreakPresentation != BreakPresentation || Marker.HangHook != HangHook ||
                    Marker.WarningHook != WarningHook || Marker.BreakHook != BreakHook ||
                    Marker.Placement != Placement || Marker.InsertionOffset != InsertionOffset ||
                    Marker.CrackRoot != ExpectedCrack || Marker.BreakVfxRoot != ExpectedBreak ||
                    !Native.enabled || Native.isPickaxe != (Profile == JalletixRestPointProfile.NativeFragileMountedTool) ||
                    NativeView.gameObject != Native.gameObject ||
                    Collider.gameObject != Native.gameObject || Collider.center != Center ||
                    Collider.size != Size || Collider.isTrigger || Collider.attachedRigidbody != null)
                    throw new InvalidOperationException(
                        $"Biome '{Biome}' Rest Point '{Id}' changed its sealed graph.");
            }

            internal override bool TryBindGenerated(Component Source, BiomeId Biome,
                NativeSpawnAdmission Admission, FeatureOccurrence Occurrence,
                out NativeClimbingFixtureBinding Binding)
            {
                // Matching needs the same component type and ID, then TryMatchGenerated against
                // this contract's owner, which supplies the root that Bind resolves under.
                if (Source is JalletixRestPointAuthoring authoring && authoring.Id == Id &&
                    Authoring.TryMatchGenerated(Owner, authoring, Biome, "Rest Point", out Transform root))
                {
                    // Bind can still throw after a match, so true is only returned for a graph
                    // that has passed the recheck.
                    Binding = Bind(root, Biome, Admission, Occurrence);
                    return true;
                }
                Binding = null;
                return false;
            }

            /// <summary>
            /// Rechecks the template itself in this order: the owner's place in the candidate
            /// graph, every binding relative to BindingRoot, the profile's break rules, the staged
            /// state of the collider and view, and finally the comparison in RequireGraph.
            /// </summary>
            internal override void Validate(Transform Template, AuthoringCandidateGraph Graph, BiomeId Biome)
            {
                Owner.Validate(Template, Graph, Source.transform, Biome, "Rest Point");
                Authoring.Validate(Owner.BindingRoot, Biome, "Rest Point");
                Handle.Validate(Owner.BindingRoot, Biome, "Rest Point handle");
                View.Validate(Owner.BindingRoot, Biome, "Rest Point view");
                Interaction.Validate(Owner.BindingRoot, Biome, "Rest Point interaction bounds");
                Model.Validate(Owner.BindingRoot, Biome, "Rest Point model");
                // The permanent profile allows no breakable parts in the subtree. Otherwise the
                // fragile tool must still be bound and disabled, with no BreakableRopeAnchor
                // competing with it.
                if (Profile == JalletixRestPointProfile.NativeSafePermanent)
                    RequirePermanent(Source.transform, Biome);
                else
                {
                    Fragile.Validate(Owner.BindingRoot, Biome, "Mounted Tool");
                    if (Fragile.Source.enabled || Source.GetComponentsInChildren<BreakableRopeAnchor>(true).Length != 0)
                        throw new InvalidOperationException(
                            "Mounted Tool has an active or competing break graph.");
                    Crack?.Validate(Owner.BindingRoot, Biome, "Mounted crack");
                    BreakVfx?.Validate(Owner.BindingRoot, Biome, "Mounted break effect");
                }
                // The shape check is repeated because the authoring component may have changed
                // since CreateAll. The collider must still be disabled, and the view must still be
                // unassigned, enabled, fixed and observing nothing.
                if (JalletixClimbingFixtureShape.Failure(Authoring.Source) != null ||
                    Interaction.Source.enabled || View.Source.ViewID != 0 ||
                    !View.Source.enabled || View.Source.OwnershipTransfer != OwnershipOption.Fixed ||
                    View.Source.ObservedComponents.Count != 0)
                    throw new InvalidOperationException(
                        $"Biome '{Biome}' Rest Point '{Id}' changed before sealing.");
                RequireGraph(Authoring.Source, Handle.Source, Interaction.Source, View.Source,
                    Model.Source, Crack?.Source, BreakVfx?.Source, Biome);
            }

            internal override void WriteManifest(BinaryWriter Writer, bool External)
            {
                // Kind tag 0 marks a rest point; the hanging rope writes 1.
                Writer.Write((byte)0);
                // Binding manifests come first in a fixed order, then the scalar settings;
                // changing this order changes the manifest bytes.
                Owner.WriteManifest(Writer);
                Authoring.WriteManifest(Writer);
                Model.WriteManifest(Writer);
                Handle.WriteManifest(Writer);
                View.WriteManifest(Writer);
                Interaction.WriteManifest(Writer);
                Writer.Write(Id);
                ManifestEncoding.WriteVector(Writer, Center);
                ManifestEncoding.WriteVector(Writer, Size);
                Writer.Write((byte)Profile);
                // Mounted-tool fields are written only for the fragile profile. A permanent rest
                // point's record therefore ends at the Profile byte, and External has no effect
                // for it.
                if (RequiresMountedTool)
                {
                    Writer.Write((byte)MountedModel); Writer.Write((byte)CrackPresentation);
                    Writer.Write((byte)BreakPresentation); Writer.Write(HangHook);
                    Writer.Write(WarningHook); Writer.Write(BreakHook);
                    Writer.Write((byte)Placement);
                    ManifestEncoding.WriteScalar(Writer, InsertionOffset);
                    Fragile.WriteManifest(Writer);
                    // Each optional root is preceded by a presence flag, so a reader knows whether
                    // its binding follows.
                    Writer.Write(Crack != null); Crack?.WriteManifest(Writer);
                    Writer.Write(BreakVfx != null); BreakVfx?.WriteManifest(Writer);
                    // The tool's own manifest is appended only when External is set, and this
                    // throws if no tool was attached.
                    if (External)
                        (NativeTool ?? throw new InvalidOperationException("The mounted tool was not sealed."))
                            .WriteManifest(Writer);
                }
            }
        }

        /// <summary>
        /// Contract for a hanging rope. It needs a disabled RopeAnchorWithRope with no rope yet, an
        /// enabled RopeAnchor pointing at the authored anchor point, model and ghost, and one
        /// PhotonView, all on the authoring object. The breakable behavior adds one disabled
        /// BreakableRopeAnchor whose timings must match the authoring values.
        /// </summary>
        private sealed class HangingRope : NativeClimbingFixtureContract
        {
            private readonly ComponentBinding<JalletixHangingRopeAuthoring> Authoring;
            private readonly ComponentBinding<RopeAnchorWithRope> Provider;
            private readonly ComponentBinding<RopeAnchor> Anchor;
            private readonly ComponentBinding<PhotonView> View;
            private readonly TransformBinding Point;
            private readonly ObjectBinding Ghost;
            private readonly string Id;
            /// <summary>
            /// Rope segment length and spool-out time, copied from the authoring component and
            /// required to match on the provider.
            /// </summary>
            private readonly float Segments, SpoolOutSeconds;
            private readonly JalletixRopeAnchorBehavior AnchorBehavior;
            /// <summary>
            /// Bound only for the breakable anchor behavior; null otherwise.
            /// </summary>
            private readonly ComponentBinding<BreakableRopeAnchor> Breakable;
            /// <summary>
            /// When null, every check requires the authoring component's RopeAppearance to be
            /// Default.
            /// </summary>
            private readonly NativeRopeAppearance Appearance;
            private readonly float BreakMinimum, BreakMaximum, BreakSeconds;
            private readonly float DropSegments;
            private readonly string WarningHook, BreakHook;
            /// <summary>
            /// Rope source attached by ResolveExternal; without it Bind and an external manifest
            /// throw.
            /// </summary>
            private NativeHangingRopeSource NativeSource;

            internal HangingRope(AuthoringBindingOwner Owner, JalletixHangingRopeAuthoring Source,
                BiomeId Biome) : base(Owner, Source.ModelRoot)
            {
                Authoring = ComponentBinding<JalletixHangingRopeAuthoring>.Create(Owner.BindingRoot, Source);
                Id = Source.Id;
                Segments = Source.Segments;
                SpoolOutSeconds = Source.SpoolOutSeconds;
                AnchorBehavior = Source.AnchorBehavior;
                // The appearance copy is created from the authoring component, and a null result
                // is accepted.
                Appearance = NativeRopeAppearance.Create(Source);
                BreakMinimum = Source.BreakTimeMinimum;
                BreakMaximum = Source.BreakTimeMaximum;
                BreakSeconds = Source.BreakAnimationSeconds;
                DropSegments = Source.DropSegments;
                WarningHook = Source.WarningHook;
                BreakHook = Source.BreakHook;
                // For a breakable anchor, the one disabled BreakableRopeAnchor on the root must be
                // the only one in the subtree, with no ShittyPiton or BrokenRopeCheck. Its min/max
                // break time, animation time and drop segments must equal the authoring values.
                // Example: break times 2 and 5 require breakableTimeMinMax of (2, 5).
                if (AnchorBehavior == JalletixRopeAnchorBehavior.NativeBreakableAnchor)
                {
                    BreakableRopeAnchor[] breakable = Source.GetComponents<BreakableRopeAnchor>();
                    if (breakable.Length != 1 || breakable[0].enabled ||
                        Source.GetComponentsInChildren<BreakableRopeAnchor>(true).Length != 1 ||
                        Source.GetComponentInChildren<ShittyPiton>(true) ||
                        Source.GetComponentInChildren<BrokenRopeCheck>(true) ||
                        breakable[0].breakableTimeMinMax != new Vector2(BreakMinimum, BreakMaximum) ||
                        breakable[0].breakAnimTime != BreakSeconds ||
                        breakable[0].dropSegments != DropSegments)
                        throw new ArgumentException(
                            "Breakable Rope has an incomplete staged anchor recipe.");
                    Breakable = ComponentBinding<BreakableRopeAnchor>.Create(Owner.BindingRoot, breakable[0]);
                }
                Point = TransformBinding.Create(Owner.BindingRoot, Source.AnchorPoint);
                Ghost = ObjectBinding.Create(Owner.BindingRoot, Source.GhostRoot);
                // The provider must be staged disabled and empty, with no prefab, instance or
                // rope. Its length and spool time are compared with Equals, which, unlike ==,
                // treats NaN as equal to NaN.
                RopeAnchorWithRope[] providers = Source.GetComponents<RopeAnchorWithRope>();
                RopeAnchor[] anchors = Source.GetComponents<RopeAnchor>();
                if (providers.Length != 1 || providers[0].enabled || providers[0].ropePrefab != null ||
                    providers[0].ropeInstance != null || providers[0].rope != null ||
                    !providers[0].ropeSegmentLength.Equals(Segments) ||
                    !providers[0].spoolOutTime.Equals(SpoolOutSeconds) ||
                    anchors.Length != 1 || !anchors[0].enabled || anchors[0].anchorPoint != Source.AnchorPoint ||
                    anchors[0].normalPart != Source.ModelRoot || anchors[0].ghostPart != Source.GhostRoot ||
                    Source.GetComponentsInChildren<RopeAnchorWithRope>(true).Length != 1 ||
                    Source.GetComponentsInChildren<PhotonView>(true).Length != 1)
                    throw new ArgumentException(
                        $"Biome '{Biome}' Hanging Rope '{Id}' has an incomplete staged anchor graph.");
                Provider = ComponentBinding<RopeAnchorWithRope>.Create(Owner.BindingRoot, providers[0]);
                Anchor = ComponentBinding<RopeAnchor>.Create(Owner.BindingRoot, anchors[0]);
                View = ComponentBinding<PhotonView>.Create(Owner.BindingRoot,
                    RequireView(Source.gameObject, Biome));
            }

            internal override bool RequiresRope => true;
            internal override Component Source => Authoring.Source;

            internal override void ResolveExternal(NativeHangingRopeSource Rope,
                NativeMountedToolSource Tool = null)
            {
                // Unlike the rest point, a rope always needs its source, so a null Rope throws.
                // The appearance, when present, is then sealed against that source.
                NativeSource = Rope ?? throw new InvalidOperationException(
                    "The native hanging rope source was not captured.");
                Appearance?.Seal(NativeSource);
            }

            /// <summary>
            /// Detaches the rope source and clears the appearance; Bind then throws until
            /// ResolveExternal runs again.
            /// </summary>
            internal override void ClearExternal()
            {
                NativeSource = null;
                Appearance?.Clear();
            }

            internal override NativeClimbingFixtureBinding Bind(Transform Root, BiomeId Biome,
                NativeSpawnAdmission Admission, FeatureOccurrence Occurrence)
            {
                // The source is required before anything is resolved, so a contract without one
                // fails before touching Root.
                NativeHangingRopeSource ropeSource = NativeSource ?? throw new InvalidOperationException(
                    $"Biome '{Biome}' Hanging Rope '{Id}' was not native-source sealed.");
                JalletixHangingRopeAuthoring authoring = Authoring.Resolve(Root, Biome, "Hanging Rope");
                RopeAnchorWithRope provider = Provider.Resolve(Root, Biome, "Hanging Rope provider");
                RopeAnchor anchor = Anchor.Resolve(Root, Biome, "Hanging Rope anchor");
                PhotonView view = View.Resolve(Root, Biome, "Hanging Rope view");
                // Every copied setting and reference is compared with the resolved instance. The
                // provider must still be disabled, and the provider, view and anchor must share
                // the authoring object. Any difference throws InvalidOperationException before the
                // writes below.
                if (!authoring.enabled || authoring.Id != Id ||
                    authoring.ModelRoot != Model.Resolve(Root, Biome, "Hanging Rope model") ||
                    authoring.GhostRoot != Ghost.Resolve(Root, Biome, "Hanging Rope ghost") ||
                    authoring.AnchorPoint != Point.ResolveValidated(Root, Biome.Value, "Hanging Rope point") ||
                    !authoring.Segments.Equals(Segments) || !authoring.SpoolOutSeconds.Equals(SpoolOutSeconds) ||
                    provider.enabled || provider.gameObject != authoring.gameObject ||
                    view.gameObject != authoring.gameObject || anchor.gameObject != authoring.gameObject ||
                    !anchor.enabled || anchor.normalPart != authoring.ModelRoot ||
                    anchor.ghostPart != authoring.GhostRoot || anchor.anchorPoint != authoring.AnchorPoint ||
                    !provider.ropeSegmentLength.Equals(Segments) || !provider.spoolOutTime.Equals(SpoolOutSeconds) ||
                    authoring.AnchorBehavior != AnchorBehavior ||
                    authoring.BreakTimeMinimum != BreakMinimum || authoring.BreakTimeMaximum != BreakMaximum ||
                    authoring.BreakAnimationSeconds != BreakSeconds ||
                    authoring.DropSegments != DropSegments ||
                    authoring.WarningHook != WarningHook || authoring.BreakHook != BreakHook ||
                    (Appearance == null ? authoring.RopeAppearance != JalletixRopeAppearance.Default :
                        !Appearance.Matches(authoring)))
                    throw new InvalidOperationException(
                        $"Biome '{Biome}' Hanging Rope '{Id}' changed its sealed graph.");
                // Wiring happens only after the checks pass. The provider gets its anchor, the
                // anchor its view, and the provider the native rope prefab, which the returned
                // binding also receives.
                provider.anchor = anchor;
                anchor.photonView = view;
                provider.ropePrefab = ropeSource.Prefab;
                // The breakable anchor is resolved only when one was bound; otherwise null is
                // passed.
                return new NativeClimbingFixtureBinding.HangingRope(authoring, provider, view,
                    ropeSource.Prefab, Admission, Occurrence,
                    Breakable?.Resolve(Root, Biome, "Breakable Rope Anchor"), Appearance);
            }

            internal override bool TryBindGenerated(Component Source, BiomeId Biome,
                NativeSpawnAdmission Admission, FeatureOccurrence Occurrence,
                out NativeClimbingFixtureBinding Binding)
            {
                // Same matching rule as the rest point: type and ID first, then the generated
                // owner.
                if (Source is JalletixHangingRopeAuthoring authoring && authoring.Id == Id &&
                    Authoring.TryMatchGenerated(Owner, authoring, Biome, "Hanging Rope", out Transform root))
                {
                    Binding = Bind(root, Biome, Admission, Occurrence);
                    return true;
                }
                Binding = null;
                return false;
            }

            /// <summary>
            /// Rechecks the template: owner placement, every binding, the behavior's break rules,
            /// and then the full comparison, including a provider that is still empty and disabled
            /// and a view that is still unassigned.
            /// </summary>
            internal override void Validate(Transform Template, AuthoringCandidateGraph Graph, BiomeId Biome)
            {
                Owner.Validate(Template, Graph, Source.transform, Biome, "Hanging Rope");
                Authoring.Validate(Owner.BindingRoot, Biome, "Hanging Rope");
                Provider.Validate(Owner.BindingRoot, Biome, "Hanging Rope provider");
                Anchor.Validate(Owner.BindingRoot, Biome, "Hanging Rope anchor");
                View.Validate(Owner.BindingRoot, Biome, "Hanging Rope view");
                Point.Validate(Owner.BindingRoot, Biome.Value, "Hanging Rope point");
                Model.Validate(Owner.BindingRoot, Biome, "Hanging Rope model");
                Ghost.Validate(Owner.BindingRoot, Biome, "Hanging Rope ghost");
                // The permanent behavior allows no breakable parts in the subtree. Otherwise the
                // breakable anchor must still be bound and disabled, with no ShittyPiton beside
                // it.
                if (AnchorBehavior == JalletixRopeAnchorBehavior.NativeSafePermanent)
                    RequirePermanent(Source.transform, Biome);
                else
                {
                    Breakable.Validate(Owner.BindingRoot, Biome, "Breakable Rope Anchor");
                    if (Breakable.Source.enabled ||
                        Source.GetComponentInChildren<ShittyPiton>(true))
                        throw new InvalidOperationException(
                            "Breakable Rope has an active or competing break graph.");
                }
                JalletixHangingRopeAuthoring authoring = Authoring.Source;
                // Compares the authoring values, appearance, provider staging, view state and
                // anchor references with the copy and the bindings; any change since construction
                // throws.
                if (JalletixClimbingFixtureShape.Failure(authoring) != null || authoring.Id != Id ||
                    !authoring.Segments.Equals(Segments) || !authoring.SpoolOutSeconds.Equals(SpoolOutSeconds) ||
                    authoring.AnchorBehavior != AnchorBehavior ||
                    authoring.BreakTimeMinimum != BreakMinimum || authoring.BreakTimeMaximum != BreakMaximum ||
                    authoring.BreakAnimationSeconds != BreakSeconds || authoring.DropSegments != DropSegments ||
                    authoring.WarningHook != WarningHook || authoring.BreakHook != BreakHook ||
                    (Appearance == null ? authoring.RopeAppearance != JalletixRopeAppearance.Default :
                        !Appearance.Matches(authoring)) ||
                    Provider.Source.enabled || Provider.Source.ropePrefab != null ||
                    Provider.Source.rope != null || Provider.Source.ropeInstance != null ||
                    View.Source.ViewID != 0 || !View.Source.enabled ||
                    View.Source.OwnershipTransfer != OwnershipOption.Fixed ||
                    View.Source.ObservedComponents.Count != 0 ||
                    !Provider.Source.ropeSegmentLength.Equals(Segments) ||
                    !Provider.Source.spoolOutTime.Equals(SpoolOutSeconds) ||
                    Anchor.Source.anchorPoint != Point.Source ||
                    Anchor.Source.normalPart != Model.Source || Anchor.Source.ghostPart != Ghost.Source)
                    throw new InvalidOperationException(
                        $"Biome '{Biome}' Hanging Rope '{Id}' changed before sealing.");
            }

            internal override void WriteManifest(BinaryWriter Writer, bool External)
            {
                // Kind tag 1 marks a hanging rope; its bindings then follow in their own fixed
                // order.
                Writer.Write((byte)1);
                Owner.WriteManifest(Writer);
                Authoring.WriteManifest(Writer);
                Model.WriteManifest(Writer);
                Ghost.WriteManifest(Writer);
                Point.WriteManifest(Writer);
                Provider.WriteManifest(Writer);
                Anchor.WriteManifest(Writer);
                View.WriteManifest(Writer);
                Writer.Write(Id);
                ManifestEncoding.WriteScalar(Writer, Segments);
                ManifestEncoding.WriteScalar(Writer, SpoolOutSeconds);
                Writer.Write((byte)AnchorBehavior);
                // Presence flag for the appearance, so a reader knows whether its manifest
                // follows.
                Writer.Write(Appearance != null);
                Appearance?.WriteManifest(Writer);
                // Break settings are written only for the breakable behavior.
                if (AnchorBehavior == JalletixRopeAnchorBehavior.NativeBreakableAnchor)
                {
                    Breakable.WriteManifest(Writer);
                    ManifestEncoding.WriteScalar(Writer, BreakMinimum);
                    ManifestEncoding.WriteScalar(Writer, BreakMaximum);
                    ManifestEncoding.WriteScalar(Writer, BreakSeconds);
                    ManifestEncoding.WriteScalar(Writer, DropSegments);
                    Writer.Write(WarningHook); Writer.Write(BreakHook);
                }
                // This fixed string is written after the rope settings in every case, whether or
                // not External is set.
                Writer.Write("RopeDynamic");
                // The rope source's own manifest is appended only when External is set, and this
                // throws if no source was attached.
                if (External)
                    (NativeSource ?? throw new InvalidOperationException("The hanging rope resource was not sealed."))
                        .WriteManifest(Writer);
            }
        }
    }
}
