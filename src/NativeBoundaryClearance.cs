/*
 * Computes placement offsets that seat a following layout segment's entry mesh against a preceding
 * segment's wall or against a Peak bridge surface. Resolve builds a forward, transverse and up
 * frame and picks wall surfaces and an entry surface from mesh colliders that pass Candidates. It
 * then places the entry contact on the wall's boundary point, less both contact offsets.
 * ResolvePeak stores a correction and a required drop in the boundary's local frame, keyed by
 * PeakProfileKey, then re-expresses them under the placed boundary rotation. Surfaces, walls,
 * entries and Peak profiles are cached per instance and shared by both paths.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library {
    internal sealed partial class NativeBoundaryClearance {
        /// <summary>
        /// Closed range of a bounds projection on one axis; Contains counts both endpoints as
        /// inside.
        /// </summary>
        private readonly struct Interval {
            internal Interval(float minimum, float maximum) { Minimum = minimum; Maximum = maximum; }
            internal float Minimum { get; }
            internal float Maximum { get; }
            internal float Width => Maximum - Minimum;
            internal bool Contains(float value) => value >= Minimum && value <= Maximum;
        }

        /// <summary>
        /// Mesh collider accepted by Candidates, with its world bounds, its parent-step depth below
        /// the search root, and those bounds projected onto the forward and transverse axes when
        /// constructed.
        /// </summary>
        private readonly struct Candidate {
            internal Candidate(
                MeshCollider collider, Bounds bounds, int depth, Vector3 forward, Vector3 transverse) {
                Collider = collider;
                Bounds = bounds;
                Depth = depth;
                Forward = Project(bounds, forward);
                Transverse = Project(bounds, transverse);
            }
            internal MeshCollider Collider { get; }
            internal Bounds Bounds { get; }
            internal int Depth { get; }
            internal Interval Forward { get; }
            internal Interval Transverse { get; }
        }

        /// <summary>
        /// Cached per collider in surfaces; Bounds come from whichever candidate first created the
        /// entry, and ContactOffset has already been checked to be finite and non-negative.
        /// </summary>
        private sealed class Surface {
            internal Surface(MeshCollider collider, Bounds bounds, float contactOffset, NativeMeshGeometry geometry) {
                Name = collider.name;
                Bounds = bounds;
                ContactOffset = contactOffset;
                Geometry = geometry;
            }
            internal string Name { get; }
            internal Bounds Bounds { get; }
            internal float ContactOffset { get; }
            internal NativeMeshGeometry Geometry { get; }
        }

        /// <summary>
        /// Surfaces chosen as one source's wall, plus the authored exit position whose transverse
        /// coordinate fixes the plane searched for the boundary point.
        /// </summary>
        private sealed class Wall {
            internal Wall(Surface[] Surfaces, Vector3 Anchor) { this.Surfaces = Surfaces; this.Anchor = Anchor; }
            internal Surface[] Surfaces { get; }
            internal Vector3 Anchor { get; }
        }

        /// <summary>
        /// Point already includes the previous segment's offset; ContactOffset belongs to the
        /// surface, or the largest of surfaces sharing that exact point, that produced it.
        /// </summary>
        private readonly struct Boundary {
            internal Boundary(Vector3 point, float contactOffset) { Point = point; ContactOffset = contactOffset; }
            internal Vector3 Point { get; }
            internal float ContactOffset { get; }
        }

        /// <summary>
        /// Chosen entry surface, its geometry transformed onto the boundary pose, and the entry
        /// point found on that transformed geometry.
        /// </summary>
        private readonly struct PeakEntryProfile {
            internal PeakEntryProfile(Surface surface, NativeMeshGeometry geometry, Vector3 point) {
                Surface = surface;
                Geometry = geometry;
                Point = point;
            }
            internal Surface Surface { get; }
            internal NativeMeshGeometry Geometry { get; }
            internal Vector3 Point { get; }
        }

        /// <summary>
        /// Stored in boundary-local coordinates so one cached profile can be rotated by any placed
        /// boundary rotation; RequiredDrop is validated as finite and between zero and
        /// float.MaxValue.
        /// </summary>
        private readonly struct PeakSuccessorProfile {
            internal PeakSuccessorProfile(Vector3 localContactCorrection, Vector3 localUp, double requiredDrop) {
                LocalContactCorrection = localContactCorrection;
                LocalUp = localUp;
                RequiredDrop = requiredDrop;
            }
            internal Vector3 LocalContactCorrection { get; }
            internal Vector3 LocalUp { get; }
            internal double RequiredDrop { get; }
        }

        private readonly partial struct PeakProfileKey : IEquatable<PeakProfileKey> {
            /// <summary>
            /// Key strings compare ordinally; Vector3.Equals and Quaternion.Equals compare
            /// components exactly, unlike Unity's == operators, so poses differing by rounding get
            /// separate cache entries.
            /// </summary>
            private readonly string peakId, peakRevision, peakSegmentTypeId, peakBiomeId;
            private readonly string nextId, nextRevision, nextSegmentTypeId, nextBiomeId, connector;
            private readonly Vector3 entryPosition, boundaryPosition;
            private readonly Quaternion entryRotation, boundaryRotation;

            /// <summary>
            /// Captures the identity strings and poses at construction; callers pass rotations
            /// already normalized, so equal orientations built from differently scaled quaternions
            /// share a key.
            /// </summary>
            internal PeakProfileKey(
                PeakAttachmentSource Peak, LayoutSegmentSource Next, string connector,
                Pose entry, Pose boundary) {
                peakId = Peak.Id;
                peakRevision = Peak.Revision;
                peakSegmentTypeId = Peak.SegmentTypeId;
                peakBiomeId = Peak.BiomeId;
                nextId = Next.Id;
                nextRevision = Next.Revision;
                nextSegmentTypeId = Next.SegmentTypeId;
                nextBiomeId = Next.BiomeId;
                this.connector = connector;
                entryPosition = entry.position;
                entryRotation = entry.rotation;
                boundaryPosition = boundary.position;
                boundaryRotation = boundary.rotation;
            }

            public override bool Equals(object value) =>
                value is PeakProfileKey && Equals((PeakProfileKey)value);

            public bool Equals(PeakProfileKey other) =>
                string.Equals(peakId, other.peakId, StringComparison.Ordinal)
                && string.Equals(peakRevision, other.peakRevision, StringComparison.Ordinal)
                && string.Equals(peakSegmentTypeId, other.peakSegmentTypeId, StringComparison.Ordinal)
                && string.Equals(peakBiomeId, other.peakBiomeId, StringComparison.Ordinal)
                && string.Equals(nextId, other.nextId, StringComparison.Ordinal)
                && string.Equals(nextRevision, other.nextRevision, StringComparison.Ordinal)
                && string.Equals(nextSegmentTypeId, other.nextSegmentTypeId, StringComparison.Ordinal)
                && string.Equals(nextBiomeId, other.nextBiomeId, StringComparison.Ordinal)
                && string.Equals(connector, other.connector, StringComparison.Ordinal)
                && entryPosition.Equals(other.entryPosition) && boundaryPosition.Equals(other.boundaryPosition)
                && entryRotation.Equals(other.entryRotation) && boundaryRotation.Equals(other.boundaryRotation);

            /// <summary>
            /// Hashes the same fields with the same ordinal comparer that Equals uses, so keys that
            /// compare equal produce equal hashes.
            /// </summary>
            public override int GetHashCode() {
                HashCode hash = new();
                hash.Add(peakId, StringComparer.Ordinal);
                hash.Add(peakRevision, StringComparer.Ordinal);
                hash.Add(peakSegmentTypeId, StringComparer.Ordinal);
                hash.Add(peakBiomeId, StringComparer.Ordinal);
                hash.Add(nextId, StringComparer.Ordinal);
                hash.Add(nextRevision, StringComparer.Ordinal);
                hash.Add(nextSegmentTypeId, StringComparer.Ordinal);
                hash.Add(nextBiomeId, StringComparer.Ordinal);
                hash.Add(connector, StringComparer.Ordinal);
                hash.Add(entryPosition);
                hash.Add(boundaryPosition);
                hash.Add(entryRotation);
                hash.Add(boundaryRotation);
                return hash.ToHashCode();
            }
        }

        /// <summary>
        /// Transforms whose owned subtrees Candidates skips, tested through Excluded.
        /// </summary>
        private readonly Transform[] exclusions;
        private readonly Dictionary<MeshCollider, Surface> surfaces = new();
        /// <summary>
        /// Keyed only by source, so the exit, forward and transverse from the first call for a
        /// source decide the wall reused by later calls.
        /// </summary>
        private readonly Dictionary<LayoutSegmentSource, Wall> Walls = new();
        /// <summary>
        /// Keyed only by source, so the entry position and axes from the first call decide the
        /// surface reused afterwards.
        /// </summary>
        private readonly Dictionary<LayoutSegmentSource, Surface> Entries = new();
        /// <summary>
        /// Keyed by the full Peak, successor, connector and pose identity.
        /// </summary>
        private readonly Dictionary<PeakProfileKey, PeakSuccessorProfile> peakProfiles = new();
        private readonly NativeMeshAssets meshes = new();

        /// <summary>
        /// A null params array becomes empty, so Excluded can loop without a null check.
        /// </summary>
        internal NativeBoundaryClearance(params Transform[] Exclusions) {
            exclusions = Exclusions ?? Array.Empty<Transform>();
        }

        /// <summary>
        /// Returns baseOffset unchanged for custom successors and for ordinary pairs. With no
        /// previous segment, a native Beach successor throws, because it needs a wall to seat
        /// against.
        /// </summary>
        internal Vector3 Resolve(
            IReadOnlyList<LayoutSegmentSource> Previous, Vector3 previousOffset,
            LayoutSegmentSource Next, Vector3 baseOffset, LayoutTransition Transition) {
            if (Next is CustomLayoutSegmentSource) return baseOffset;
            if (Previous.Count == 0) {
                if (Next is INativeLayoutSegmentSource successor &&
                    successor.NativeRole == Segment.Beach)
                    throw new InvalidOperationException("Native boundary clearance has no preceding segment source.");
                return baseOffset;
            }
            // Only the last previous source is considered; earlier sources never affect clearance.
            LayoutSegmentSource source = Previous[Previous.Count - 1];
            // Clearance applies only when the last source is Nadir, or the successor is a native
            // Beach or Nadir; any other pair keeps the base offset.
            if (!(source is NadirLayoutSegmentSource) &&
                !(Next is INativeLayoutSegmentSource native &&
                  native.NativeRole == Segment.Beach) &&
                !(Next is NadirLayoutSegmentSource))
                return baseOffset;
            // The resolved offset is derived from previousOffset and the meshes and does not
            // include baseOffset.
            return ResolveBoundary(source, previousOffset, Next, Transition);
        }

        private Vector3 ResolveBoundary(
            LayoutSegmentSource Source, Vector3 previousOffset,
            LayoutSegmentSource Next, LayoutTransition Transition) {
            // Forward comes from the successor's progression axis; a zero or non-finite axis
            // throws instead of normalizing.
            Vector3 forward = Next.ProgressionAxis;
            if (!UnityValueContract.Finite(forward) || forward.sqrMagnitude <= 0f)
                throw new InvalidOperationException("Native boundary clearance has no valid progression axis.");
            forward.Normalize();
            // Transverse starts as the source's exit right vector with its forward component
            // removed. Example: forward (0,0,1), right (0.6,0,0.8) leaves (0.6,0,0), normalized to
            // (1,0,0); a right vector parallel to forward leaves zero and throws.
            Vector3 transverse = Source.AuthoredRotation(Transition.Exit) * Vector3.right;
            transverse -= forward * Vector3.Dot(transverse, forward);
            if (!UnityValueContract.Finite(transverse) || transverse.sqrMagnitude <= 0f)
                throw new InvalidOperationException("Native boundary clearance has no valid transverse axis.");
            transverse.Normalize();
            // In Unity's left-handed cross product, forward (0,0,1) and transverse (1,0,0) give up
            // (0,1,0); both inputs are unit and orthogonal, so normalizing only absorbs rounding.
            Vector3 up = Vector3.Cross(forward, transverse);
            if (!UnityValueContract.Finite(up) || up.sqrMagnitude <= 0f)
                throw new InvalidOperationException("Native boundary clearance has no valid up axis.");
            up.Normalize();
            // Both lookups may return cached results from an earlier call for the same source.
            Wall wall = GetWall(Source, Transition.Exit, forward, transverse);
            Vector3 entry = Next.AuthoredPosition(Transition.Entry);
            Surface at = GetEntry(Next, entry, forward, transverse);
            Boundary boundary = ResolveWallBoundary(wall, previousOffset, forward, transverse, up);
            // The entry contact is searched toward minus forward in the transverse plane through
            // the entry, while the wall is searched toward plus forward through its anchor.
            if (!at.Geometry.TryUniqueGroundableBoundaryPoint(
                    transverse, Vector3.Dot(transverse, entry), -forward, up, out Vector3 entryContact))
                throw new InvalidOperationException(
                    "Native entry collider '" + at.Name +
                    "' has no unique groundable boundary through its entry.");
            // Moves the entry contact onto the wall point, then lowers by both contact offsets.
            // Example: boundary (0,10,5), entry contact (0,4,0), offsets 0.01 and 0.02, up (0,1,0)
            // gives (0,5.97,5).
            Vector3 result = boundary.Point - entryContact -
                             up * (boundary.ContactOffset + at.ContactOffset);
            if (!UnityValueContract.Finite(result))
                throw new InvalidOperationException("Native boundary clearance produced an invalid placement offset.");
            return result;
        }

        /// <summary>
        /// Custom successors and native Caldera successors keep baseOffset; any other successor
        /// gets the cached profile rotated into the placed boundary frame and then lowered by its
        /// required drop.
        /// </summary>
        internal Vector3 ResolvePeak(
            PeakAttachmentSource Peak, Pose placedBoundary,
            LayoutSegmentSource Next, Vector3 baseOffset, LayoutPort entry) {
            if (Next is CustomLayoutSegmentSource || FeatureGeneration.NativeCaldera(Next))
                return baseOffset;

            PeakSuccessorProfile profile = GetPeakSuccessorProfile(Peak, Next, entry);
            Vector3 contactCorrection = baseOffset +
                placedBoundary.rotation * profile.LocalContactCorrection;
            Vector3 up = (placedBoundary.rotation * profile.LocalUp).normalized;
            return RealizePeakCorrection(contactCorrection, up, profile.RequiredDrop);
        }

        private PeakSuccessorProfile GetPeakSuccessorProfile(
            PeakAttachmentSource Peak, LayoutSegmentSource Next, LayoutPort entry) {
            // The boundary port is read before BridgeRoot is checked; a missing or destroyed
            // bridge root then throws.
            LayoutPort boundaryPort = Peak.BridgeSuccessorBoundary;
            if (!Peak.BridgeRoot)
                throw new InvalidOperationException("Native Peak successor clearance has no physical bridge boundary.");

            Pose boundary = boundaryPort.Pose;
            Pose boundaryPose = new Pose(Peak.AuthoredPosition(boundary), Peak.AuthoredRotation(boundary));
            Pose entryPose = new Pose(Next.AuthoredPosition(entry.Pose), Next.AuthoredRotation(entry.Pose));
            // Rejects non-finite poses and all-zero quaternions, which cannot be normalized into a
            // rotation.
            if (!UnityValueContract.Finite(boundaryPose.position) ||
                !UnityValueContract.Finite(entryPose.position) ||
                !UnityValueContract.Finite(boundaryPose.rotation) ||
                (boundaryPose.rotation.x == 0f && boundaryPose.rotation.y == 0f &&
                 boundaryPose.rotation.z == 0f && boundaryPose.rotation.w == 0f) ||
                !UnityValueContract.Finite(entryPose.rotation) ||
                (entryPose.rotation.x == 0f && entryPose.rotation.y == 0f &&
                 entryPose.rotation.z == 0f && entryPose.rotation.w == 0f))
                throw new InvalidOperationException(
                    "Native Peak successor clearance has an invalid boundary or entry pose.");
            // Normalized before the key is built, so the cache key and the frame below both use
            // unit rotations.
            boundaryPose.rotation = boundaryPose.rotation.normalized;
            entryPose.rotation = entryPose.rotation.normalized;

            PeakProfileKey key = new PeakProfileKey(
                Peak, Next, entry.Connector, entryPose, boundaryPose);
            if (peakProfiles.TryGetValue(key, out PeakSuccessorProfile cached)) return cached;

            // The frame comes from the authored boundary rotation, not from a progression axis;
            // Cross(forward, right) is that rotation's up vector.
            Vector3 forward = (boundaryPose.rotation * Vector3.forward).normalized;
            Vector3 transverse = (boundaryPose.rotation * Vector3.right).normalized;
            Vector3 up = Vector3.Cross(forward, transverse).normalized;
            if (!UnityValueContract.Finite(forward) || !UnityValueContract.Finite(transverse) ||
                !UnityValueContract.Finite(up) || forward.sqrMagnitude <= 0f ||
                transverse.sqrMagnitude <= 0f || up.sqrMagnitude <= 0f)
                throw new InvalidOperationException("Native Peak successor clearance has an invalid boundary frame.");

            Surface peakSurface = GetPeakSurface(Peak);
            // A native Beach successor is matched by a vertical intersection, and its evaluation
            // offset moves only along world Y.
            bool localTangent = Next is INativeLayoutSegmentSource native &&
                native.NativeRole == Segment.Beach;
            PeakEntryProfile entryProfile = GetPeakEntryProfile(
                Next, entryPose, boundaryPose, forward, transverse, up, localTangent);
            float contactGap = peakSurface.ContactOffset + entryProfile.Surface.ContactOffset;
            // Example: boundary (2,10,3), entry point (0,8,0), gap 0.05, up (0,1,0) gives
            // (2,1.95,3) in general, or (0,1.95,0) for a Beach successor.
            Vector3 evaluationOffset = localTangent
                ? new Vector3(0f, boundaryPose.position.y - entryProfile.Point.y - contactGap, 0f)
                : boundaryPose.position - entryProfile.Point - up * contactGap;
            // requiredDrop is the extra distance along up computed from the two geometries at this
            // offset; it is validated below before anything is cached.
            peakSurface.Geometry.GroundableTopEnvelopePenetration(
                entryProfile.Geometry, evaluationOffset,
                transverse, forward, up, contactGap,
                out double requiredDrop);

            // Converting to boundary-local coordinates lets ResolvePeak rebuild the world
            // correction from any placed boundary rotation.
            Quaternion inverseBoundary = Quaternion.Inverse(boundaryPose.rotation);
            Vector3 correction = inverseBoundary * evaluationOffset;
            Vector3 localUp = inverseBoundary * up;
            if (!UnityValueContract.Finite(correction) || !UnityValueContract.Finite(localUp) ||
                !double.IsFinite(requiredDrop) || requiredDrop < 0d ||
                requiredDrop > float.MaxValue)
                throw new InvalidOperationException(
                    "Native Peak successor clearance produced an invalid boundary profile.");
            // Only validated profiles are cached; a call that throws stores nothing, so a retry
            // repeats the whole evaluation.
            cached = new PeakSuccessorProfile(correction, localUp, requiredDrop);
            peakProfiles.Add(key, cached);
            return cached;
        }

        private PeakEntryProfile GetPeakEntryProfile(
            LayoutSegmentSource Source, Pose entry, Pose boundary,
            Vector3 forward, Vector3 transverse, Vector3 up, bool entryLocal) {
            // Sorting by bounds distance lets the loop stop once a candidate's bounds lie farther
            // than the best surface distance, treating bounds distance as a lower bound on surface
            // distance.
            List<Candidate> candidates = Candidates(Source.SegmentParent.transform, forward, transverse);
            candidates.Sort((Left, Right) =>
                NativePlacement.BoundsSquaredDistance(entry.position, Left.Bounds).CompareTo(
                    NativePlacement.BoundsSquaredDistance(entry.position, Right.Bounds)));

            // rotation turns the entry orientation onto the boundary orientation and translation
            // moves the entry position onto the boundary; both go to Geometry.Transform together
            // with the entry position.
            Quaternion rotation = (boundary.rotation *
                                   Quaternion.Inverse(entry.rotation)).normalized;
            Vector3 translation = boundary.position - entry.position;
            float boundaryTransverse = Vector3.Dot(transverse, boundary.position);
            double best = double.PositiveInfinity;
            bool tied = false;
            PeakEntryProfile result = default;
            for (int i = 0; i < candidates.Count; i++) {
                Candidate candidate = candidates[i];
                if (NativePlacement.BoundsSquaredDistance(entry.position, candidate.Bounds) > best)
                    break;
                Surface surface = GetSurface(candidate);
                Vector3 closest = surface.Geometry.ClosestPoint(entry.position, Vector3.zero);
                double distance = NativePlacement.SquaredDistance(entry.position, closest);
                // Equal distances still reach the hit test, so only surfaces that actually produce
                // an entry point can create a tie.
                if (distance > best) continue;
                NativeMeshGeometry evaluated = surface.Geometry.Transform(
                    entry.position, translation, rotation);
                // A Beach successor casts along world up through the boundary position; others
                // search the transverse plane through the boundary.
                bool hit = entryLocal
                    ? evaluated.TryUniqueNearestGroundableIntersection(
                        boundary.position, Vector3.up, Vector3.up, out Vector3 localPoint)
                    : evaluated.TryGroundableEntryPoint(
                        transverse, boundaryTransverse, forward, up, out localPoint);
                if (!hit) continue;
                // A strictly nearer hit clears an earlier tie. Example: A and B both hit at 4 mark
                // a tie, but a later C hitting at 1 becomes the result and clears it.
                if (distance < best) {
                    result = new PeakEntryProfile(surface, evaluated, localPoint);
                    best = distance;
                    tied = false;
                } else if (result.Surface != surface) {
                    tied = true;
                }
            }
            if (result.Surface == null)
                throw new InvalidOperationException(
                    "Native segment '" + Source.Id +
                    "' has no groundable mesh intersection at its Peak successor entry.");
            if (tied)
                throw new InvalidOperationException(
                    "Native segment '" + Source.Id +
                    "' has multiple equally near groundable Peak successor entry surfaces.");
            return result;
        }

        /// <summary>
        /// World axes suffice here because only the count matters; anything other than exactly one
        /// candidate throws.
        /// </summary>
        private Surface GetPeakSurface(PeakAttachmentSource Peak) {
            Transform root = Peak.BridgeRoot;
            List<Candidate> candidates = Candidates(root, Vector3.forward, Vector3.right);
            if (candidates.Count != 1)
                throw new InvalidOperationException(
                    $"Peak Bridge candidate count is {candidates.Count}; expected exactly one active static Terrain/Map mesh.");
            return GetSurface(candidates[0]);
        }

        /// <summary>
        /// A Nadir source uses its single bridge mesh. Otherwise the wall must contain a seed point
        /// made of the anchor's transverse coordinate and WallNext's forward coordinate.
        /// </summary>
        private Wall GetWall(LayoutSegmentSource Source, Pose exit, Vector3 forward, Vector3 transverse) {
            if (Walls.TryGetValue(Source, out Wall cached)) return cached;
            GameObject wall = Source.WallNext;
            Vector3 anchor = Source.AuthoredPosition(exit);
            List<Candidate> matches;
            if (Source is NadirLayoutSegmentSource native) {
                Transform root = native.BridgeRoot;
                matches = Candidates(root, forward, transverse);
                if (matches.Count != 1)
                    throw new InvalidOperationException(
                        $"Nadir Peak Bridge candidate count is {matches.Count}; expected exactly one active static Terrain/Map mesh.");
            } else {
                if (!wall) throw new InvalidOperationException("Segment '" + Source.Id + "' has no WallNext anchor.");
                Transform root = wall.transform;
                float seedTransverse = Vector3.Dot(transverse, anchor);
                float seedForward = Vector3.Dot(forward, root.position);
                // The campfire subtree is searched first, and the whole container only if it
                // yields nothing.
                matches = Source.SegmentCampfire
                    ? SelectWall(Source.SegmentCampfire.transform, seedTransverse, seedForward, forward, transverse)
                    : new List<Candidate>();
                if (matches.Count == 0)
                    matches = SelectWall(Source.Container, seedTransverse, seedForward, forward, transverse);
                if (matches.Count == 0)
                    throw new InvalidOperationException(
                        "Segment '" + Source.Id + "' has no active static Terrain/Map mesh wall containing WallNext.");
            }
            // Every matched candidate becomes a cached Surface; ResolveWallBoundary later picks
            // among them.
            Surface[] selected = new Surface[matches.Count];
            for (int i = 0; i < matches.Count; i++)
                selected[i] = GetSurface(matches[i]);
            cached = new Wall(selected, anchor);
            Walls.Add(Source, cached);
            return cached;
        }

        /// <summary>
        /// Picks the surface whose closest mesh point is nearest the entry, with no hit test, and
        /// throws on an empty set or on an exact tie between different surfaces.
        /// </summary>
        private Surface GetEntry(LayoutSegmentSource Source, Vector3 entry, Vector3 forward, Vector3 transverse) {
            if (Entries.TryGetValue(Source, out Surface cached)) return cached;
            List<Candidate> candidates = Candidates(Source.SegmentParent.transform, forward, transverse);
            candidates.Sort((Left, Right) =>
                NativePlacement.BoundsSquaredDistance(entry, Left.Bounds).CompareTo(
                    NativePlacement.BoundsSquaredDistance(entry, Right.Bounds)));
            Surface surface = null;
            double best = double.PositiveInfinity;
            bool tied = false;
            for (int i = 0; i < candidates.Count; i++) {
                Candidate candidate = candidates[i];
                // Bounds are sorted nearest first, so once they lie beyond the best mesh distance
                // no later candidate can be nearer.
                if (NativePlacement.BoundsSquaredDistance(entry, candidate.Bounds) > best) break;
                Surface evaluated = GetSurface(candidate);
                Vector3 closest = evaluated.Geometry.ClosestPoint(entry, Vector3.zero);
                double distance = NativePlacement.SquaredDistance(entry, closest);
                if (distance < best) {
                    surface = evaluated;
                    best = distance;
                    tied = false;
                } else if (distance == best && surface != evaluated) {
                    tied = true;
                }
            }
            if (surface == null)
                throw new InvalidOperationException(
                    "Native segment '" + Source.Id + "' has no active static Terrain/Map mesh beneath its entry.");
            if (tied)
                throw new InvalidOperationException(
                    "Native segment '" + Source.Id + "' has multiple mesh surfaces equally near its entry.");
            Entries.Add(Source, surface);
            return surface;
        }

        /// <summary>
        /// Keeps candidates whose projections contain the seed on both axes, then the shallowest
        /// depth, then those whose transverse width approximately matches the widest. Example:
        /// depths 2, 3, 2 with widths 10, 40, 9.5 keep only the depth-2 width-10 candidate.
        /// </summary>
        private List<Candidate> SelectWall(
            Transform root, float seedTransverse, float seedForward, Vector3 forward, Vector3 transverse) {
            List<Candidate> candidates = Candidates(root, forward, transverse);
            List<Candidate> result = new List<Candidate>();
            int bestDepth = int.MaxValue;
            float width = float.NegativeInfinity;
            foreach (Candidate candidate in candidates) {
                if (!candidate.Transverse.Contains(seedTransverse)) continue;
                if (!candidate.Forward.Contains(seedForward)) continue;
                if (candidate.Depth < bestDepth) {
                    result.Clear();
                    bestDepth = candidate.Depth;
                    width = candidate.Transverse.Width;
                    result.Add(candidate);
                } else if (candidate.Depth == bestDepth) {
                    result.Add(candidate);
                    // Width tracks the widest candidate at the best depth, and is reset whenever a
                    // shallower candidate wins.
                    width = Math.Max(width, candidate.Transverse.Width);
                }
            }
            // Removal runs backwards so RemoveAt does not shift entries still to be visited.
            for (int i = result.Count - 1; i >= 0; i--)
                if (!Mathf.Approximately(result[i].Transverse.Width, width)) result.RemoveAt(i);
            return result;
        }

        /// <summary>
        /// Inactive children are listed and then filtered by ActiveWithin against the root. Convex,
        /// trigger, rigidbody-attached, generated, excluded, off-mask and zero-size colliders are
        /// skipped.
        /// </summary>
        private List<Candidate> Candidates(Transform root, Vector3 forward, Vector3 transverse) {
            int mask = HelperFunctions.terrainMapMask.value;
            List<Candidate> result = new List<Candidate>();
            foreach (MeshCollider collider in root.GetComponentsInChildren<MeshCollider>(true)) {
                if (!collider || !collider.enabled || collider.isTrigger || collider.convex ||
                    !collider.sharedMesh || collider.attachedRigidbody ||
                    !NativePlacement.ActiveWithin(collider.transform, root) ||
                    NativeCollision.IsGeneratedOutput(root, collider.transform) ||
                    Excluded(collider.transform) || (mask & (1 << collider.gameObject.layer)) == 0 ||
                    !NativePlacement.TryWorldBounds(collider, out Bounds bounds) ||
                    bounds.size.sqrMagnitude <= 0f) continue;
                result.Add(new Candidate(collider, bounds, Depth(collider.transform, root), forward, transverse));
            }
            return result;
        }

        /// <summary>
        /// Contact offsets are checked before caching, so a bad collider throws on every lookup
        /// rather than being stored.
        /// </summary>
        private Surface GetSurface(Candidate candidate) {
            MeshCollider collider = candidate.Collider;
            if (surfaces.TryGetValue(collider, out Surface cached)) return cached;
            float contactOffset = collider.contactOffset;
            if (!(float.IsFinite(contactOffset) && contactOffset >= 0f))
                throw new InvalidOperationException(
                    "Collider '" + collider.name + "' has an invalid native boundary contact offset.");
            NativeMeshGeometry geometry = meshes.Resolve(collider);
            cached = new Surface(collider, candidate.Bounds, contactOffset, geometry);
            surfaces.Add(collider, cached);
            return cached;
        }

        /// <summary>
        /// Scores each surface's boundary point by forward projection and keeps the farthest,
        /// breaking exact ties by greater height. A second surface yielding the identical point
        /// raises the contact offset to the larger of the two.
        /// </summary>
        private static Boundary ResolveWallBoundary(
            Wall Wall, Vector3 Offset, Vector3 Forward, Vector3 Transverse, Vector3 Up) {
            bool found = false;
            float best = float.NegativeInfinity;
            Vector3 result = default;
            float contactOffset = 0f;
            foreach (Surface surface in Wall.Surfaces) {
                if (surface.Geometry.TryUniqueGroundableBoundaryPoint(
                        Transverse, Vector3.Dot(Transverse, Wall.Anchor), Forward, Up, out Vector3 point)) {
                    float score = Vector3.Dot(point, Forward);
                    if (!found || score > best ||
                        (score == best && Vector3.Dot(point, Up) > Vector3.Dot(result, Up))) {
                        found = true;
                        best = score;
                        result = point;
                        contactOffset = surface.ContactOffset;
                    } else if (point.Equals(result)) {
                        contactOffset = Math.Max(contactOffset, surface.ContactOffset);
                    }
                }
            }
            if (!found)
                throw new InvalidOperationException(
                    "The selected native wall has no unique groundable boundary through its exit.");
            // Offset shifts the authored-space point by the previous segment's placement offset.
            return new Boundary(result + Offset, contactOffset);
        }

        /// <summary>
        /// Null or destroyed exclusion entries are skipped rather than matched.
        /// </summary>
        private bool Excluded(Transform value) {
            for (int i = 0; i < exclusions.Length; i++)
                if (exclusions[i] && TransformOwnership.Contains(exclusions[i], value)) return true;
            return false;
        }

        /// <summary>
        /// Counts parent steps up to root, so the root itself has depth 0; reaching null first
        /// throws.
        /// </summary>
        private static int Depth(Transform value, Transform root) {
            int result = 0;
            while (value != root) {
                value = value.parent;
                if (!value) throw new InvalidOperationException("Native boundary clearance found a collider outside its search root.");
                result++;
            }
            return result;
        }

        /// <summary>
        /// Projects an axis-aligned box onto an axis. Example: axis (0.6,0,0.8), center (10,0,5),
        /// extents (2,1,1) give center 10 and extent 2, so [8,12].
        /// </summary>
        private static Interval Project(Bounds bounds, Vector3 axis) {
            float center = Vector3.Dot(axis, bounds.center);
            float extent = Vector3.Dot(NativePlacement.Abs(axis), bounds.extents);
            if (!float.IsFinite(center) || !float.IsFinite(extent))
                throw new InvalidOperationException("Native boundary clearance produced an invalid mesh projection.");
            return new Interval(center - extent, center + extent);
        }

        /// <summary>
        /// Finds the smallest float distance along up whose float-rounded result still projects to
        /// at least requiredDrop in double precision.
        /// </summary>
        private static Vector3 RealizePeakCorrection(
            Vector3 contactCorrection, Vector3 up, double requiredDrop) {
            if (!UnityValueContract.Finite(contactCorrection) ||
                !UnityValueContract.Finite(up) || up.sqrMagnitude <= 0f ||
                !double.IsFinite(requiredDrop) || requiredDrop < 0d ||
                requiredDrop > float.MaxValue)
                throw new InvalidOperationException(
                    "Native Peak successor clearance produced an invalid placement offset.");

            // Positive float bit patterns increase with value, so adding one to the bits steps up
            // one representable float when the cast rounded below the requirement.
            int low = BitConverter.SingleToInt32Bits((float)requiredDrop);
            if (BitConverter.Int32BitsToSingle(low) < requiredDrop) ++low;
            Vector3 result = contactCorrection - up * BitConverter.Int32BitsToSingle(low);
            // The direct guess usually succeeds; a requiredDrop of 0 returns contactCorrection
            // unchanged.
            if (UnityValueContract.Finite(result) &&
                ProjectedDrop(contactCorrection, result, up) >= requiredDrop)
                return result;

            // Binary search over bit patterns up to float.MaxValue; a non-finite trial moves the
            // upper bound down, and the final check rejects it if the search ends there.
            int high = BitConverter.SingleToInt32Bits(float.MaxValue);
            while (low < high) {
                int middle = low + ((high - low) >> 1);
                result = contactCorrection - up * BitConverter.Int32BitsToSingle(middle);
                if (UnityValueContract.Finite(result) &&
                    ProjectedDrop(contactCorrection, result, up) < requiredDrop)
                    low = middle + 1;
                else high = middle;
            }
            result = contactCorrection - up * BitConverter.Int32BitsToSingle(low);
            if (!UnityValueContract.Finite(result) ||
                ProjectedDrop(contactCorrection, result, up) < requiredDrop)
                throw new InvalidOperationException(
                    "Native Peak successor clearance cannot represent its required vertical drop.");
            return result;
        }

        /// <summary>
        /// Dot product of the applied displacement with up in double. Example: contactCorrection
        /// (0,5,0), result (0,3.5,0), up (0,1,0) give 1.5.
        /// </summary>
        private static double ProjectedDrop(Vector3 contactCorrection, Vector3 result, Vector3 up) =>
            ((double)contactCorrection.x - (double)result.x) * up.x +
            ((double)contactCorrection.y - (double)result.y) * up.y +
            ((double)contactCorrection.z - (double)result.z) * up.z;
    }
}
