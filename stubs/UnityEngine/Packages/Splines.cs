// Stand-in for the Unity splines package (UnityEngine.Splines): cubic Bezier splines made of
// knots with tangent modes, the container component that holds them, and the component that
// extrudes a tube mesh along them, with the vertex and index counts of such a tube.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine.Splines.ExtrusionShapes;

namespace UnityEngine.Splines
{
    public enum TangentMode
    {
        AutoSmooth = 0,
        Linear = 1,
        Mirrored = 2,
        Continuous = 3,
        Broken = 4
    }

    public enum BezierTangent
    {
        In = 0,
        Out = 1
    }

    /// <summary>A knot: its position, its two tangents (in the knot's rotated frame) and its rotation.</summary>
    [Serializable]
    public struct BezierKnot
    {
        public float3 Position;
        public float3 TangentIn;
        public float3 TangentOut;
        public quaternion Rotation;

        public BezierKnot(float3 position) : this(position, float3.zero, float3.zero, quaternion.identity)
        {
        }

        public BezierKnot(float3 position, float3 tangentIn, float3 tangentOut, quaternion rotation)
        {
            Position = position;
            TangentIn = tangentIn;
            TangentOut = tangentOut;
            Rotation = rotation;
        }
    }

    /// <summary>
    /// An open chain of cubic Bezier curves, one between each pair of neighbouring knots. Linear
    /// knots have no tangents, auto-smooth knots take theirs from their neighbours (a sixth of the
    /// span between them), and the other modes use the knot's own tangents.
    /// </summary>
    [Serializable]
    public class Spline : IReadOnlyList<BezierKnot>
    {
        private const int SamplesPerCurve = 32;

        private readonly List<BezierKnot> m_Knots = new List<BezierKnot>();
        private readonly List<TangentMode> m_Modes = new List<TangentMode>();

        public int Count => m_Knots.Count;

        public BezierKnot this[int index] => m_Knots[index];

        public void Add(BezierKnot item, TangentMode mode)
        {
            m_Knots.Add(item);
            m_Modes.Add(mode);
        }

        /// <summary>Replaces a knot; mirrored and continuous knots make the other tangent follow the main one.</summary>
        public void SetKnot(int index, BezierKnot value, BezierTangent main = BezierTangent.Out)
        {
            TangentMode mode = m_Modes[index];
            float3 lead = main == BezierTangent.Out ? value.TangentOut : value.TangentIn;
            float3 other = main == BezierTangent.Out ? value.TangentIn : value.TangentOut;
            if (mode == TangentMode.Mirrored)
                other = -lead;
            else if (mode == TangentMode.Continuous)
            {
                float leadLength = math.length(lead);
                other = leadLength > 0f ? lead * (-math.length(other) / leadLength) : other;
            }
            if (main == BezierTangent.Out)
                value.TangentIn = other;
            else
                value.TangentOut = other;
            m_Knots[index] = value;
        }

        public float GetLength()
        {
            float length = 0f;
            for (int curve = 0; curve < m_Knots.Count - 1; curve++)
            {
                float3 previous = CurvePoint(curve, 0f);
                for (int sample = 1; sample <= SamplesPerCurve; sample++)
                {
                    float3 next = CurvePoint(curve, sample / (float)SamplesPerCurve);
                    length += math.distance(previous, next);
                    previous = next;
                }
            }
            return length;
        }

        /// <summary>The point at t (0 to 1) along the whole spline, in the spline's space; each curve takes an equal share of t.</summary>
        internal float3 EvaluatePosition(float t)
        {
            if (m_Knots.Count == 0)
                return float3.zero;
            if (m_Knots.Count == 1)
                return m_Knots[0].Position;
            // Each curve gets an equal share of t here, whatever its length. The splines package
            // instead maps t by length, so each curve's share is in proportion to how long it is.
            float scaled = Mathf.Clamp01(t) * (m_Knots.Count - 1);
            int curve = Math.Min((int)scaled, m_Knots.Count - 2);
            return CurvePoint(curve, scaled - curve);
        }

        private float3 CurvePoint(int curve, float t)
        {
            float3 p0 = m_Knots[curve].Position;
            float3 p3 = m_Knots[curve + 1].Position;
            float3 p1 = p0 + OutTangent(curve);
            float3 p2 = p3 + InTangent(curve + 1);
            float u = 1f - t;
            return p0 * (u * u * u) + p1 * (3f * u * u * t) + p2 * (3f * u * t * t) + p3 * (t * t * t);
        }

        private float3 OutTangent(int index)
        {
            switch (m_Modes[index])
            {
                case TangentMode.Linear:
                    return float3.zero;
                case TangentMode.AutoSmooth:
                    return AutoTangent(index);
                default:
                    return math.rotate(m_Knots[index].Rotation, m_Knots[index].TangentOut);
            }
        }

        private float3 InTangent(int index)
        {
            switch (m_Modes[index])
            {
                case TangentMode.Linear:
                    return float3.zero;
                case TangentMode.AutoSmooth:
                    return -AutoTangent(index);
                default:
                    return math.rotate(m_Knots[index].Rotation, m_Knots[index].TangentIn);
            }
        }

        private float3 AutoTangent(int index)
        {
            int last = m_Knots.Count - 1;
            if (index == 0)
                return (m_Knots[1].Position - m_Knots[0].Position) / 3f;
            if (index == last)
                return (m_Knots[last].Position - m_Knots[last - 1].Position) / 3f;
            return (m_Knots[index + 1].Position - m_Knots[index - 1].Position) / 6f;
        }

        internal Spline Copy()
        {
            var copy = new Spline();
            copy.m_Knots.AddRange(m_Knots);
            copy.m_Modes.AddRange(m_Modes);
            return copy;
        }

        public IEnumerator<BezierKnot> GetEnumerator() => m_Knots.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>Holds splines; a copy of the container gets its own copies of them.</summary>
    public class SplineContainer : MonoBehaviour, ISerializationCallbackReceiver
    {
        internal List<Spline> m_Splines = new List<Spline> { new Spline() };

        public Spline Spline
        {
            get => m_Splines.Count > 0 ? m_Splines[0] : null;
            set
            {
                if (m_Splines.Count == 0)
                    m_Splines.Add(value);
                else
                    m_Splines[0] = value;
            }
        }

        public IReadOnlyList<Spline> Splines => m_Splines;

        /// <summary>The world position at t (0 to 1) along the first spline.</summary>
        public float3 EvaluatePosition(float t)
        {
            Spline spline = Spline;
            return spline == null ? (float3)transform.position : (float3)transform.TransformPoint(spline.EvaluatePosition(t));
        }

        public void OnBeforeSerialize()
        {
        }

        public void OnAfterDeserialize()
        {
            for (int index = 0; index < m_Splines.Count; index++)
                m_Splines[index] = m_Splines[index]?.Copy();
        }
    }

    /// <summary>The cross-section an extrusion sweeps along a spline.</summary>
    public interface IExtrudeShape
    {
        int SideCount { get; }
    }

    public struct ExtrudeSettings<T> where T : IExtrudeShape
    {
        public T Shape;
        public int SegmentCount;
        public bool CapEnds;
        public bool FlipNormals;
        public Vector2 Range;
        public float Radius;

        public ExtrudeSettings(T shape)
        {
            Shape = shape;
            SegmentCount = 32;
            CapEnds = false;
            FlipNormals = false;
            Range = new Vector2(0f, 1f);
            Radius = 0.5f;
        }
    }

    /// <summary>
    /// The size of a tube: a ring of sides + 1 vertices (the seam repeated) at each of the
    /// segments + 1 steps, two triangles per side per segment, and at each open end a cap fanned
    /// from a centre vertex.
    /// </summary>
    public static class SplineMesh
    {
        public static void GetVertexAndIndexCount(int sides, int segments, bool capped, bool closed, Vector2 range,
            out int vertexCount, out int indexCount)
        {
            bool caps = capped && !(closed && Mathf.Abs(range.y - range.x) >= 1f);
            vertexCount = checked((sides + 1) * (segments + 1) + (caps ? 2 * (sides + 1) : 0));
            indexCount = checked(6 * sides * segments + (caps ? 6 * sides : 0));
        }

        public static void GetVertexAndIndexCount<T>(Spline spline, ExtrudeSettings<T> settings,
            out int vertexCount, out int indexCount) where T : IExtrudeShape
        {
            // The spline argument is ignored and the count is always taken as for an open spline.
            // The package passes the spline's own closed flag here.
            GetVertexAndIndexCount(settings.Shape.SideCount, settings.SegmentCount, settings.CapEnds, false,
                settings.Range, out vertexCount, out indexCount);
        }
    }

    /// <summary>
    /// Extrudes a round tube along the splines of its container into its mesh, which its mesh
    /// filter and mesh collider then show and use. A target mesh, when set, is the mesh filled.
    /// </summary>
    public class SplineExtrude : MonoBehaviour
    {
        public SplineContainer m_Container;
        public Mesh m_Mesh;
        public Mesh m_TargetMesh;
        private IExtrudeShape m_Shape;
        private int m_Sides = 8;

        public SplineContainer Container
        {
            get => m_Container;
            set => m_Container = value;
        }

        public IReadOnlyList<Spline> Splines => m_Container ? m_Container.Splines : Array.Empty<Spline>();

        public IExtrudeShape Shape
        {
            get => m_Shape;
            set => m_Shape = value;
        }

        public int Sides
        {
            get => m_Sides;
            set
            {
                m_Sides = Math.Max(value, 2);
                if (m_Shape is Circle circle)
                    circle.SideCount = m_Sides;
            }
        }

        public float Radius { get; set; } = 0.25f;
        public float SegmentsPerUnit { get; set; } = 4f;
        public bool Capped { get; set; } = true;
        public bool FlipNormals { get; set; }
        public Vector2 Range { get; set; } = new Vector2(0f, 1f);
        public bool RebuildOnSplineChange { get; set; } = true;

        public Mesh targetMesh
        {
            get => m_TargetMesh;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                if (m_TargetMesh == value)
                    return;
                m_TargetMesh = value;
                EnsureMeshExists();
                Rebuild();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnEnable()
        {
            EnsureMeshExists();
            Rebuild();
        }

        public void OnDestroy()
        {
            CleanupMesh();
        }

        /// <summary>Uses the target mesh or makes one, and hands it to the mesh filter.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void EnsureMeshExists()
        {
            if (m_TargetMesh)
                m_Mesh = m_TargetMesh;
            else if (!m_Mesh)
                m_Mesh = new Mesh { name = "<Spline Extruded Mesh>" };
            if (TryGetComponent(out MeshFilter filter))
                filter.sharedMesh = m_Mesh;
        }

        /// <summary>Destroys the mesh this component made (a target mesh belongs to whoever set it).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CleanupMesh()
        {
            if (m_Mesh && m_Mesh != m_TargetMesh)
                Object.Destroy(m_Mesh);
            m_Mesh = null;
        }

        /// <summary>Refills the mesh with the tube along every spline of two or more knots, then refreshes the collider.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Rebuild()
        {
            if (!m_Mesh)
                return;
            int sides = m_Shape?.SideCount ?? m_Sides;
            var vertices = new List<Vector3>();
            var indices = new List<int>();
            foreach (Spline spline in Splines)
            {
                if (spline == null || spline.Count < 2 || sides < 2)
                    continue;
                float span = Mathf.Abs(Range.y - Range.x);
                int segments = Mathf.Max((int)(spline.GetLength() * span * SegmentsPerUnit), 1);
                AppendTube(spline, sides, segments, vertices, indices);
            }
            m_Mesh.Clear();
            // Only positions and triangles are filled, with no normals or texture coordinates. The
            // package's extrusion also writes normals and UVs into the mesh.
            m_Mesh.vertices = vertices.ToArray();
            m_Mesh.triangles = indices.ToArray();
            m_Mesh.RecalculateBounds();
            if (TryGetComponent(out MeshCollider collider))
                collider.sharedMesh = m_Mesh;
        }

        private void AppendTube(Spline spline, int sides, int segments, List<Vector3> vertices, List<int> indices)
        {
            Transform source = m_Container.transform;
            Vector3 ToLocal(float3 point) => transform.InverseTransformPoint(source.TransformPoint(point));
            int first = vertices.Count;
            var centres = new Vector3[segments + 1];
            for (int step = 0; step <= segments; step++)
                centres[step] = ToLocal(spline.EvaluatePosition(Mathf.Lerp(Range.x, Range.y, step / (float)segments)));
            var frames = new (Vector3 Right, Vector3 Up)[segments + 1];
            for (int step = 0; step <= segments; step++)
            {
                Vector3 forward = centres[Math.Min(step + 1, segments)] - centres[Math.Max(step - 1, 0)];
                if (forward.sqrMagnitude < 1e-12f)
                    forward = Vector3.forward;
                forward.Normalize();
                // Each ring is oriented from a fixed world up, or from world right when the path
                // runs almost vertical. Knot rotations play no part, unlike the package, which
                // takes each ring's up from the spline's own up vectors.
                Vector3 reference = Mathf.Abs(Vector3.Dot(forward, Vector3.up)) > 0.99f ? Vector3.right : Vector3.up;
                Vector3 right = Vector3.Cross(reference, forward).normalized;
                frames[step] = (right, Vector3.Cross(forward, right));
            }
            for (int step = 0; step <= segments; step++)
            {
                for (int side = 0; side <= sides; side++)
                {
                    float angle = side / (float)sides * Mathf.PI * 2f;
                    vertices.Add(centres[step] + (frames[step].Right * Mathf.Cos(angle) + frames[step].Up * Mathf.Sin(angle)) * Radius);
                }
            }
            for (int step = 0; step < segments; step++)
            {
                for (int side = 0; side < sides; side++)
                {
                    int a = first + step * (sides + 1) + side, b = a + 1, c = a + sides + 1, d = c + 1;
                    AddQuad(indices, a, b, c, d);
                }
            }
            if (!Capped)
                return;
            foreach (int step in new[] { 0, segments })
            {
                int centre = vertices.Count;
                vertices.Add(centres[step]);
                for (int side = 0; side < sides; side++)
                    vertices.Add(vertices[first + step * (sides + 1) + side]);
                for (int side = 0; side < sides; side++)
                {
                    int current = centre + 1 + side, next = centre + 1 + (side + 1) % sides;
                    if ((step == 0) != FlipNormals)
                        indices.AddRange(new[] { centre, next, current });
                    else
                        indices.AddRange(new[] { centre, current, next });
                }
            }
        }

        private void AddQuad(List<int> indices, int a, int b, int c, int d)
        {
            if (FlipNormals)
                indices.AddRange(new[] { a, b, c, c, b, d });
            else
                indices.AddRange(new[] { a, c, b, b, c, d });
        }
    }
}

namespace UnityEngine.Splines.ExtrusionShapes
{
    public class Circle : IExtrudeShape
    {
        public int SideCount { get; set; } = 8;
    }
}
