/*
 * Holds the state of one placed layout segment: its index, source, placement frame, Nadir facet,
 * feature occurrence, and readiness and lifecycle flags that callers flip through the Mark,
 * Restore and Clear methods. The Peak attachment, bridge target and Gloom voice are single-owner
 * bindings; binding a second time throws, and a Peak attachment can only be restored onto an empty
 * slot. Nadir and Peak attachment state use nested hierarchies whose base constructors are
 * private, each with a shared Absent singleton and one validated variant, so the convenience
 * properties return null or false when nothing is placed. Entry, exit and progression axis are
 * computed on each read by mapping the source's authored coordinates through Frame.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using JALLETIX.Library;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JALLETIX.Library
{
    internal sealed class MapSlot
    {
        /// <summary>
        /// Only Nadir is null-checked here; a slot without a Nadir is expected to pass
        /// NadirFacet.Absent.Instance rather than null.
        /// </summary>
        internal MapSlot(
            int Index,
            LayoutSegmentSource Source,
            MapHandler.MapSegment Segment,
            NadirFacet Nadir,
            FeatureOccurrence Occurrence,
            NativeProgressionBoundaryKind ProgressionBoundary,
            Transform NativeCampfireSupport,
            NativeTerrainMapProxy.ExternalSupport? NativeCampfireSurface,
            ResolvedSegment CustomResolved,
            NativeModifierRuntime Modifiers,
            PlacementFrame Frame,
            bool IsClone,
            bool TerrainReady,
            bool CampfireReady)
        {
            this.Index = Index;
            this.Source = Source;
            this.Segment = Segment;
            this.Nadir = Nadir ?? throw new ArgumentNullException(nameof(Nadir));
            this.Occurrence = Occurrence;
            this.ProgressionBoundary = ProgressionBoundary;
            this.NativeCampfireSupport = NativeCampfireSupport;
            this.NativeCampfireSurface = NativeCampfireSurface;
            this.CustomResolved = CustomResolved;
            this.Modifiers = Modifiers;
            this.Frame = Frame;
            this.IsClone = IsClone;
            this.TerrainReady = TerrainReady;
            this.CampfireReady = CampfireReady;
        }

        internal int Index { get; }
        internal LayoutSegmentSource Source { get; }
        internal MapHandler.MapSegment Segment { get; }
        internal NadirFacet Nadir { get; }
        /// <summary>
        /// Null when Nadir is the Absent variant, which makes each Nadir-derived property below
        /// return null and NadirRequiresScoutsHonor return false.
        /// </summary>
        internal NadirFacet.Placed PlacedNadir => Nadir as NadirFacet.Placed;
        internal Transform NadirGate => PlacedNadir?.Gate;
        internal Transform NadirPeak => PlacedNadir?.Peak;
        internal Transform NadirAmbience => PlacedNadir?.Ambience;
        internal Peak.ForceHeroTextTrigger NadirHeroTitle => PlacedNadir?.HeroTitle;
        internal Transform VoidWaterRoot => PlacedNadir?.VoidWaterRoot;
        internal bool NadirRequiresScoutsHonor => PlacedNadir?.RequiresScoutsHonor ?? false;
        internal FeatureOccurrence Occurrence { get; }
        internal Transform Container => Occurrence.Container;
        internal NativeProgressionBoundaryKind ProgressionBoundary { get; }
        internal Transform NativeCampfireSupport { get; }
        internal NativeTerrainMapProxy.ExternalSupport? NativeCampfireSurface { get; }
        internal ResolvedSegment CustomResolved { get; }
        internal NativeModifierRuntime Modifiers { get; }
        internal PlacementFrame Frame { get; }
        internal Vector3 Offset => Frame.Offset;
        internal bool IsClone { get; }
        internal bool TerrainReady { get; private set; }
        internal bool CampfireReady { get; private set; }
        /// <summary>
        /// Starts as the Absent singleton and never becomes null, because DetachPeak resets it to
        /// Absent and RestorePeak rejects null.
        /// </summary>
        private PeakAttachmentFacet PeakFacet = PeakAttachmentFacet.Absent.Instance;
        internal PeakAttachmentFacet PeakAttachmentState => PeakFacet;
        internal Transform PeakAttachment => (PeakFacet as PeakAttachmentFacet.Attached)?.Attachment;
        internal Transform PeakRespawn => (PeakFacet as PeakAttachmentFacet.Attached)?.Respawn;
        internal PeakAttachmentSource PeakSource => (PeakFacet as PeakAttachmentFacet.Attached)?.Source;
        internal PeakBridgeTarget BridgeTarget { get; private set; }
        internal Peak.ScoutStatue BridgeStatue => BridgeTarget?.Statue;
        internal GloomVoiceRuntime.GloomVoiceClone GloomVoice { get; private set; }
        internal bool FeaturesActivated { get; private set; }
        internal bool Released { get; private set; }
        /// <summary>
        /// Unlike the other flags this starts true, so a slot counts as view-ready until
        /// MarkViewBatchPending is called.
        /// </summary>
        internal bool ViewBatchReady { get; private set; } = true;
        /// <summary>
        /// Derived only from Index, whereas NativeRole is null unless the source implements
        /// INativeLayoutSegmentSource.
        /// </summary>
        internal Segment NavigationRole => NavigationRoles.Encode(Index);
        internal Segment? NativeRole => (Source as INativeLayoutSegmentSource)?.NativeRole;
        /// <summary>
        /// Uses only the first entry or exit port, so the source needs at least one of each; the
        /// authored pose is converted to a placed world point through Frame.
        /// </summary>
        internal Vector3 PlacedEntry => Frame.Point(Source.AuthoredPosition(Source.EntryPorts[0].Pose));
        internal Vector3 PlacedExit => Frame.Point(Source.AuthoredPosition(Source.ExitPorts[0].Pose));
        internal Vector3 PlacedProgressionAxis => Frame.Direction(Source.ProgressionAxis);
        /// <summary>
        /// Combines this slot's two flags with the readiness of supplemental features owned by the
        /// shared occurrence.
        /// </summary>
        internal bool FeaturesReady => TerrainReady && CampfireReady && Occurrence.SupplementalReady;

        /// <summary>
        /// Counts how many earlier slots in the run show the same biome. For custom sources an
        /// occurrence spanning several slots counts once: only candidates that are the first slot
        /// of their own occurrence and have the same MetadataBiome qualify. Other sources count
        /// every earlier slot with the same StableId. Example: a custom occurrence starting at slot
        /// 3, where slots 0 and 1 form one same-biome occurrence and slot 2 is a different biome.
        /// The loop scans 0..2, slot 0 counts, slot 1 is not a first slot and slot 2 differs,
        /// giving 1.
        /// </summary>
        internal int CountPreviousBiomeOccurrences()
        {
            var custom = Source as CustomLayoutSegmentSource;
            // For custom sources, scanning stops at the start of this slot's occurrence, so
            // sibling slots of the same occurrence are never counted.
            int firstSlot = custom == null ? Index : Occurrence.Slots[0].Index;
            int count = 0;
            for (int index = 0; index < firstSlot; index++)
            {
                var candidate = Occurrence.Run.Slots[index];
                bool same = custom != null
                    ? candidate.Source is CustomLayoutSegmentSource candidateCustom
                        && candidateCustom.MetadataBiome == custom.MetadataBiome
                        && candidate.Index == candidate.Occurrence.Slots[0].Index
                    : candidate.Source.StableId == Source.StableId;
                if (same) count++;
            }
            return count;
        }

        internal void AttachPeak(
            Transform Attachment,
            Transform Respawn,
            PeakAttachmentSource Source)
        {
            // A live attachment must be removed with DetachPeak before another can be attached.
            if (!(PeakFacet is PeakAttachmentFacet.Absent))
                throw new InvalidOperationException("A map slot already owns a Peak attachment.");
            PeakFacet = new PeakAttachmentFacet.Attached(Attachment, Respawn, Source);
        }

        /// <summary>
        /// Returns whatever was held, which may be the Absent singleton, so a caller can hand it
        /// back to RestorePeak to undo the detach.
        /// </summary>
        internal PeakAttachmentFacet DetachPeak()
        {
            var previous = PeakFacet;
            PeakFacet = PeakAttachmentFacet.Absent.Instance;
            return previous;
        }

        /// <summary>
        /// Accepts either variant, including Absent, but only overwrites an empty slot.
        /// </summary>
        internal void RestorePeak(PeakAttachmentFacet Previous)
        {
            if (!(PeakFacet is PeakAttachmentFacet.Absent))
                throw new InvalidOperationException("A map slot cannot overwrite a live Peak attachment.");
            PeakFacet = Previous ?? throw new ArgumentNullException(nameof(Previous));
        }

        /// <summary>
        /// Chooses the bridge root from the current Peak attachment if one exists; otherwise it
        /// falls back to a native ordinary source's contextual Peak, rooted at the statue's parent.
        /// PeakBridgeTarget then requires the statue to be a direct child of that root, so in the
        /// attached case the statue must sit directly under the attachment.
        /// </summary>
        internal void BindBridgeTarget(Peak.ScoutStatue Statue)
        {
            if (BridgeTarget != null)
                throw new InvalidOperationException("A map slot already owns a Peak bridge target.");
            // Unity's overloaded truth test also rejects statues whose objects have already been
            // destroyed.
            if (!Statue)
                throw new ArgumentNullException(nameof(Statue));
            Transform root;
            PeakAttachmentSource source;
            if (PeakFacet is PeakAttachmentFacet.Attached attached)
            {
                root = attached.Attachment;
                source = attached.Source;
            }
            else if (Source is NativeOrdinarySegmentSource native
                && native.ContextualPeak is PeakAttachmentSource contextual)
            {
                root = Statue.transform.parent
                    ?? throw new InvalidOperationException("A passive Peak bridge statue lost its root.");
                source = contextual;
            }
            else throw new InvalidOperationException(
                "A Peak bridge target has no exact source binding.");
            BridgeTarget = new PeakBridgeTarget(root, source, Statue);
        }

        /// <summary>
        /// The binding is set once; there is no unbind, so a second call always throws.
        /// </summary>
        internal void BindGloomVoice(GloomVoiceRuntime.GloomVoiceClone Binding)
        {
            if (GloomVoice != null)
                throw new InvalidOperationException("A map slot already owns a Gloom voice binding.");
            GloomVoice = Binding ?? throw new ArgumentNullException(nameof(Binding));
        }

        internal void MarkTerrainReady() => TerrainReady = true;
        internal void MarkCampfireReady() => CampfireReady = true;
        /// <summary>
        /// Sets both flags to the given values, which can turn them back to false, unlike the Mark
        /// methods that only raise them.
        /// </summary>
        internal void RestoreReadiness(bool Terrain, bool Campfire)
        {
            TerrainReady = Terrain;
            CampfireReady = Campfire;
        }

        internal void ClearReadiness()
        {
            TerrainReady = false;
            CampfireReady = false;
        }

        /// <summary>
        /// Each Mark method has a Restore counterpart that writes back a saved value, so callers
        /// can roll a slot back to an earlier state.
        /// </summary>
        internal void MarkViewBatchPending() => ViewBatchReady = false;
        internal void MarkViewBatchReady() => ViewBatchReady = true;
        internal void RestoreViewBatchReadiness(bool Ready) => ViewBatchReady = Ready;
        internal void MarkFeaturesActivated() => FeaturesActivated = true;
        internal void MarkReleased() => Released = true;
        internal void RestoreReleased() => Released = false;

        /// <summary>
        /// The private constructor means only the nested Absent and Placed classes can derive, so
        /// type tests against these two cover every case.
        /// </summary>
        internal abstract class NadirFacet
        {
            private NadirFacet()
            {
            }

            internal sealed class Absent : NadirFacet
            {
                internal static Absent Instance { get; } = new();
                private Absent()
                {
                }
            }

            internal sealed class Placed : NadirFacet
            {
                internal Placed(
                    Transform Gate,
                    Transform Peak,
                    Transform Ambience,
                    Peak.ForceHeroTextTrigger HeroTitle,
                    Transform[] SpawnPoints,
                    Transform VoidWaterRoot,
                    bool RequiresScoutsHonor)
                {
                    // Every transform must be a live Unity object and there must be exactly four
                    // spawn points.
                    if (!Gate || !Peak || !Ambience || !HeroTitle || !VoidWaterRoot
                        || SpawnPoints.Length != 4)
                        throw new InvalidOperationException("A placed Nadir facet is incomplete.");
                    // Each spawn point is checked separately, because a destroyed entry would pass
                    // the length test.
                    for (int index = 0; index < SpawnPoints.Length; index++)
                    {
                        if (!SpawnPoints[index])
                            throw new InvalidOperationException(
                                "A placed Nadir spawn point is invalid.");
                    }
                    this.Gate = Gate;
                    this.Peak = Peak;
                    this.Ambience = Ambience;
                    this.HeroTitle = HeroTitle;
                    // A shallow copy of the array, so later writes to the caller's array do not
                    // change this facet; the transforms themselves are shared.
                    this.SpawnPoints = (Transform[])SpawnPoints.Clone();
                    this.VoidWaterRoot = VoidWaterRoot;
                    this.RequiresScoutsHonor = RequiresScoutsHonor;
                }

                internal Transform Gate { get; }
                internal Transform Peak { get; }
                internal Transform Ambience { get; }
                internal Peak.ForceHeroTextTrigger HeroTitle { get; }
                internal Transform[] SpawnPoints { get; }
                internal Transform VoidWaterRoot { get; }
                internal bool RequiresScoutsHonor { get; }
            }
        }

        internal sealed class PeakBridgeTarget
        {
            internal PeakBridgeTarget(
                Transform Root,
                PeakAttachmentSource Source,
                Peak.ScoutStatue Statue)
            {
                // Besides the null and destroyed checks, the statue must be a direct child of
                // Root, and its gem spot must be found inside the statue's hierarchy by
                // TransformOwnership.Contains.
                if (!Root
                    || Source == null
                    || !Statue
                    || Statue.transform.parent != Root
                    || !Statue.gemSpot
                    || !TransformOwnership.Contains(Statue.transform, Statue.gemSpot))
                    throw new InvalidOperationException("A Peak bridge target is incomplete.");
                this.Root = Root;
                this.Source = Source;
                this.Statue = Statue;
                // The bridge campfire's authored position and rotation are mapped into world space
                // through the Peak frame that PlacementPlan builds from this source and root. The
                // result is stored once and not updated if the root moves later.
                var authored = new Pose(
                    Source.AuthoredPosition(Source.BridgeCampfire),
                    Source.AuthoredRotation(Source.BridgeCampfire));
                CampfirePose = PlacementPlan.PeakFrame(Source, Root).Pose(authored);
                GemSpot = Statue.gemSpot;
            }

            internal Transform Root { get; }
            internal PeakAttachmentSource Source { get; }
            internal Peak.ScoutStatue Statue { get; }
            internal Pose CampfirePose { get; }
            internal Transform GemSpot { get; }
        }

        internal abstract class PeakAttachmentFacet
        {
            private PeakAttachmentFacet()
            {
            }

            internal sealed class Absent : PeakAttachmentFacet
            {
                internal static Absent Instance { get; } = new();
                private Absent()
                {
                }
            }

            internal sealed class Attached : PeakAttachmentFacet
            {
                internal Attached(
                    Transform Attachment,
                    Transform Respawn,
                    PeakAttachmentSource Source)
                {
                    // Both transforms must be live Unity objects, and the source must be non-null.
                    if (!Attachment || !Respawn)
                        throw new InvalidOperationException("A Peak attachment facet is incomplete.");
                    this.Attachment = Attachment;
                    this.Respawn = Respawn;
                    this.Source = Source ?? throw new ArgumentNullException(nameof(Source));
                }

                internal Transform Attachment { get; }
                internal Transform Respawn { get; }
                internal PeakAttachmentSource Source { get; }
            }
        }
    }
}
