/*
 * Stores a triangle mesh in world space, indexed by a bounding-volume tree, and answers geometric
 * queries on it: closest point, the vertical lift needed to clear another mesh, top-envelope
 * penetration against a second mesh, and plane or line hits on groundable triangles. The
 * constructor validates and transforms the input and records each triangle's original position as
 * Order. It then sorts the triangle array into tree order while filling the node array. Queries
 * that take a translation add it on the fly to vertices and node boxes, so a moved copy is never
 * rebuilt, while Transform bakes a rigid move into a fresh instance. Two of the queries project
 * triangles to height planes, clip them against each other and compare heights at the clipped
 * vertices; most selections break ties by coordinates and Order, so results do not depend on
 * visiting order.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed partial class NativeMeshGeometry
    {
        /// <summary>
        /// Every index and vertex is checked before anything is stored, so a failed construction
        /// leaves no partly built instance. Vertices are kept in world space, and the tree boxes,
        /// triangle centers and all later queries work on those world positions.
        /// </summary>
        internal NativeMeshGeometry(Vector3[] localVertices, int[] triangleIndices,
            Matrix4x4 localToWorld)
        {
            if (localVertices == null)
            {
                throw new ArgumentNullException(nameof(localVertices));
            }
            if (triangleIndices == null)
            {
                throw new ArgumentNullException(nameof(triangleIndices));
            }
            // This is the private matrix overload further down, which checks all sixteen elements.
            if (!Finite(localToWorld))
            {
                throw new ArgumentException(
                    "The local-to-world matrix contains a non-finite value.", nameof(localToWorld));
            }
            // A trailing partial triangle is rejected rather than dropped; for example, seven
            // indices fail here.
            if (triangleIndices.Length % 3 != 0)
            {
                throw new ArgumentException(
                    "Triangle index count must be a multiple of three.", nameof(triangleIndices));
            }

            for (int index = 0; index < triangleIndices.Length; index++)
            {
                // Casting to uint turns a negative index into a value of at least 2^31, so this
                // one comparison rejects both negatives and indices past the end; for example, -1
                // becomes 4294967295.
                if ((uint)triangleIndices[index] >= (uint)localVertices.Length)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(triangleIndices),
                        $"Triangle index at offset {index} is outside the vertex array.");
                }
            }

            // The loop covers every vertex, so vertices that no triangle references are still
            // transformed and checked.
            vertices = new Vector3[localVertices.Length];
            for (int index = 0; index < localVertices.Length; index++)
            {
                if (!UnityValueContract.Finite(localVertices[index]))
                {
                    throw new ArgumentException(
                        $"Local vertex {index} contains a non-finite value.", nameof(localVertices));
                }
                // MultiplyPoint3x4 applies the matrix as an affine transform and ignores its
                // bottom row. A finite input can still overflow to infinity here, and the check
                // after it catches that.
                vertices[index] = localToWorld.MultiplyPoint3x4(localVertices[index]);
                if (!UnityValueContract.Finite(vertices[index]))
                {
                    throw new ArgumentException(
                        $"Local vertex {index} cannot be transformed to a finite authored-world position.",
                        nameof(localToWorld));
                }
            }

            // Order is the triangle's position in the index list. It survives the sorting done by
            // Build, and results and tie-breaks use it to refer to triangles.
            triangles = new Triangle[triangleIndices.Length / 3];
            for (int index = 0; index < triangles.Length; index++)
            {
                int origin = index * 3;
                int a = triangleIndices[origin];
                int b = triangleIndices[origin + 1];
                int c = triangleIndices[origin + 2];
                // The three coordinates are summed in double before dividing, so large float
                // coordinates do not overflow or lose precision in the sum. The center is used
                // only to sort triangles when Build splits a node.
                Vector3 center = new Vector3(
                    (float)(((double)vertices[a].x + vertices[b].x + vertices[c].x) / 3.0),
                    (float)(((double)vertices[a].y + vertices[b].y + vertices[c].y) / 3.0),
                    (float)(((double)vertices[a].z + vertices[b].z + vertices[c].z) / 3.0));
                triangles[index] = new Triangle(index, a, b, c, center);
            }

            // With no triangles the node array stays empty. ClosestPoint then throws, and
            // TryVerticalSeparation skips its search.
            if (triangles.Length == 0)
            {
                nodes = Array.Empty<Node>();
                return;
            }

            // Every internal node has two non-empty children, so a tree over n triangles has at
            // most n leaves and 2n - 1 nodes. Leaves hold up to LeafSize triangles, so fewer nodes
            // are usually used: 10 triangles split 5/5, each 5 splits 2/3, giving 7 nodes out of
            // the 19 allocated.
            Node[] builtNodes = new Node[triangles.Length * 2 - 1];
            int nodeCount = 0;
            // Build also reorders triangles in place, so afterwards triangles[i] is in tree order,
            // not index order.
            Build(vertices, triangles, builtNodes, ref nodeCount, 0, triangles.Length);
            // The array is trimmed to the nodes actually written, so nodes.Length is the real node
            // count.
            if (nodeCount != builtNodes.Length)
            {
                Array.Resize(ref builtNodes, nodeCount);
            }
            nodes = builtNodes;
        }

        /// <summary>
        /// Returns a new geometry whose vertices are turned about pivot and then moved by offset;
        /// this instance is left unchanged. The new instance is built from world-space vertices
        /// with an identity matrix, so it repeats all validation and builds its own tree.
        /// </summary>
        internal NativeMeshGeometry Transform(Vector3 pivot, Vector3 offset, Quaternion rotation)
        {
            if (!UnityValueContract.Finite(pivot))
            {
                throw new ArgumentException("The transform pivot contains a non-finite value.", nameof(pivot));
            }
            if (!UnityValueContract.Finite(offset))
            {
                throw new ArgumentException("The transform offset contains a non-finite value.", nameof(offset));
            }
            // An all-zero quaternion cannot be normalized, so it is rejected together with
            // non-finite ones.
            if (!UnityValueContract.Finite(rotation) ||
                (rotation.x == 0.0f && rotation.y == 0.0f && rotation.z == 0.0f &&
                 rotation.w == 0.0f))
            {
                throw new ArgumentException("The transform rotation is invalid.", nameof(rotation));
            }

            // Normalizing lets callers pass a scaled quaternion; only its direction affects the
            // result.
            rotation = rotation.normalized;
            Vector3[] transformed = new Vector3[vertices.Length];
            for (int index = 0; index < vertices.Length; index++)
            {
                // The pivot is subtracted before rotating and added back after, so the pivot
                // itself stays fixed. With an identity rotation, every vertex just moves by
                // offset.
                transformed[index] = pivot + offset + rotation * (vertices[index] - pivot);
            }

            // triangles is in tree order, so each triangle is written back at its own Order slot.
            // This restores the original index order, so the new instance gives each triangle the
            // same Order and its tie-breaks behave the same way.
            int[] indices = new int[triangles.Length * 3];
            for (int index = 0; index < triangles.Length; index++)
            {
                Triangle triangle = triangles[index];
                int origin = triangle.Order * 3;
                indices[origin] = triangle.A;
                indices[origin + 1] = triangle.B;
                indices[origin + 2] = triangle.C;
            }
            return new NativeMeshGeometry(transformed, indices, Matrix4x4.identity);
        }

        /// <summary>
        /// Finds the point on the mesh, shifted by translation, that lies nearest to query. The
        /// tree is walked with the translation applied to boxes and vertices, so nothing is
        /// rebuilt, and the double-precision answer is narrowed to float.
        /// </summary>
        internal Vector3 ClosestPoint(Vector3 query, Vector3 translation)
        {
            if (triangles.Length == 0)
            {
                throw new InvalidOperationException(
                    "An empty mesh geometry has no closest point.");
            }
            if (!UnityValueContract.Finite(query))
            {
                throw new ArgumentException("The query contains a non-finite value.", nameof(query));
            }
            if (!UnityValueContract.Finite(translation))
            {
                throw new ArgumentException(
                    "The translation contains a non-finite value.", nameof(translation));
            }

            // SearchState starts at an infinite squared distance, so the first triangle reached
            // always sets a candidate.
            SearchState state = new SearchState(new Point(query));
            Search(0, translation, ref state);
            Vector3 closest = ToVector3(state.Closest);
            // Translation is added in float and the answer is narrowed from double. A finite query
            // and mesh can therefore still produce an infinite result, which is reported here
            // instead of being returned.
            if (!UnityValueContract.Finite(closest))
            {
                throw new InvalidOperationException(
                    "The translated mesh geometry has no finite closest point.");
            }
            return closest;
        }

        /// <summary>
        /// Computes the largest value of ground height minus model height, measured along Y, over
        /// places where the model (moved by Translation) and Ground overlap when projected onto XZ.
        /// A positive result is how far the model sits below the ground at its worst point. A
        /// negative result means the model lies above the ground at every compared point by at
        /// least that amount. Returns false, with Separation at negative infinity, when no triangle
        /// pair was compared.
        /// </summary>
        internal bool TryVerticalSeparation(
            NativeMeshGeometry Ground,
            Vector3 Translation,
            out float Separation)
        {
            // Maximum starts at negative infinity, so the first compared point always raises it,
            // and the return value can tell whether anything was compared.
            double Maximum = double.NegativeInfinity;

            // Recursively pairs a model node with a ground node. The model node is split first,
            // and the ground node is split only once the model side is a leaf, so leaf pairs are
            // reached with both triangle runs at hand.
            void Compare(int ModelIndex, int GroundIndex)
            {
                Node ModelNode = nodes[ModelIndex];
                Node GroundNode = Ground.nodes[GroundIndex];
                // A pair is skipped when its XZ boxes, with the model shifted, do not overlap. It
                // is also skipped when even the ground box's top Y minus the model box's bottom Y
                // cannot exceed the best value so far, since no point inside these boxes could
                // then raise Maximum.
                if (ModelNode.Maximum.x + Translation.x < GroundNode.Minimum.x ||
                    ModelNode.Minimum.x + Translation.x > GroundNode.Maximum.x ||
                    ModelNode.Maximum.z + Translation.z < GroundNode.Minimum.z ||
                    ModelNode.Minimum.z + Translation.z > GroundNode.Maximum.z ||
                    (double)GroundNode.Maximum.y - (ModelNode.Minimum.y + Translation.y) <= Maximum)
                {
                    return;
                }

                if (!ModelNode.IsLeaf)
                {
                    // The left child is always the next array entry, and StartOrRight holds the
                    // right child's index, as Build lays them out.
                    Compare(ModelIndex + 1, GroundIndex);
                    Compare(ModelNode.StartOrRight, GroundIndex);
                    return;
                }
                if (!GroundNode.IsLeaf)
                {
                    Compare(ModelIndex, GroundIndex + 1);
                    Compare(ModelIndex, GroundNode.StartOrRight);
                    return;
                }

                // Three slots hold the model triangle and Polygon receives the clipped result.
                // Clipping a triangle by three edges leaves at most six vertices, which fits in
                // MaximumProjectedPolygonVertices.
                Span<ProjectedPoint> TriangleVertices = stackalloc ProjectedPoint[3];
                Span<ProjectedPoint> Polygon = stackalloc ProjectedPoint[MaximumProjectedPolygonVertices];
                for (int ModelOffset = 0; ModelOffset < ModelNode.Count; ModelOffset++)
                {
                    Triangle ModelTriangle = triangles[ModelNode.StartOrRight + ModelOffset];
                    Point A = Translate(vertices[ModelTriangle.A], Translation);
                    Point B = Translate(vertices[ModelTriangle.B], Translation);
                    Point C = Translate(vertices[ModelTriangle.C], Translation);
                    // A model triangle with zero projected area has no height plane:
                    // ProjectedGroundTriangle would divide by a zero determinant, so such
                    // triangles are skipped.
                    if (Cross(B - A, C - A).Y == 0.0)
                    {
                        continue;
                    }
                    ProjectedGroundTriangle GroundModelTriangle =
                        new ProjectedGroundTriangle(ModelTriangle.Order, A, B, C);
                    TriangleVertices[0] = GroundModelTriangle.A;
                    TriangleVertices[1] = GroundModelTriangle.B;
                    TriangleVertices[2] = GroundModelTriangle.C;

                    for (int GroundOffset = 0; GroundOffset < GroundNode.Count; GroundOffset++)
                    {
                        Triangle GroundTriangle = Ground.triangles[GroundNode.StartOrRight + GroundOffset];
                        // Ground vertices are used without translation; only the model moves.
                        Point E = new Point(Ground.vertices[GroundTriangle.A]);
                        Point F = new Point(Ground.vertices[GroundTriangle.B]);
                        Point G = new Point(Ground.vertices[GroundTriangle.C]);
                        // Only ground triangles whose edge cross product has a positive Y
                        // component serve as ground surface; vertical triangles and those with the
                        // opposite winding are ignored.
                        if (Cross(F - E, G - E).Y <= 0.0)
                        {
                            continue;
                        }
                        ProjectedGroundTriangle GroundSurfaceTriangle =
                            new ProjectedGroundTriangle(GroundTriangle.Order, E, F, G);
                        // The box test is a cheap rejection before the exact clip.
                        if (!GroundModelTriangle.Overlaps(GroundSurfaceTriangle))
                        {
                            continue;
                        }

                        // Over the clipped region both heights are planar, so their difference is
                        // linear and its maximum lies at a vertex of the region. Checking the
                        // vertices is therefore enough, and an empty clip returns 0 and adds
                        // nothing.
                        int Count = ClipProjected(TriangleVertices, GroundSurfaceTriangle, Polygon);
                        for (int Index = 0; Index < Count; Index++)
                        {
                            ProjectedPoint Point = Polygon[Index];
                            Maximum = Math.Max(
                                Maximum,
                                GroundSurfaceTriangle.Height(Point) - GroundModelTriangle.Height(Point));
                        }
                    }
                }
            }

            // An empty mesh on either side has no root node to start from.
            if (nodes.Length != 0 && Ground.nodes.Length != 0)
            {
                Compare(0, 0);
            }

            // Narrowing to float may round down. Stepping to the next float keeps Separation at or
            // above the exact double: for example, 1.00000001 narrows to 1.0 and is bumped to
            // about 1.0000001192. Negative infinity is unchanged, because the cast is exact.
            Separation = (float)Maximum;
            if (Separation < Maximum)
            {
                Separation = NextRepresentableFloat(Separation);
            }
            return !double.IsNegativeInfinity(Maximum);
        }

        /// <summary>
        /// Treats this mesh as the bridge and entry, moved by entryTranslation, as the entry
        /// surface. Both are cut down to groundable triangles and expressed in the caller's
        /// transverse, up and forward axes. At candidate points where they overlap in the
        /// transverse-forward plane, it compares the entry height with the highest bridge height
        /// there. It returns the largest entry minus bridge plus clearance, clamped at zero and
        /// rounded up to float, while requiredPenetration gets the same value as an unrounded
        /// double.
        /// </summary>
        internal float GroundableTopEnvelopePenetration(
            NativeMeshGeometry entry,
            Vector3 entryTranslation,
            Vector3 transverse,
            Vector3 forward,
            Vector3 up,
            float clearance,
            out double requiredPenetration)
        {
            if (entry == null)
            {
                throw new ArgumentNullException(nameof(entry));
            }
            if (!UnityValueContract.Finite(entryTranslation))
            {
                throw new ArgumentException(
                    "The entry translation contains a non-finite value.", nameof(entryTranslation));
            }
            if (!UnityValueContract.Finite(transverse) || transverse.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException(
                    "The overlap transverse axis is invalid.", nameof(transverse));
            }
            if (!UnityValueContract.Finite(forward) || forward.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException(
                    "The overlap forward axis is invalid.", nameof(forward));
            }
            if (!UnityValueContract.Finite(up) || up.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The overlap up axis is invalid.", nameof(up));
            }
            if (!float.IsFinite(clearance) || clearance < 0.0f)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(clearance), "The overlap clearance is invalid.");
            }

            // The axes are normalized in float for the handedness test, and again in double below
            // so the projections use unit axes at full precision.
            transverse.Normalize();
            forward.Normalize();
            up.Normalize();
            // The triple product of forward, transverse and up must be positive, which rejects
            // parallel axes and mirrored bases. The test does not require the axes to be exactly
            // perpendicular.
            float HandednessDeterminant = Vector3.Dot(Vector3.Cross(forward, transverse), up);
            if (!float.IsFinite(HandednessDeterminant) ||
                HandednessDeterminant <= 0.0f)
            {
                throw new ArgumentException("The overlap basis is degenerate.", nameof(up));
            }
            Point transverseAxis = Normalize(new Point(transverse));
            Point forwardAxis = Normalize(new Point(forward));
            Point upAxis = Normalize(new Point(up));

            // groundUp is the float up axis, so groundability is judged against it with the
            // 50-degree limit. The bridge is projected without translation.
            ProjectedGroundTriangle[] bridgeTriangles = ProjectGroundableTriangles(
                Vector3.zero, transverseAxis, forwardAxis, upAxis, up);
            ProjectedGroundTriangle[] entryTriangles = entry.ProjectGroundableTriangles(
                entryTranslation, transverseAxis, forwardAxis, upAxis, up);
            if (bridgeTriangles.Length == 0)
            {
                throw new InvalidOperationException("The Peak Bridge has no groundable projected triangles.");
            }
            if (entryTriangles.Length == 0)
            {
                throw new InvalidOperationException(
                    "The selected entry surface has no groundable projected triangles.");
            }

            // Computed once for all entry triangles: every pair of bridge triangles whose
            // projections overlap with positive area, each tagged with the index of the first
            // triangle of the pair.
            List<BridgeOverlap> bridgeOverlaps = BridgeOverlapPolygons(bridgeTriangles);
            // seeds maps each candidate point to the index of a bridge triangle that yielded it,
            // which TopHeight uses as its starting value. It is cleared for each entry triangle,
            // and keys compare exactly, so points that differ in the last bit are kept apart.
            Dictionary<ProjectedPoint, int> seeds = new Dictionary<ProjectedPoint, int>();
            PenetrationState state = new PenetrationState(clearance);

            for (int entryIndex = 0; entryIndex < entryTriangles.Length; entryIndex++)
            {
                ProjectedGroundTriangle entryTriangle = entryTriangles[entryIndex];
                seeds.Clear();

                // The vertices of the entry triangle clipped by each bridge triangle cover entry
                // corners inside the bridge, bridge corners inside the entry, and the points where
                // their edges cross.
                for (int bridgeIndex = 0; bridgeIndex < bridgeTriangles.Length; bridgeIndex++)
                {
                    ProjectedGroundTriangle bridgeTriangle = bridgeTriangles[bridgeIndex];
                    if (!entryTriangle.Overlaps(bridgeTriangle))
                    {
                        continue;
                    }
                    AddVertices(
                        IntersectProjected(entryTriangle, bridgeTriangle),
                        bridgeIndex,
                        bridgeTriangles,
                        seeds);
                }

                // Clipping each bridge overlap region by the entry triangle adds the corners of
                // those two-triangle overlaps inside the entry triangle. Over any one clipped
                // region the entry plane and a single bridge plane are both linear, so their
                // difference peaks at such vertices.
                for (int overlapIndex = 0; overlapIndex < bridgeOverlaps.Count; overlapIndex++)
                {
                    BridgeOverlap overlap = bridgeOverlaps[overlapIndex];
                    if (!overlap.Polygon.Overlaps(entryTriangle))
                    {
                        continue;
                    }
                    AddVertices(
                        IntersectProjected(overlap.Polygon, entryTriangle),
                        overlap.SeedIndex,
                        bridgeTriangles,
                        seeds);
                }

                // PenetrationState breaks ties by world point and by order, so the dictionary's
                // enumeration order does not change the selection.
                foreach (KeyValuePair<ProjectedPoint, int> seed in seeds)
                {
                    ProjectedPoint point = seed.Key;
                    // TopHeight starts from the seed triangle and moves to any higher bridge
                    // triangle that covers the point.
                    TopHeight(
                        bridgeTriangles,
                        seed.Value,
                        point,
                        out double bridgeHeight,
                        out int bridgeOrder);
                    double entryHeight = entryTriangle.Height(point);
                    // The point is rebuilt from its transverse and forward coordinates and the
                    // entry height along the three axes. It is used only to break ties.
                    Point world = transverseAxis * point.X +
                                  upAxis * entryHeight +
                                  forwardAxis * point.Z;
                    state.Consider(
                        entryHeight,
                        bridgeHeight,
                        entryTriangle.Order,
                        bridgeOrder,
                        world);
                }
            }

            // With no candidate at all the result is zero. Negative values, where the bridge top
            // lies above the entry by more than clearance, are also clamped to zero.
            requiredPenetration = state.Found ? Math.Max(0.0, state.Penetration) : 0.0;
            // Values beyond float range are rejected before narrowing, rather than becoming
            // infinity.
            if (!double.IsFinite(requiredPenetration) ||
                requiredPenetration > float.MaxValue)
            {
                throw new InvalidOperationException(
                    "Groundable top-envelope penetration exceeds float range.");
            }
            float RequiredPenetration = (float)requiredPenetration;
            // As in TryVerticalSeparation, a downward rounding is undone by stepping to the next
            // float. Near float.MaxValue that step can reach infinity, which the check after it
            // catches.
            if (RequiredPenetration < requiredPenetration)
            {
                RequiredPenetration = NextRepresentableFloat(RequiredPenetration);
            }
            if (!float.IsFinite(RequiredPenetration))
            {
                throw new InvalidOperationException(
                    "Groundable top-envelope penetration is not a finite float.");
            }
            return RequiredPenetration;
        }

        /// <summary>
        /// Returns the lowest world Y over the vertices of triangles within MaximumGroundAngle of
        /// world up. Triangles whose winding points their normal away from up are ignored. It
        /// throws when no triangle qualifies, because minimum then stays at positive infinity.
        /// </summary>
        internal float MinimumGroundableWorldY()
        {
            float minimum = float.PositiveInfinity;
            foreach (Triangle triangle in triangles)
            {
                Vector3 a = vertices[triangle.A];
                Vector3 b = vertices[triangle.B];
                Vector3 c = vertices[triangle.C];
                if (!Groundable(a, b, c, Vector3.up))
                {
                    continue;
                }
                minimum = Math.Min(minimum, Math.Min(a.y, Math.Min(b.y, c.y)));
            }
            if (!float.IsFinite(minimum))
            {
                throw new InvalidOperationException("Native mesh has no groundable walking surface.");
            }
            return minimum;
        }

        /// <summary>
        /// Cuts the groundable triangles with the plane where Dot(point, axis) equals coordinate,
        /// and picks the cut point farthest along forward, then highest along up. Returns false
        /// when nothing is cut, or when distinct points tie on both measures. axis is not
        /// normalized, so coordinate is in multiples of its length: axis (2,0,0) with coordinate 4
        /// cuts at x = 2.
        /// </summary>
        internal bool TryUniqueGroundableBoundaryPoint(
            Vector3 axis,
            float coordinate,
            Vector3 forward,
            Vector3 up,
            out Vector3 result)
        {
            if (!UnityValueContract.Finite(axis) || axis.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The boundary section axis is invalid.", nameof(axis));
            }
            if (!float.IsFinite(coordinate))
            {
                throw new ArgumentException(
                    "The boundary section coordinate is non-finite.", nameof(coordinate));
            }
            if (!UnityValueContract.Finite(forward) || forward.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The boundary forward axis is invalid.", nameof(forward));
            }
            if (!UnityValueContract.Finite(up) || up.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The boundary up axis is invalid.", nameof(up));
            }

            Point axisPoint = new Point(axis);
            GroundBoundaryState boundaryState = new GroundBoundaryState(
                Normalize(new Point(forward)), Normalize(new Point(up)));
            foreach (Triangle triangle in triangles)
            {
                Vector3 A = vertices[triangle.A];
                Vector3 B = vertices[triangle.B];
                Vector3 C = vertices[triangle.C];
                if (!Groundable(A, B, C, up))
                {
                    continue;
                }
                Point a = new Point(A);
                Point b = new Point(B);
                Point c = new Point(C);
                // These are signed distances in axis units: zero marks a vertex on the plane, and
                // opposite signs mark an edge that crosses it.
                double aDistance = Dot(a, axisPoint) - coordinate;
                double bDistance = Dot(b, axisPoint) - coordinate;
                double cDistance = Dot(c, axisPoint) - coordinate;
                // A vertex on the plane is offered by both of its edges and by neighbouring
                // triangles. Equal points do not count as ambiguous; only the lowest Order among
                // them is kept.
                ConsiderGroundBoundaryEdge(a, aDistance, b, bDistance, triangle.Order, ref boundaryState);
                ConsiderGroundBoundaryEdge(b, bDistance, c, cDistance, triangle.Order, ref boundaryState);
                ConsiderGroundBoundaryEdge(c, cDistance, a, aDistance, triangle.Order, ref boundaryState);
            }

            result = boundaryState.Found && !boundaryState.Ambiguous
                ? ToVector3(boundaryState.Selected)
                : default;
            return boundaryState.Found && !boundaryState.Ambiguous;
        }

        /// <summary>
        /// Intersects the whole line, on both sides of linePoint, with each groundable triangle and
        /// returns the hit nearest to linePoint. Returns false when there is no hit, or when
        /// distinct hits lie at exactly the same distance, for example with linePoint midway
        /// between two surfaces.
        /// </summary>
        internal bool TryUniqueNearestGroundableIntersection(
            Vector3 linePoint,
            Vector3 lineDirection,
            Vector3 up,
            out Vector3 result)
        {
            if (!UnityValueContract.Finite(linePoint))
            {
                throw new ArgumentException(
                    "The line point contains a non-finite value.", nameof(linePoint));
            }
            if (!UnityValueContract.Finite(lineDirection) || lineDirection.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException(
                    "The line direction is invalid.", nameof(lineDirection));
            }
            if (!UnityValueContract.Finite(up) || up.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The ground up axis is invalid.", nameof(up));
            }

            Point origin = new Point(linePoint);
            // The direction is normalized in double, so the parameter found in TryLineTriangle is
            // a signed distance along the line.
            Point direction = Normalize(new Point(lineDirection));
            GroundLineState intersectionState = new GroundLineState(origin);
            foreach (Triangle triangle in triangles)
            {
                Vector3 A = vertices[triangle.A];
                Vector3 B = vertices[triangle.B];
                Vector3 C = vertices[triangle.C];
                // up is passed as given. Groundable measures an angle, so the length of up does
                // not matter.
                if (!Groundable(A, B, C, up) ||
                    !TryLineTriangle(
                        origin, direction, new Point(A), new Point(B), new Point(C), out Point intersection))
                {
                    continue;
                }
                intersectionState.Consider(intersection, triangle.Order);
            }

            result = intersectionState.Found && !intersectionState.Ambiguous
                ? ToVector3(intersectionState.Selected)
                : default;
            return intersectionState.Found && !intersectionState.Ambiguous;
        }

        /// <summary>
        /// Cuts the groundable triangles with the same kind of plane as
        /// TryUniqueGroundableBoundaryPoint, but keeps the cut point least far along forward, then
        /// highest along up. Remaining ties go to the smallest point by X, Y, Z and then the lowest
        /// triangle Order. Ties never make it fail, so it returns false only when no groundable
        /// triangle meets the plane.
        /// </summary>
        internal bool TryGroundableEntryPoint(
            Vector3 axis,
            float coordinate,
            Vector3 forward,
            Vector3 up,
            out Vector3 result)
        {
            if (!UnityValueContract.Finite(axis) || axis.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The section axis is invalid.", nameof(axis));
            }
            if (!float.IsFinite(coordinate))
            {
                throw new ArgumentException(
                    "The section coordinate is non-finite.", nameof(coordinate));
            }
            if (!UnityValueContract.Finite(forward) || forward.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The section forward axis is invalid.", nameof(forward));
            }
            if (!UnityValueContract.Finite(up) || up.sqrMagnitude <= 0.0f)
            {
                throw new ArgumentException("The section up axis is invalid.", nameof(up));
            }

            Point axisPoint = new Point(axis);
            GroundSectionState sectionState = new GroundSectionState(
                Normalize(new Point(forward)), Normalize(new Point(up)));
            foreach (Triangle triangle in triangles)
            {
                Vector3 A = vertices[triangle.A];
                Vector3 B = vertices[triangle.B];
                Vector3 C = vertices[triangle.C];
                if (!Groundable(A, B, C, up))
                {
                    continue;
                }
                Point a = new Point(A);
                Point b = new Point(B);
                Point c = new Point(C);
                double aDistance = Dot(a, axisPoint) - coordinate;
                double bDistance = Dot(b, axisPoint) - coordinate;
                double cDistance = Dot(c, axisPoint) - coordinate;
                ConsiderGroundSectionEdge(a, aDistance, b, bDistance, triangle.Order, ref sectionState);
                ConsiderGroundSectionEdge(b, bDistance, c, cDistance, triangle.Order, ref sectionState);
                ConsiderGroundSectionEdge(c, cDistance, a, aDistance, triangle.Order, ref sectionState);
            }

            result = sectionState.Found ? ToVector3(sectionState.Selected) : default;
            return sectionState.Found;
        }

        /// <summary>
        /// Turns each groundable triangle into a height triangle in a frame whose X is the
        /// transverse coordinate, Y the up coordinate and Z the forward coordinate, after adding
        /// translation. The first pass only counts, so the array is sized exactly.
        /// </summary>
        private ProjectedGroundTriangle[] ProjectGroundableTriangles(
            Vector3 translation,
            Point transverse,
            Point forward,
            Point up,
            Vector3 groundUp)
        {
            int count = 0;
            for (int triangleIndex = 0; triangleIndex < triangles.Length; triangleIndex++)
            {
                Triangle triangle = triangles[triangleIndex];
                if (Groundable(
                    vertices[triangle.A], vertices[triangle.B], vertices[triangle.C], groundUp))
                {
                    count++;
                }
            }

            ProjectedGroundTriangle[] projected = new ProjectedGroundTriangle[count];
            int Next = 0;
            for (int index = 0; index < triangles.Length; index++)
            {
                Triangle triangle = triangles[index];
                if (!Groundable(
                    vertices[triangle.A], vertices[triangle.B], vertices[triangle.C], groundUp))
                {
                    continue;
                }
                projected[Next++] = new ProjectedGroundTriangle(
                    triangle.Order,
                    Project(vertices[triangle.A], translation, transverse, forward, up),
                    Project(vertices[triangle.B], translation, transverse, forward, up),
                    Project(vertices[triangle.C], translation, transverse, forward, up));
            }
            // Sorting by Order undoes the tree order, so array index order follows Order. Orders
            // are distinct, so the unstable sort still gives a fixed result.
            Array.Sort(
                projected,
                (left, right) => left.Order.CompareTo(right.Order));
            return projected;
        }

        /// <summary>
        /// Checks every pair of bridge triangles once and keeps the overlaps that have area. Within
        /// each kept overlap the height difference is linear, so it is sampled at the overlap's
        /// vertices. A sign change means the two planes cross inside the overlap, which is
        /// rejected, so one triangle stays on top, or level, across the whole overlap.
        /// </summary>
        private static List<BridgeOverlap> BridgeOverlapPolygons(ProjectedGroundTriangle[] bridgeTriangles)
        {
            List<BridgeOverlap> overlaps = new List<BridgeOverlap>();
            for (int firstIndex = 0; firstIndex < bridgeTriangles.Length; firstIndex++)
            {
                ProjectedGroundTriangle first = bridgeTriangles[firstIndex];
                for (int secondIndex = firstIndex + 1; secondIndex < bridgeTriangles.Length; secondIndex++)
                {
                    ProjectedGroundTriangle second = bridgeTriangles[secondIndex];
                    if (!first.Overlaps(second))
                    {
                        continue;
                    }
                    ProjectedPolygon intersection = IntersectProjected(first, second);
                    if (!intersection.HasArea)
                    {
                        continue;
                    }
                    double minimumComparison = double.PositiveInfinity;
                    double maximumComparison = double.NegativeInfinity;
                    for (int index = 0; index < intersection.Vertices.Length; index++)
                    {
                        ProjectedPoint point = intersection.Vertices[index];
                        double comparison = first.Height(point) - second.Height(point);
                        if (!double.IsFinite(comparison))
                        {
                            throw new InvalidOperationException(
                                "Peak Bridge overlap height is non-finite.");
                        }
                        minimumComparison = Math.Min(minimumComparison, comparison);
                        maximumComparison = Math.Max(maximumComparison, comparison);
                    }
                    if (minimumComparison < 0.0 && maximumComparison > 0.0)
                    {
                        throw new InvalidOperationException(
                            "Peak Bridge groundable triangle height order crosses within projected overlap.");
                    }
                    // firstIndex is only a starting candidate for TopHeight, which still checks
                    // every bridge triangle that covers the point.
                    overlaps.Add(new BridgeOverlap(intersection, firstIndex));
                }
            }
            return overlaps;
        }

        /// <summary>
        /// Copies the left triangle into a stack buffer so it can serve as the clip subject.
        /// </summary>
        private static ProjectedPolygon IntersectProjected(
            ProjectedGroundTriangle left,
            ProjectedGroundTriangle right)
        {
            Span<ProjectedPoint> subject = stackalloc ProjectedPoint[3];
            subject[0] = left.A;
            subject[1] = left.B;
            subject[2] = left.C;
            return ClipProjected(subject, right);
        }

        private static ProjectedPolygon IntersectProjected(
            ProjectedPolygon left,
            ProjectedGroundTriangle right)
        {
            return ClipProjected(left.Vertices, right);
        }

        /// <summary>
        /// Clips into a stack buffer, then canonicalizes the result into a polygon backed by a new
        /// array; that polygon may be empty.
        /// </summary>
        private static ProjectedPolygon ClipProjected(
            ReadOnlySpan<ProjectedPoint> Subject,
            ProjectedGroundTriangle Clip)
        {
            Span<ProjectedPoint> Result = stackalloc ProjectedPoint[MaximumProjectedPolygonVertices];
            int Count = ClipProjected(Subject, Clip, Result);
            return CanonicalProjectedPolygon(Result, Count);
        }

        /// <summary>
        /// Clips a convex subject against the positively wound clip triangle, one edge at a time,
        /// and writes the remaining polygon into Result. Returns its vertex count, 0 when nothing
        /// remains.
        /// </summary>
        private static int ClipProjected(
            ReadOnlySpan<ProjectedPoint> Subject,
            ProjectedGroundTriangle Clip,
            Span<ProjectedPoint> Result)
        {
            // Two scratch buffers alternate between the three edge passes, and the last pass
            // writes straight into Result. For a convex input each pass adds at most one vertex,
            // so a six-vertex subject ends with at most nine vertices, within the twelve slots.
            Span<ProjectedPoint> First = stackalloc ProjectedPoint[MaximumProjectedPolygonVertices];
            Span<ProjectedPoint> Second = stackalloc ProjectedPoint[MaximumProjectedPolygonVertices];
            // ClipProjectedEdge reads the last vertex first and cannot take an empty source, which
            // is why empty input and every empty intermediate result stop here.
            if (Subject.Length == 0)
            {
                return 0;
            }
            int Count = ClipProjectedEdge(Subject, Clip.A, Clip.B, First);
            if (Count == 0)
            {
                return 0;
            }
            Count = ClipProjectedEdge(First.Slice(0, Count), Clip.B, Clip.C, Second);
            if (Count == 0)
            {
                return 0;
            }
            return ClipProjectedEdge(Second.Slice(0, Count), Clip.C, Clip.A, Result);
        }

        /// <summary>
        /// Performs one Sutherland–Hodgman pass. It keeps vertices whose side value is at least
        /// zero and inserts the crossing point wherever consecutive vertices straddle the edge
        /// line. Starting previous at the last vertex closes the polygon.
        /// </summary>
        private static int ClipProjectedEdge(
            ReadOnlySpan<ProjectedPoint> source,
            ProjectedPoint edgeStart,
            ProjectedPoint edgeEnd,
            Span<ProjectedPoint> result)
        {
            int count = 0;
            ProjectedPoint previous = source[source.Length - 1];
            double previousSide = ProjectedSide(edgeStart, edgeEnd, previous);
            bool previousInside = previousSide >= 0.0;
            for (int index = 0; index < source.Length; index++)
            {
                ProjectedPoint current = source[index];
                double currentSide = ProjectedSide(edgeStart, edgeEnd, current);
                bool currentInside = currentSide >= 0.0;
                if (currentInside)
                {
                    if (!previousInside)
                    {
                        // Here previousSide is negative and currentSide is not, so the divisor is
                        // never zero. For example, sides -1 and 2 give a point one third of the
                        // way from previous to current. When currentSide is 0 the crossing equals
                        // current, which is then added again as a duplicate.
                        result[count++] =
                            previous + (current - previous) * (previousSide / (previousSide - currentSide));
                    }
                    result[count++] = current;
                }
                else if (previousInside)
                {
                    // For example, sides 2 and -1 give a point two thirds of the way along. When
                    // previousSide is 0 the crossing repeats previous; CanonicalProjectedPolygon
                    // removes such exact repeats.
                    result[count++] =
                        previous + (current - previous) * (previousSide / (previousSide - currentSide));
                }
                previous = current;
                previousSide = currentSide;
                previousInside = currentInside;
            }
            return count;
        }

        /// <summary>
        /// Removes exact repeats, including one that wraps from the last vertex to the first. It
        /// then repeatedly drops any vertex lying exactly on the line through its neighbours and
        /// between them, restarting the scan after each removal. Collinear vertices that fold back
        /// past a neighbour are kept. The result is turned to non-negative signed area and copied
        /// out, and it may have fewer than three vertices and zero area.
        /// </summary>
        private static ProjectedPolygon CanonicalProjectedPolygon(
            Span<ProjectedPoint> points,
            int count)
        {
            int unique = 0;
            for (int index = 0; index < count; index++)
            {
                if (unique == 0 || !points[index].Equals(points[unique - 1]))
                {
                    points[unique++] = points[index];
                }
            }
            if (unique > 1 && points[0].Equals(points[unique - 1]))
            {
                unique--;
            }

            bool removed = true;
            while (removed && unique >= 3)
            {
                removed = false;
                for (int index = 0; index < unique; index++)
                {
                    ProjectedPoint previous = points[(index + unique - 1) % unique];
                    ProjectedPoint current = points[index];
                    ProjectedPoint next = points[(index + 1) % unique];
                    // A zero side value means the three points are collinear. A non-positive dot
                    // product of the vectors toward both neighbours means the vertex lies between
                    // them: (1,0) between (0,0) and (2,0) gives (1,0)·(-1,0) = -1, so it is
                    // removed.
                    if (ProjectedSide(previous, current, next) != 0.0 ||
                        ProjectedDot(current - previous, current - next) > 0.0)
                    {
                        continue;
                    }
                    for (int move = index; move < unique - 1; move++)
                    {
                        points[move] = points[move + 1];
                    }
                    unique--;
                    removed = true;
                    break;
                }
            }
            // Non-finite coordinates throw here rather than reaching height evaluation or the seed
            // dictionary.
            for (int index = 0; index < unique; index++)
            {
                if (!double.IsFinite(points[index].X) || !double.IsFinite(points[index].Z))
                {
                    throw new InvalidOperationException("Projected mesh intersection is non-finite.");
                }
            }
            double signedArea = ProjectedSignedArea(points.Slice(0, unique));
            if (!double.IsFinite(signedArea))
            {
                throw new InvalidOperationException(
                    "Projected mesh intersection area is non-finite.");
            }
            // Reversing gives every returned polygon non-negative signed area, so HasArea can
            // simply test for a value above zero.
            if (signedArea < 0.0)
            {
                points.Slice(0, unique).Reverse();
                signedArea = -signedArea;
            }
            ProjectedPoint[] vertices = new ProjectedPoint[unique];
            points.Slice(0, unique).CopyTo(vertices);
            return new ProjectedPolygon(vertices, signedArea);
        }

        /// <summary>
        /// Shoelace formula, which is positive when ProjectedSide is positive for the vertex order.
        /// For the square (0,0), (1,0), (1,1), (0,1) the terms are 0, 0, 1 and 1, so the sum 2
        /// gives an area of 1.
        /// </summary>
        private static double ProjectedSignedArea(ReadOnlySpan<ProjectedPoint> polygon)
        {
            if (polygon.Length < 3)
            {
                return 0.0;
            }
            double value = 0.0;
            ProjectedPoint previous = polygon[polygon.Length - 1];
            for (int index = 0; index < polygon.Length; index++)
            {
                ProjectedPoint current = polygon[index];
                value += previous.X * current.Z - current.X * previous.Z;
                previous = current;
            }
            return value * 0.5;
        }

        /// <summary>
        /// Records each polygon vertex as a candidate point, with seedIndex as its bridge triangle.
        /// When the point is already present, the bridge triangle with the lower Order wins, so the
        /// seed does not depend on which polygon added the point first.
        /// </summary>
        private static void AddVertices(
            ProjectedPolygon polygon,
            int seedIndex,
            ProjectedGroundTriangle[] bridgeTriangles,
            Dictionary<ProjectedPoint, int> result)
        {
            for (int index = 0; index < polygon.Vertices.Length; index++)
            {
                ProjectedPoint point = polygon.Vertices[index];
                if (!result.TryGetValue(point, out int seed) ||
                    bridgeTriangles[seedIndex].Order < bridgeTriangles[seed].Order)
                {
                    result[point] = seedIndex;
                }
            }
        }

        /// <summary>
        /// Starts from the seed's height at point, then scans every bridge triangle that contains
        /// the point (boundaries included) and keeps the highest. Equal heights go to the lower
        /// Order. The seed's height is taken without a Contains test.
        /// </summary>
        private static void TopHeight(
            ProjectedGroundTriangle[] triangles,
            int seedIndex,
            ProjectedPoint point,
            out double height,
            out int order)
        {
            height = triangles[seedIndex].Height(point);
            order = triangles[seedIndex].Order;
            for (int index = 0; index < triangles.Length; index++)
            {
                if (index == seedIndex || !triangles[index].Contains(point))
                {
                    continue;
                }
                double Candidate = triangles[index].Height(point);
                if (!double.IsFinite(Candidate))
                {
                    throw new InvalidOperationException(
                        "Peak Bridge top-envelope height is non-finite.");
                }
                if (Candidate > height || (Candidate == height && triangles[index].Order < order))
                {
                    height = Candidate;
                    order = triangles[index].Order;
                }
            }
        }

        /// <summary>
        /// Adds translation in float, then takes dot products with the three axes in double. The
        /// result's Y is the up coordinate, so the projected code treats up as height and X and Z
        /// as the plane.
        /// </summary>
        private static Point Project(
            Vector3 point,
            Vector3 translation,
            Point transverse,
            Point forward,
            Point up)
        {
            Point translated = Translate(point, translation);
            return new Point(
                Dot(translated, transverse),
                Dot(translated, up),
                Dot(translated, forward));
        }

        /// <summary>
        /// Gives twice the signed area of start, end and point in the X–Z plane: it is zero on the
        /// line and has opposite signs on its two sides. For example, start (0,0), end (1,0) and
        /// point (0,1) give 1.
        /// </summary>
        private static double ProjectedSide(
            ProjectedPoint start,
            ProjectedPoint end,
            ProjectedPoint point)
        {
            return (end.X - start.X) * (point.Z - start.Z) -
                   (end.Z - start.Z) * (point.X - start.X);
        }

        private static double ProjectedDot(ProjectedPoint left, ProjectedPoint right)
        {
            return left.X * right.X + left.Z * right.Z;
        }

        /// <summary>
        /// Returns the next float toward positive infinity. For a positive value the raw bits grow
        /// by one; for a negative value they shrink by one, which moves toward zero. Both zeros map
        /// to float.Epsilon, the smallest positive subnormal, and float.MaxValue steps to positive
        /// infinity.
        /// </summary>
        private static float NextRepresentableFloat(float Value)
        {
            if (Value == 0.0f)
            {
                return float.Epsilon;
            }
            int Bits = BitConverter.SingleToInt32Bits(Value);
            return BitConverter.Int32BitsToSingle(Bits + (Value > 0.0f ? 1 : -1));
        }

        /// <summary>
        /// Builds the subtree over triangles[start, start + count) in pre-order. This node takes
        /// the next index, its left subtree follows at nodeIndex + 1, and the right subtree's root
        /// index goes into StartOrRight. Leaves store their start and a Count of at least one,
        /// while internal nodes store Count 0, which is how IsLeaf tells them apart.
        /// </summary>
        private static int Build(
            Vector3[] vertices,
            Triangle[] triangles,
            Node[] nodes,
            ref int nodeCount,
            int start,
            int count)
        {
            int nodeIndex = nodeCount++;
            // Bounds start inverted at infinity so the first triangle sets them. The node box
            // covers vertices, while the center bounds choose the split axis.
            Vector3 minimum = new Vector3(
                float.PositiveInfinity, float.PositiveInfinity, float.PositiveInfinity);
            Vector3 maximum = new Vector3(
                float.NegativeInfinity, float.NegativeInfinity, float.NegativeInfinity);
            Vector3 centerMinimum = minimum;
            Vector3 centerMaximum = maximum;

            for (int index = start; index < start + count; index++)
            {
                Triangle triangle = triangles[index];
                Vector3 a = vertices[triangle.A];
                Vector3 b = vertices[triangle.B];
                Vector3 c = vertices[triangle.C];
                minimum = Vector3.Min(minimum, Vector3.Min(a, Vector3.Min(b, c)));
                maximum = Vector3.Max(maximum, Vector3.Max(a, Vector3.Max(b, c)));
                centerMinimum = Vector3.Min(centerMinimum, triangle.Center);
                centerMaximum = Vector3.Max(centerMaximum, triangle.Center);
            }

            if (count <= LeafSize)
            {
                nodes[nodeIndex] = new Node(minimum, maximum, start, count);
                return nodeIndex;
            }

            // The split axis is the one along which triangle centers spread most; ties go to X
            // first, then Y.
            double extentX = centerMaximum.x - (double)centerMinimum.x;
            double extentY = centerMaximum.y - (double)centerMinimum.y;
            double extentZ = centerMaximum.z - (double)centerMinimum.z;
            int axis = extentX >= extentY && extentX >= extentZ
                ? 0
                : extentY >= extentZ ? 1 : 2;
            // Only this range is sorted, so the rest of the array keeps its place. The comparer
            // breaks center ties by indices and Order, so the unstable Array.Sort gives the same
            // layout every time.
            Array.Sort(triangles, start, count,
                axis == 0 ? XComparer : axis == 1 ? YComparer : ZComparer);

            // The split is by count, not by center value, so both halves are non-empty whenever
            // count exceeds LeafSize; for example, 5 splits into 2 and 3.
            int left = count / 2;
            // The left subtree must be built first so that it takes the indices right after
            // nodeIndex.
            Build(vertices, triangles, nodes, ref nodeCount, start, left);
            int right = Build(vertices, triangles, nodes, ref nodeCount,
                start + left, count - left);
            nodes[nodeIndex] = new Node(minimum, maximum, right, 0);
            return nodeIndex;
        }

        /// <summary>
        /// Walks the tree for the closest point using branch and bound. Leaves test every triangle.
        /// Internal nodes visit the child whose translated box is nearer first, and each child is
        /// entered only while its box distance does not exceed the best squared distance so far,
        /// which the first visit may have lowered.
        /// </summary>
        private void Search(int nodeIndex, Vector3 translation, ref SearchState state)
        {
            Node node = nodes[nodeIndex];
            if (node.IsLeaf)
            {
                for (int index = node.StartOrRight;
                     index < node.StartOrRight + node.Count;
                     index++)
                {
                    Triangle triangle = triangles[index];
                    ConsiderTriangle(
                        state.Query,
                        Translate(vertices[triangle.A], translation),
                        Translate(vertices[triangle.B], translation),
                        Translate(vertices[triangle.C], translation),
                        ref state);
                }
                return;
            }

            int left = nodeIndex + 1;
            int right = node.StartOrRight;
            double leftDistance = BoundsSquaredDistance(
                nodes[left], translation, state.Query);
            double rightDistance = BoundsSquaredDistance(
                nodes[right], translation, state.Query);
            if (leftDistance <= rightDistance)
            {
                if (leftDistance <= state.SquaredDistance)
                {
                    Search(left, translation, ref state);
                }
                if (rightDistance <= state.SquaredDistance)
                {
                    Search(right, translation, ref state);
                }
                return;
            }
            if (rightDistance <= state.SquaredDistance)
            {
                Search(right, translation, ref state);
            }
            if (leftDistance <= state.SquaredDistance)
            {
                Search(left, translation, ref state);
            }
        }

        /// <summary>
        /// A triangle is groundable when its normal, taken from the edges a to b and a to c in that
        /// order, is nonzero and strictly within MaximumGroundAngle degrees of up. Reversing the
        /// winding reverses the normal, so an upward face with the opposite winding fails.
        /// </summary>
        private static bool Groundable(Vector3 a, Vector3 b, Vector3 c, Vector3 up)
        {
            Vector3 normal = Vector3.Cross(b - a, c - a);
            return normal.sqrMagnitude > 0.0f &&
                   Vector3.Angle(normal, up) < MaximumGroundAngle;
        }

        /// <summary>
        /// Intersects the infinite line with the triangle's plane, then keeps the hit only if it
        /// lies inside or on the triangle. Parallel lines and zero-area triangles give no hit.
        /// parameter may be negative, so hits behind the line point also count.
        /// </summary>
        private static bool TryLineTriangle(
            Point origin,
            Point direction,
            Point a,
            Point b,
            Point c,
            out Point result)
        {
            Point ab = b - a;
            Point ac = c - a;
            Point normal = Cross(ab, ac);
            double normalSquared = Dot(normal, normal);
            double denominator = Dot(direction, normal);
            if (normalSquared == 0.0 || denominator == 0.0)
            {
                result = default;
                return false;
            }

            double parameter = Dot(a - origin, normal) / denominator;
            result = origin + direction * parameter;
            return InsideTriangle(result, a, ab, ac, normal, normalSquared);
        }

        /// <summary>
        /// Offers the points where the edge from a to b meets the plane: an endpoint lying on it,
        /// or the interpolated crossing when the endpoints lie on opposite sides. For example,
        /// aDistance -1 and bDistance 3 give the point one quarter of the way from a to b. An edge
        /// lying in the plane offers only its endpoints.
        /// </summary>
        private static void ConsiderGroundBoundaryEdge(
            Point a,
            double aDistance,
            Point b,
            double bDistance,
            int triangleOrder,
            ref GroundBoundaryState state)
        {
            if (aDistance == 0.0)
            {
                state.Consider(a, triangleOrder);
            }
            if (bDistance == 0.0)
            {
                state.Consider(b, triangleOrder);
            }
            if (aDistance < 0.0 && bDistance > 0.0 || aDistance > 0.0 && bDistance < 0.0)
            {
                state.Consider(a + (b - a) * (aDistance / (aDistance - bDistance)), triangleOrder);
            }
        }

        /// <summary>
        /// Uses the same cut-point rule as ConsiderGroundBoundaryEdge, but feeds GroundSectionState
        /// instead.
        /// </summary>
        private static void ConsiderGroundSectionEdge(
            Point a,
            double aDistance,
            Point b,
            double bDistance,
            int triangleOrder,
            ref GroundSectionState state)
        {
            if (aDistance == 0.0)
            {
                state.Consider(a, triangleOrder);
            }
            if (bDistance == 0.0)
            {
                state.Consider(b, triangleOrder);
            }
            if (aDistance < 0.0 && bDistance > 0.0 || aDistance > 0.0 && bDistance < 0.0)
            {
                state.Consider(a + (b - a) * (aDistance / (aDistance - bDistance)), triangleOrder);
            }
        }

        /// <summary>
        /// Projects query onto the triangle's plane and tests the barycentric weights of the
        /// projection. Inside the triangle the projection is the closest point; otherwise the
        /// closest point lies on the boundary, so each edge is tried instead.
        /// </summary>
        private static void ConsiderTriangle(
            Point query,
            Point a,
            Point b,
            Point c,
            ref SearchState state)
        {
            Point ab = b - a;
            Point ac = c - a;
            Point normal = Cross(ab, ac);
            double normalSquared = Dot(normal, normal);
            if (normalSquared > 0.0)
            {
                // distance is measured along the unnormalized normal, so normal * distance is the
                // true perpendicular offset from the plane.
                double distance = Dot(query - a, normal) / normalSquared;
                Point projected = query - normal * distance;
                Point point = projected - a;
                double gamma = Dot(Cross(point, ac), normal) / normalSquared;
                double beta = Dot(Cross(ab, point), normal) / normalSquared;
                if (gamma >= 0.0 && beta >= 0.0 && gamma + beta <= 1.0)
                {
                    state.Consider(projected);
                    return;
                }
            }

            // Zero-area triangles also end up here, since their edges are the only usable shape.
            state.Consider(ClosestOnSegment(query, a, b));
            state.Consider(ClosestOnSegment(query, b, c));
            state.Consider(ClosestOnSegment(query, c, a));
        }

        /// <summary>
        /// Unnormalized barycentric test: gamma and beta are the weights of b and c, scaled by the
        /// squared normal length, so comparing their sum with normalSquared avoids a division.
        /// Points on an edge count as inside.
        /// </summary>
        private static bool InsideTriangle(
            Point point,
            Point a,
            Point ab,
            Point ac,
            Point normal,
            double normalSquared)
        {
            Point ap = point - a;
            double gamma = Dot(Cross(ap, ac), normal);
            double beta = Dot(Cross(ab, ap), normal);
            return gamma >= 0.0 && beta >= 0.0 && gamma + beta <= normalSquared;
        }

        /// <summary>
        /// Clamps the projection parameter to the segment. For example, query (2,5,0) on the
        /// segment from (0,0,0) to (4,0,0) gives parameter 8/16 = 0.5 and the point (2,0,0). A
        /// zero-length segment returns its start.
        /// </summary>
        private static Point ClosestOnSegment(Point query, Point start, Point end)
        {
            Point direction = end - start;
            double squared = Dot(direction, direction);
            if (squared == 0.0)
            {
                return start;
            }
            double parameter = Dot(query - start, direction) / squared;
            if (parameter <= 0.0)
            {
                return start;
            }
            if (parameter >= 1.0)
            {
                return end;
            }
            return start + direction * parameter;
        }

        /// <summary>
        /// Returns the squared distance from point to the node's box after translation, which is
        /// zero when the point is inside. The box is shifted in float the same way the vertices
        /// are.
        /// </summary>
        private static double BoundsSquaredDistance(Node node, Vector3 translation, Point point)
        {
            Vector3 minimum = TranslateVector(node.Minimum, translation);
            Vector3 maximum = TranslateVector(node.Maximum, translation);
            double x = AxisDistance(point.X, minimum.x, maximum.x);
            double y = AxisDistance(point.Y, minimum.y, maximum.y);
            double z = AxisDistance(point.Z, minimum.z, maximum.z);
            return x * x + y * y + z * z;
        }

        /// <summary>
        /// Returns the gap from value to the range, or zero inside it; for example, value 5 against
        /// the range 1 to 3 gives 2.
        /// </summary>
        private static double AxisDistance(double value, float minimum, float maximum)
        {
            if (value < minimum)
            {
                return minimum - value;
            }
            if (value > maximum)
            {
                return value - maximum;
            }
            return 0.0;
        }

        /// <summary>
        /// Orders points by X, then Y, then Z, giving the fixed tie-break that the selection states
        /// use.
        /// </summary>
        private static int ComparePoint(Point left, Point right)
        {
            int comparison = left.X.CompareTo(right.X);
            if (comparison != 0)
            {
                return comparison;
            }
            comparison = left.Y.CompareTo(right.Y);
            return comparison == 0 ? left.Z.CompareTo(right.Z) : comparison;
        }

        /// <summary>
        /// Narrows each coordinate to float, which can overflow to infinity for very large doubles.
        /// </summary>
        private static Vector3 ToVector3(Point point)
        {
            return new Vector3((float)point.X, (float)point.Y, (float)point.Z);
        }

        private static Point Translate(Vector3 point, Vector3 translation)
        {
            return new Point(TranslateVector(point, translation));
        }

        private static Vector3 TranslateVector(Vector3 point, Vector3 translation)
        {
            return new Vector3(point.x + translation.x,
                point.y + translation.y, point.z + translation.z);
        }

        private static Point Cross(Point left, Point right)
        {
            return new Point(
                left.Y * right.Z - left.Z * right.Y,
                left.Z * right.X - left.X * right.Z,
                left.X * right.Y - left.Y * right.X);
        }

        private static Point Normalize(Point value)
        {
            double magnitude = Math.Sqrt(Dot(value, value));
            if (magnitude == 0.0 || double.IsNaN(magnitude) || double.IsInfinity(magnitude))
            {
                throw new ArgumentException("The vector cannot be normalized.", nameof(value));
            }
            return value * (1.0 / magnitude);
        }

        private static double Dot(Point left, Point right)
        {
            return left.X * right.X + left.Y * right.Y + left.Z * right.Z;
        }

        /// <summary>
        /// The Matrix4x4 indexer over 0 to 15 reaches every element, so one loop checks the whole
        /// matrix.
        /// </summary>
        private static bool Finite(Matrix4x4 value)
        {
            for (int element = 0; element < 16; element++)
            {
                if (!float.IsFinite(value[element]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Double-precision 3D point used for the geometry, so differences and cross products of
        /// float coordinates keep their precision.
        /// </summary>
        private readonly struct Point
        {
            internal Point(double x, double y, double z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            internal Point(Vector3 value)
                : this(value.x, value.y, value.z)
            {
            }

            internal double X { get; }
            internal double Y { get; }
            internal double Z { get; }

            public static Point operator +(Point left, Point right)
            {
                return new Point(
                    left.X + right.X, left.Y + right.Y, left.Z + right.Z);
            }

            public static Point operator -(Point left, Point right)
            {
                return new Point(
                    left.X - right.X, left.Y - right.Y, left.Z - right.Z);
            }

            public static Point operator *(Point value, double scale)
            {
                return new Point(value.X * scale, value.Y * scale, value.Z * scale);
            }
        }

        /// <summary>
        /// Order is the triangle's position in the original index list, A, B and C index the vertex
        /// array, and Center is the centroid used only for sorting in Build.
        /// </summary>
        private readonly struct Triangle
        {
            internal Triangle(int order, int a, int b, int c, Vector3 center)
            {
                Order = order;
                A = a;
                B = b;
                C = c;
                Center = center;
            }

            internal int Order { get; }
            internal int A { get; }
            internal int B { get; }
            internal int C { get; }
            internal Vector3 Center { get; }
        }

        /// <summary>
        /// Box around all triangle vertices under the node. For a leaf, StartOrRight is the first
        /// triangle index and Count is the run length. For an internal node, Count is 0 and
        /// StartOrRight is the right child, with the left child being the next node.
        /// </summary>
        private readonly struct Node
        {
            internal Node(Vector3 minimum, Vector3 maximum, int startOrRight, int count)
            {
                Minimum = minimum;
                Maximum = maximum;
                StartOrRight = startOrRight;
                Count = count;
            }

            internal Vector3 Minimum { get; }
            internal Vector3 Maximum { get; }
            internal int StartOrRight { get; }
            internal int Count { get; }
            internal bool IsLeaf => Count != 0;
        }

        /// <summary>
        /// Orders triangles by center along one axis (0 for X, 1 for Y, 2 for Z), then by A, B, C
        /// and Order. Orders are distinct, so no two triangles compare equal.
        /// </summary>
        private sealed class TriangleComparer : IComparer<Triangle>
        {
            private readonly int axis;

            internal TriangleComparer(int axis)
            {
                this.axis = axis;
            }

            public int Compare(Triangle left, Triangle right)
            {
                int comparison = left.Center[axis].CompareTo(right.Center[axis]);
                if (comparison != 0)
                {
                    return comparison;
                }
                comparison = left.A.CompareTo(right.A);
                if (comparison != 0)
                {
                    return comparison;
                }
                comparison = left.B.CompareTo(right.B);
                if (comparison != 0)
                {
                    return comparison;
                }
                comparison = left.C.CompareTo(right.C);
                return comparison == 0 ? left.Order.CompareTo(right.Order) : comparison;
            }
        }

        /// <summary>
        /// Holds the best point found so far. It is a mutable struct, so Search passes it by ref; a
        /// copy would lose its updates. It replaces the best point only on a strictly smaller
        /// distance, so the first of several equally distant points is kept.
        /// </summary>
        private struct SearchState
        {
            internal SearchState(Point query)
            {
                Query = query;
                Closest = default;
                SquaredDistance = double.PositiveInfinity;
            }

            internal Point Query { get; }
            internal Point Closest { get; private set; }
            internal double SquaredDistance { get; private set; }

            internal void Consider(Point point)
            {
                Point delta = point - Query;
                double squared = Dot(delta, delta);
                if (squared >= SquaredDistance)
                {
                    return;
                }
                Closest = point;
                SquaredDistance = squared;
            }
        }

        /// <summary>
        /// Tracks the best cut point: the largest forward projection first, then the largest height
        /// along up. A strictly better point clears Ambiguous, while a different point with exactly
        /// the same projection and height sets it. Among tied points the smallest by ComparePoint,
        /// then the lowest Order, is kept. TriangleOrder starts at int.MaxValue so any real order
        /// wins an exact tie.
        /// </summary>
        private struct GroundBoundaryState
        {
            internal GroundBoundaryState(Point forward, Point up)
            {
                Forward = forward;
                Up = up;
                Found = false;
                Ambiguous = false;
                Selected = default;
                ForwardProjection = 0.0;
                Height = 0.0;
                TriangleOrder = int.MaxValue;
            }

            internal Point Forward { get; }
            internal Point Up { get; }
            internal bool Found { get; private set; }
            internal bool Ambiguous { get; private set; }
            internal Point Selected { get; private set; }
            internal double ForwardProjection { get; private set; }
            internal double Height { get; private set; }
            internal int TriangleOrder { get; private set; }

            internal void Consider(Point point, int triangleOrder)
            {
                double projection = Dot(point, Forward);
                double height = Dot(point, Up);
                if (!Found || projection > ForwardProjection ||
                    (projection == ForwardProjection && height > Height))
                {
                    Found = true;
                    Ambiguous = false;
                    Selected = point;
                    ForwardProjection = projection;
                    Height = height;
                    TriangleOrder = triangleOrder;
                    return;
                }
                if (projection < ForwardProjection ||
                    (projection == ForwardProjection && height < Height))
                {
                    return;
                }

                int comparison = ComparePoint(point, Selected);
                if (comparison != 0)
                {
                    Ambiguous = true;
                }
                if (comparison < 0 || (comparison == 0 && triangleOrder < TriangleOrder))
                {
                    Selected = point;
                    TriangleOrder = triangleOrder;
                }
            }
        }

        /// <summary>
        /// Tracks the hit nearest to Origin by squared distance. A strictly nearer hit clears
        /// Ambiguous, and a different point at exactly the same distance sets it. Among equal
        /// distances the smallest point by ComparePoint, then the lowest Order, is kept.
        /// </summary>
        private struct GroundLineState
        {
            internal GroundLineState(Point origin)
            {
                Origin = origin;
                Found = false;
                Ambiguous = false;
                Selected = default;
                SquaredDistance = double.PositiveInfinity;
                TriangleOrder = int.MaxValue;
            }

            internal Point Origin { get; }
            internal bool Found { get; private set; }
            internal bool Ambiguous { get; private set; }
            internal Point Selected { get; private set; }
            internal double SquaredDistance { get; private set; }
            internal int TriangleOrder { get; private set; }

            internal void Consider(Point point, int triangleOrder)
            {
                Point delta = point - Origin;
                double squaredDistance = Dot(delta, delta);
                if (squaredDistance < SquaredDistance)
                {
                    Found = true;
                    Ambiguous = false;
                    Selected = point;
                    SquaredDistance = squaredDistance;
                    TriangleOrder = triangleOrder;
                    return;
                }
                if (squaredDistance > SquaredDistance)
                {
                    return;
                }
                int comparison = ComparePoint(point, Selected);
                if (comparison != 0)
                {
                    Ambiguous = true;
                }
                if (comparison < 0 || (comparison == 0 && triangleOrder < TriangleOrder))
                {
                    Selected = point;
                    TriangleOrder = triangleOrder;
                }
            }
        }

        /// <summary>
        /// Keeps the smallest forward projection, then the largest height, then the smallest point
        /// by ComparePoint, then the lowest triangle Order. Unlike the boundary state it has no
        /// ambiguity flag, so ties always resolve.
        /// </summary>
        private struct GroundSectionState
        {
            internal GroundSectionState(Point forward, Point up)
            {
                Forward = forward;
                Up = up;
                Found = false;
                Selected = default;
                ForwardProjection = 0.0;
                Height = 0.0;
                TriangleOrder = int.MaxValue;
            }

            internal Point Forward { get; }
            internal Point Up { get; }
            internal bool Found { get; private set; }
            internal Point Selected { get; private set; }
            internal double ForwardProjection { get; private set; }
            internal double Height { get; private set; }
            internal int TriangleOrder { get; private set; }

            internal void Consider(Point point, int triangleOrder)
            {
                double projection = Dot(point, Forward);
                double height = Dot(point, Up);
                // deterministicOrder is -1 when the new point would win a full tie. Before
                // anything is found, the value is never used, because the Found test fails first.
                int comparison = Found ? ComparePoint(point, Selected) : 0;
                int deterministicOrder = comparison < 0 ||
                                         (comparison == 0 && triangleOrder < TriangleOrder)
                    ? -1
                    : 1;
                if (Found &&
                    (projection > ForwardProjection ||
                     (projection == ForwardProjection && height < Height) ||
                     (projection == ForwardProjection && height == Height &&
                      deterministicOrder >= 0)))
                {
                    return;
                }
                Found = true;
                Selected = point;
                ForwardProjection = projection;
                Height = height;
                TriangleOrder = triangleOrder;
            }
        }

        /// <summary>
        /// Point in the projected X–Z plane. Equality uses double.Equals exactly, and the type
        /// serves as the key of the seed dictionary.
        /// </summary>
        private readonly struct ProjectedPoint : IEquatable<ProjectedPoint>
        {
            internal ProjectedPoint(double x, double z)
            {
                X = x;
                Z = z;
            }

            internal double X { get; }
            internal double Z { get; }

            public bool Equals(ProjectedPoint other)
            {
                return X.Equals(other.X) && Z.Equals(other.Z);
            }

            public override bool Equals(object value)
            {
                return value is ProjectedPoint point && Equals(point);
            }

            public override int GetHashCode()
            {
                return X.GetHashCode() * 397 ^ Z.GetHashCode();
            }

            public static ProjectedPoint operator +(ProjectedPoint left, ProjectedPoint right)
            {
                return new ProjectedPoint(left.X + right.X, left.Z + right.Z);
            }

            public static ProjectedPoint operator -(ProjectedPoint left, ProjectedPoint right)
            {
                return new ProjectedPoint(left.X - right.X, left.Z - right.Z);
            }

            public static ProjectedPoint operator *(ProjectedPoint value, double scale)
            {
                return new ProjectedPoint(value.X * scale, value.Z * scale);
            }
        }

        private readonly partial struct ProjectedGroundTriangle
        {
            /// <summary>
            /// Plane coefficients: the height at (X, Z) is heightX * X + heightZ * Z +
            /// heightConstant.
            /// </summary>
            private readonly double heightX;
            private readonly double heightZ;
            private readonly double heightConstant;
            /// <summary>
            /// Exact corner heights, returned by Height at the corners so that clipped corners
            /// avoid rounding from the plane formula.
            /// </summary>
            private readonly double aHeight;
            private readonly double bHeight;
            private readonly double cHeight;

            /// <summary>
            /// Projects onto X and Z with Y as height. B and C are swapped when needed so A, B, C
            /// run with positive signed area.
            /// </summary>
            internal ProjectedGroundTriangle(int order, Point a, Point b, Point c)
            {
                ProjectedPoint pa = new ProjectedPoint(a.X, a.Z);
                ProjectedPoint pb = new ProjectedPoint(b.X, b.Z);
                ProjectedPoint pc = new ProjectedPoint(c.X, c.Z);
                if (ProjectedSide(pa, pb, pc) < 0.0)
                {
                    (pb, pc) = (pc, pb);
                    (b, c) = (c, b);
                }
                Order = order;
                A = pa;
                B = pb;
                C = pc;
                aHeight = a.Y;
                bHeight = b.Y;
                cHeight = c.Y;
                MinimumX = Math.Min(pa.X, Math.Min(pb.X, pc.X));
                MaximumX = Math.Max(pa.X, Math.Max(pb.X, pc.X));
                MinimumZ = Math.Min(pa.Z, Math.Min(pb.Z, pc.Z));
                MaximumZ = Math.Max(pa.Z, Math.Max(pb.Z, pc.Z));
                // Solves the plane through the three corners by Cramer's rule; determinant is
                // twice the projected area and is non-negative after the swap. For corners
                // (0,0,0), (1,1,0) and (0,2,1) as X, Y, Z it gives heightX 1, heightZ 2 and
                // constant 0. A zero-area projection gives a zero determinant and infinite or NaN
                // coefficients.
                double x1 = pb.X - pa.X, z1 = pb.Z - pa.Z, y1 = b.Y - a.Y;
                double x2 = pc.X - pa.X, z2 = pc.Z - pa.Z, y2 = c.Y - a.Y;
                double determinant = x1 * z2 - z1 * x2;
                heightX = (y1 * z2 - y2 * z1) / determinant;
                heightZ = (y2 * x1 - y1 * x2) / determinant;
                heightConstant = a.Y - heightX * pa.X - heightZ * pa.Z;
            }

            internal int Order { get; }
            internal ProjectedPoint A { get; }
            internal ProjectedPoint B { get; }
            internal ProjectedPoint C { get; }
            internal double MinimumX { get; }
            internal double MaximumX { get; }
            internal double MinimumZ { get; }
            internal double MaximumZ { get; }

            /// <summary>
            /// Compares bounding boxes only, so it can report an overlap for triangles that do not
            /// actually meet; callers clip afterwards.
            /// </summary>
            internal bool Overlaps(ProjectedGroundTriangle other)
            {
                return MaximumX >= other.MinimumX && MinimumX <= other.MaximumX &&
                       MaximumZ >= other.MinimumZ && MinimumZ <= other.MaximumZ;
            }

            /// <summary>
            /// A cheap box rejection comes first, then three side tests, with boundaries counted as
            /// inside. The side tests rely on the positive winding set by the constructor.
            /// </summary>
            internal bool Contains(ProjectedPoint point)
            {
                return point.X >= MinimumX && point.X <= MaximumX &&
                       point.Z >= MinimumZ && point.Z <= MaximumZ &&
                       ProjectedSide(A, B, point) >= 0.0 &&
                       ProjectedSide(B, C, point) >= 0.0 &&
                       ProjectedSide(C, A, point) >= 0.0;
            }

            /// <summary>
            /// Using the plane from the earlier example, point (0.5, 0.5) gives 0.5 + 1.0 + 0 =
            /// 1.5. Exact corner matches return the stored heights instead.
            /// </summary>
            internal double Height(ProjectedPoint point)
            {
                if (point.Equals(A))
                {
                    return aHeight;
                }
                if (point.Equals(B))
                {
                    return bHeight;
                }
                if (point.Equals(C))
                {
                    return cHeight;
                }
                return heightX * point.X + heightZ * point.Z + heightConstant;
            }
        }

        /// <summary>
        /// Convex polygon in the projected plane, with its signed area and bounding box. An empty
        /// polygon keeps inverted infinite bounds.
        /// </summary>
        private sealed class ProjectedPolygon
        {
            internal ProjectedPolygon(ProjectedPoint[] vertices, double signedArea)
            {
                Vertices = vertices;
                SignedArea = signedArea;
                MinimumX = double.PositiveInfinity;
                MaximumX = double.NegativeInfinity;
                MinimumZ = double.PositiveInfinity;
                MaximumZ = double.NegativeInfinity;
                for (int index = 0; index < vertices.Length; index++)
                {
                    MinimumX = Math.Min(MinimumX, vertices[index].X);
                    MaximumX = Math.Max(MaximumX, vertices[index].X);
                    MinimumZ = Math.Min(MinimumZ, vertices[index].Z);
                    MaximumZ = Math.Max(MaximumZ, vertices[index].Z);
                }
            }

            internal ProjectedPoint[] Vertices { get; }
            internal double SignedArea { get; }
            internal double MinimumX { get; }
            internal double MaximumX { get; }
            internal double MinimumZ { get; }
            internal double MaximumZ { get; }
            /// <summary>
            /// Fewer than three vertices, or zero area after collinear removal, counts as no area.
            /// </summary>
            internal bool HasArea => Vertices.Length >= 3 && SignedArea > 0.0;

            /// <summary>
            /// An empty polygon never overlaps anything; otherwise only the boxes are compared.
            /// </summary>
            internal bool Overlaps(ProjectedGroundTriangle triangle)
            {
                return Vertices.Length != 0 &&
                       MaximumX >= triangle.MinimumX && MinimumX <= triangle.MaximumX &&
                       MaximumZ >= triangle.MinimumZ && MinimumZ <= triangle.MaximumZ;
            }
        }

        /// <summary>
        /// An overlap region between two bridge triangles, paired with the index of one of them,
        /// which becomes the starting seed for its vertices.
        /// </summary>
        private readonly struct BridgeOverlap
        {
            internal BridgeOverlap(ProjectedPolygon polygon, int seedIndex)
            {
                Polygon = polygon;
                SeedIndex = seedIndex;
            }

            internal ProjectedPolygon Polygon { get; }
            internal int SeedIndex { get; }
        }

        /// <summary>
        /// Keeps the largest penetration candidate together with the point and orders that produced
        /// it. Clearance is added to every candidate.
        /// </summary>
        private struct PenetrationState
        {
            internal PenetrationState(double clearance)
            {
                Clearance = clearance;
                Found = false;
                Penetration = 0.0;
                EntryOrder = int.MaxValue;
                BridgeOrder = int.MaxValue;
                Selected = default;
            }

            internal double Clearance { get; }
            internal bool Found { get; private set; }
            internal double Penetration { get; private set; }
            internal int EntryOrder { get; private set; }
            internal int BridgeOrder { get; private set; }
            internal Point Selected { get; private set; }

            internal void Consider(
                double entryHeight,
                double bridgeHeight,
                int entryOrder,
                int bridgeOrder,
                Point worldPoint)
            {
                // For example, entry height 2.0, bridge height 1.5 and clearance 0.1 give 0.6.
                double Candidate = entryHeight - bridgeHeight + Clearance;
                if (!double.IsFinite(Candidate))
                {
                    throw new InvalidOperationException(
                        "Groundable top-envelope penetration is non-finite.");
                }
                if (Found && Candidate < Penetration)
                {
                    return;
                }
                // Equal candidates go to the smaller world point by ComparePoint, then to the
                // lower entry Order, then to the lower bridge Order, so the selection does not
                // depend on visiting order.
                if (Found && Candidate == Penetration)
                {
                    int comparison = ComparePoint(worldPoint, Selected);
                    if (comparison > 0 || (comparison == 0 &&
                        (entryOrder > EntryOrder ||
                         (entryOrder == EntryOrder && bridgeOrder >= BridgeOrder))))
                    {
                        return;
                    }
                }

                Found = true;
                Penetration = Candidate;
                EntryOrder = entryOrder;
                BridgeOrder = bridgeOrder;
                Selected = worldPoint;
            }
        }

        /// <summary>
        /// Largest triangle count kept in a leaf; larger ranges are split in Build.
        /// </summary>
        private const int LeafSize = 4;
        /// <summary>
        /// Capacity of every stack buffer that holds a projected clip polygon.
        /// </summary>
        private const int MaximumProjectedPolygonVertices = 12;
        /// <summary>
        /// Angle in degrees; Groundable accepts normals strictly within this angle of up.
        /// </summary>
        private const float MaximumGroundAngle = 50.0f;
        /// <summary>
        /// The comparers hold only an axis, so one shared instance per axis serves every Build.
        /// </summary>
        private static readonly TriangleComparer XComparer = new TriangleComparer(0);
        private static readonly TriangleComparer YComparer = new TriangleComparer(1);
        private static readonly TriangleComparer ZComparer = new TriangleComparer(2);
        /// <summary>
        /// World-space vertex positions, already multiplied by the constructor's matrix.
        /// </summary>
        private readonly Vector3[] vertices;
        /// <summary>
        /// Triangles in tree order; each leaf covers a contiguous run, and Order keeps the original
        /// index.
        /// </summary>
        private readonly Triangle[] triangles;
        /// <summary>
        /// Tree nodes in pre-order with the root at index 0; empty when there are no triangles.
        /// </summary>
        private readonly Node[] nodes;
    }
}
