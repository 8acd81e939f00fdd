/*
 * Bakes per-vertex signed curvature for a static triangle mesh, validates materials that use the
 * four-layer layered surface shader, and holds per-component surface settings. Bake welds vertices
 * at identical positions and accumulates cotangent weights, mixed areas and area-weighted normals
 * for each welded vertex. It rejects nonmanifold, misoriented, degenerate or duplicate geometry,
 * then returns one value per original vertex. ConfigureMode writes the render state that Validate
 * later requires to match the stored mode, so mode changes must go through ConfigureMode.
 * ValidateMesh then checks that a mesh carries the normals, tangents, colors and UV channels the
 * material asks for.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library
{
    /// <summary>Computes vertex-continuous Meyer/Desbrun curvature into UV7.</summary>
    public static class JalletixSurfaceCurvature
    {
        /// <summary>Normalised to this Mesh's longest bounds axis.</summary>
        public static List<Vector2> Bake(Mesh Mesh)
        {
            if (!Mesh || !Mesh.isReadable || Mesh.vertexCount < 3) throw new ArgumentException("Curvature bake needs a readable triangle mesh. Choose an imported mask.", nameof(Mesh));
            // A mesh that already has TexCoord7 is refused, matching CurvatureChannel, the channel
            // the contract reserves for curvature.
            if (Mesh.HasVertexAttribute(VertexAttribute.TexCoord7)) throw new ArgumentException("UV channel 7 is occupied. Choose an imported curvature mask.", nameof(Mesh));
            // Blend shapes or skin weights mean the surface deforms, and a single static bake
            // would not follow it.
            if (Mesh.blendShapeCount != 0 || Mesh.HasVertexAttribute(VertexAttribute.BlendWeight)) throw new ArgumentException("Deforming meshes require imported curvature.", nameof(Mesh));
            var Vertices = Mesh.vertices;
            // The longest side of the bounds sets the output scale. For example, bounds of 2 × 0.5
            // × 1 give Extent 2.
            float Extent = Mathf.Max(Mesh.bounds.size.x, Mathf.Max(Mesh.bounds.size.y, Mesh.bounds.size.z));
            // The negated comparison also rejects NaN, which fails every ordered comparison.
            if (!(Extent > 0f) || float.IsInfinity(Extent)) throw new ArgumentException("Curvature mesh bounds must have positive finite size.", nameof(Mesh));

            // Identical positions share a curvature sample so visual weld seams cannot split signed curvature.
            var Owners = new Dictionary<Vector3, int>();
            // Positions holds one entry per distinct position, and Row maps each original vertex
            // to its welded index. For example, vertices 0 and 5 at the same point both map to 0.
            // Dictionary lookup uses exact component equality, so nearly equal positions stay
            // separate.
            var Positions = new List<Vector3>();
            var Row = new int[Vertices.Length];
            for (int V = 0; V < Vertices.Length; ++V)
            {
                Vector3 Position = Vertices[V];
                if (!Finite(Position.x) || !Finite(Position.y) || !Finite(Position.z)) throw new ArgumentException("Curvature mesh positions must be finite.", nameof(Mesh));
                if (!Owners.TryGetValue(Position, out int Owner)) { Owner = Positions.Count; Owners.Add(Position, Owner); Positions.Add(Position); }
                Row[V] = Owner;
            }

            // All three arrays are indexed by welded vertex. Area receives mixed-area shares,
            // Normal sums unnormalized face cross products, and Laplace sums cotangent-weighted
            // edge vectors for each axis.
            var Area = new double[Positions.Count];
            var Normal = new Vector3[Positions.Count];
            var Laplace = new double[Positions.Count, 3];
            var Edges = new Dictionary<(int, int), Edge>();
            // Each undirected edge is keyed by its sorted vertex pair. The first face stores its
            // direction through Start. A second face must run the edge the other way (Start != A),
            // which enforces consistent winding. Any third use throws as nonmanifold.
            void AddEdge(int A, int B, double Cotangent, int Face)
            {
                var Key = A < B ? (A, B) : (B, A);
                if (!Edges.TryGetValue(Key, out var Edge)) Edges.Add(Key, new Edge(A, Face));
                else if (Edge.OtherFace >= 0 || Edge.Start == A) throw new ArgumentException("Curvature mesh has nonmanifold edges or inconsistent winding. Repair the mesh or choose an imported mask.", nameof(Mesh));
                else { Edge.OtherFace = Face; Edges[Key] = Edge; }
                var Pair = Positions[B] - Positions[A];
                // Vertex A gains cot·(B−A) and B gains cot·(A−B). After both faces of an interior
                // edge are added, each vertex holds Σ(cotα+cotβ)(neighbor − self).
                for (int Axis = 0; Axis < 3; ++Axis) { double D = Cotangent * Pair[Axis]; Laplace[A, Axis] += D; Laplace[B, Axis] -= D; }
            }
            var Faces = new List<(int A, int B, int C)>();
            var Distinct = new HashSet<(int, int, int)>();
            var VertexFaces = new List<int>[Positions.Count];
            for (int V = 0; V < VertexFaces.Length; ++V) VertexFaces[V] = new List<int>();
            for (int Submesh = 0; Submesh < Mesh.subMeshCount; ++Submesh)
            {
                if (Mesh.GetTopology(Submesh) != MeshTopology.Triangles) throw new ArgumentException("Curvature bake supports triangle topology only.", nameof(Mesh));
                var Triangles = Mesh.GetTriangles(Submesh);
                for (int T = 0; T < Triangles.Length; T += 3)
                {
                    int A = Row[Triangles[T]], B = Row[Triangles[T + 1]], C = Row[Triangles[T + 2]];
                    Vector3 AB = Positions[B] - Positions[A], AC = Positions[C] - Positions[A], BC = Positions[C] - Positions[B];
                    // The cross product's length is twice the triangle area, and its direction
                    // follows the winding.
                    Vector3 Area2 = Vector3.Cross(AB, AC);
                    // These are dot products at corners A, B and C. A negative
                    // value means that corner is obtuse. Magnitude is twice the triangle area, so
                    // dot/Magnitude is the corner's cotangent.
                    double Magnitude = Area2.magnitude, DotA = Vector3.Dot(AB, AC), DotB = -(double)Vector3.Dot(AB, BC), DotC = Vector3.Dot(AC, BC);
                    // This runs after welding, so two corners at one position collapse the
                    // triangle and are caught here. A zero or infinite cross product is rejected
                    // too.
                    if (A == B || B == C || C == A || !(Magnitude > 0.0) || double.IsInfinity(Magnitude)) throw new ArgumentException("Curvature mesh contains a degenerate triangle. Repair the mesh or choose an imported mask.", nameof(Mesh));
                    // Duplicate triangles are invalid.
                    if (!Distinct.Add((Math.Min(A, Math.Min(B, C)), A + B + C - Math.Min(A, Math.Min(B, C)) - Math.Max(A, Math.Max(B, C)), Math.Max(A, Math.Max(B, C))))) throw new ArgumentException("Coincident curvature faces are ambiguous. Repair the mesh or choose an imported mask.", nameof(Mesh));
                    int Face = Faces.Count;
                    Faces.Add((A, B, C));
                    VertexFaces[A].Add(Face); VertexFaces[B].Add(Face); VertexFaces[C].Add(Face);
                    // Adding the raw cross product weights each face's contribution by its area.
                    Normal[A] += Area2; Normal[B] += Area2; Normal[C] += Area2;

                    // Each edge gets the cotangent of the corner opposite it. Edge AB is opposite
                    // C, so it uses DotC/Magnitude.
                    AddEdge(A, B, DotC / Magnitude, Face); AddEdge(B, C, DotA / Magnitude, Face); AddEdge(C, A, DotB / Magnitude, Face);
                    // For an obtuse triangle the Voronoi region leaves the triangle. The obtuse
                    // corner instead takes half the area (Magnitude·0.25) and the others a quarter
                    // each. For example, Magnitude 2 (area 1) obtuse at A gives 0.5, 0.25 and
                    // 0.25.
                    if (DotA < 0.0 || DotB < 0.0 || DotC < 0.0)
                    {
                        Area[A] += Magnitude * (DotA < 0.0 ? 0.25 : 0.125);
                        Area[B] += Magnitude * (DotB < 0.0 ? 0.25 : 0.125);
                        Area[C] += Magnitude * (DotC < 0.0 ? 0.25 : 0.125);
                    }
                    else
                    {
                        // For a non-obtuse triangle, each corner gets its Voronoi share,
                        // |edge|²·cot(opposite)/8, summed over its two edges. A dot product of
                        // exactly zero (right angle) lands here. Example: legs of 1 at A give
                        // Magnitude 1, DotB = DotC = 1 and DotA = 0, so A, B and C get 0.25, 0.125
                        // and 0.125, summing to area 0.5.
                        double LengthAb2 = AB.sqrMagnitude, LengthAc2 = AC.sqrMagnitude, LengthBc2 = BC.sqrMagnitude;
                        Area[A] += (LengthAb2 * DotC + LengthAc2 * DotB) / (8.0 * Magnitude);
                        Area[B] += (LengthAb2 * DotC + LengthBc2 * DotA) / (8.0 * Magnitude);
                        Area[C] += (LengthAc2 * DotB + LengthBc2 * DotA) / (8.0 * Magnitude);
                    }
                }
            }

            // Edges with a second face link the two faces as neighbors. Edges with only one face
            // are boundary edges, counted at both endpoints.
            var FaceNeighbors = new List<int>[Faces.Count];
            var BoundaryEdges = new int[Positions.Count];
            for (int Index = 0; Index < FaceNeighbors.Length; ++Index) FaceNeighbors[Index] = new List<int>(3);
            foreach (var Item in Edges)
            {
                var Key = Item.Key;
                var Edge = Item.Value;
                if (Edge.OtherFace < 0) { ++BoundaryEdges[Key.Item1]; ++BoundaryEdges[Key.Item2]; continue; }
                FaceNeighbors[Edge.Face].Add(Edge.OtherFace); FaceNeighbors[Edge.OtherFace].Add(Edge.Face);
            }
            var Curvature = new float[Positions.Count];
            var Seen = new HashSet<int>();
            var Queue = new Queue<int>();
            for (int V = 0; V < Positions.Count; ++V)
            {
                // A welded vertex must be used by a face and have zero or two boundary edges, so
                // it is interior or on a single boundary run. It also needs positive area and a
                // nonzero summed normal. Exactly one boundary edge, or more than two, throws.
                if (VertexFaces[V].Count == 0 || BoundaryEdges[V] == 1 || BoundaryEdges[V] > 2 || !(Area[V] > 0.0) || Normal[V].sqrMagnitude == 0f) throw new ArgumentException("Curvature vertices have unsupported topology. Repair the mesh or choose an imported mask.", nameof(Mesh));
                // A disconnected fan would make this vertex's shading discontinuous.
                Seen.Clear(); Seen.Add(VertexFaces[V][0]); Queue.Enqueue(VertexFaces[V][0]);
                while (Queue.Count != 0) foreach (int Next in FaceNeighbors[Queue.Dequeue()])
                    {
                        var Triangle = Faces[Next];
                        if ((Triangle.A == V || Triangle.B == V || Triangle.C == V) && Seen.Add(Next)) Queue.Enqueue(Next);
                    }
                if (Seen.Count != VertexFaces[V].Count) throw new ArgumentException("Coincident curvature vertex fans are disconnected. Repair the mesh or choose an imported mask.", nameof(Mesh));
                Vector3 Direction = Normal[V].normalized;
                // This projects the Laplace sum onto the unit normal and divides by 4·Area, giving
                // mean curvature along the summed face normal. A flat interior vertex sums to
                // zero.
                double Signed = -(Laplace[V, 0] * Direction.x + Laplace[V, 1] * Direction.y + Laplace[V, 2] * Direction.z) / (4.0 * Area[V]);
                // The value is scaled by Extent and clamped to [−1, 1]. For example, with Extent
                // 2, Signed 0.3 stores 0.6 and Signed 0.8 clamps to 1.
                Curvature[V] = (float)Math.Max(-1.0, Math.Min(1.0, Signed * Extent));
            }

            var Output = new List<Vector2>(Vertices.Length);
            // Expands back to original vertex order, so seam copies of one position receive
            // identical values.
            foreach (int Owner in Row) Output.Add(new Vector2(Curvature[Owner], 0f));
            return Output;
        }

        static bool Finite(float Value) => !float.IsNaN(Value) && !float.IsInfinity(Value);
        /// <summary>
        /// Start is the first vertex of the edge as the first face ran it. Face is that face, and
        /// OtherFace stays −1 until a second face shares the edge.
        /// </summary>
        struct Edge
        {
            internal int Start, Face, OtherFace;
            internal Edge(int Start, int Face) { this.Start = Start; this.Face = Face; OtherFace = -1; }
        }
    }

    /// <summary>Validates and configures the shared four-layer surface material.</summary>
    public static class JalletixSurfaceProfileContract
    {
        public const string ShaderName = "JALLETIX/Surfaces/Layered";
        public const int LayerCount = 4;
        public const int CurvatureChannel = 7;
        /// <summary>
        /// HasPreparedCurvature compares a stored version against this value, so raising it makes
        /// every stored bake record stop matching.
        /// </summary>
        public const int BakeVersion = 1;
        public const string BakeDomain = "JALLETIX/CotangentMixedArea/ReferenceBounds/v1";

        /// <summary>
        /// Builds per-layer property names, for example Property(2, "Mask") gives "_Layer2Mask".
        /// </summary>
        public static string Property(int Layer, string Field) => "_Layer" + Layer + Field;
        public static bool UsesCurvature(Material Profile)
        {
            // Only layers 1 to 3 are checked, because layer 0 carries no Enabled or Mask property.
            // A layer counts only when Enabled is exactly 1 and its mask has the Curvature bit.
            for (int Index = 1; Index < LayerCount; ++Index) if (Profile.GetFloat(Property(Index, "Enabled")) == 1f && ((JalletixSurfaceMask)(byte)Profile.GetFloat(Property(Index, "Mask")) & JalletixSurfaceMask.Curvature) != 0) return true;
            return false;
        }
        /// <summary>
        /// A _CurvatureInput of 0 selects generated curvature, while 1 selects _CurvatureTexture,
        /// as Validate shows.
        /// </summary>
        public static bool NeedsBake(Material Profile) => UsesCurvature(Profile) && Profile.GetFloat("_CurvatureInput") == 0f;
        public static void ConfigureMode(Material Profile, JalletixSurfaceRenderMode Mode)
        {
            // RenderState runs first, so an unknown mode throws before any property is changed.
            var State = RenderState(Mode);
            Profile.SetFloat("_SurfaceMode", (float)Mode);
            Profile.SetFloat("_SrcBlend", State.Source);
            Profile.SetFloat("_DstBlend", State.Destination);
            Profile.SetFloat("_ZWrite", State.Depth ? 1f : 0f);
            Profile.SetShaderPassEnabled("DepthOnly", State.Depth);
            Profile.SetShaderPassEnabled("ShadowCaster", State.Depth);
            Profile.SetOverrideTag("RenderType", State.Type);
            Profile.renderQueue = State.Queue;
        }

        public static void Validate(Material Profile)
        {
            if (!Profile || !Profile.shader || Profile.shader.name != ShaderName) throw new ArgumentException("Surface Textures needs a JALLETIX layered material.", nameof(Profile));
            // _SurfaceMode is range-checked before the byte cast below, so RenderState only ever
            // sees modes 0 to 2.
            Integer(Profile, "_SurfaceMode", 0, 2);
            bool Fluid = Profile.GetFloat("_SurfaceMode") == 2f;
            var State = RenderState((JalletixSurfaceRenderMode)(byte)Profile.GetFloat("_SurfaceMode"));
            // Every render-state value derived from the mode must equal the RenderState table
            // exactly, including pass enables, queue and RenderType tag.
            if (Profile.GetFloat("_SrcBlend") != State.Source || Profile.GetFloat("_DstBlend") != State.Destination || Profile.GetFloat("_ZWrite") != (State.Depth ? 1f : 0f) || Profile.GetShaderPassEnabled("DepthOnly") != State.Depth || Profile.GetShaderPassEnabled("ShadowCaster") != State.Depth || Profile.renderQueue != State.Queue || Profile.GetTag("RenderType", false) != State.Type)
                throw new ArgumentException("Surface render state does not match its mode. Edit the material with the Surface Inspector.", nameof(Profile));
            if (Profile.GetFloat("_SurfaceMode") == 1f) Range(Profile, "_Cutoff", 0f, 1f);
            if (Fluid) Range(Profile, "_Opacity", 0f, 1f);
            // Layer 0 is always active and skips the enable and mask checks. A disabled layer 1 to
            // 3 skips all of its remaining checks.
            for (int Layer = 0; Layer < LayerCount; ++Layer)
            {
                string Prefix = "_Layer" + Layer;
                if (Layer != 0)
                {
                    Integer(Profile, Prefix + "Enabled", 0, 1);
                    if (Profile.GetFloat(Prefix + "Enabled") == 0f) continue;
                    // A minimum of 1 means an enabled layer must set at least one mask bit.
                    Integer(Profile, Prefix + "Mask", 1, 31);
                    Range(Profile, Prefix + "Strength", 0f, 1f);
                    var Mask = (JalletixSurfaceMask)(byte)Profile.GetFloat(Prefix + "Mask");
                    if ((Mask & JalletixSurfaceMask.Slope) != 0) Interval(Profile, Prefix + "Slope", 0f, 180f);
                    // Height bounds may be any finite values, but Interval still requires x ≤ y.
                    if ((Mask & JalletixSurfaceMask.Height) != 0) Interval(Profile, Prefix + "Height", float.MinValue, float.MaxValue);
                    if ((Mask & JalletixSurfaceMask.Curvature) != 0) Interval(Profile, Prefix + "Curvature", -1f, 1f);
                    if ((Mask & JalletixSurfaceMask.Vertex) != 0) Integer(Profile, Prefix + "VertexChannel", 0, 3);
                    if ((Mask & JalletixSurfaceMask.Texture) != 0) { Integer(Profile, Prefix + "MaskChannel", 0, 3); Integer(Profile, Prefix + "MaskUV", 0, 6); LinearTexture(Profile, Prefix + "MaskTexture"); Vector(Profile, Prefix + "MaskTransform"); }
                }
                Integer(Profile, Prefix + "Projection", 0, 1);
                // Projection 0 needs a UV channel from 0 to 6 and a finite transform. Projection 1
                // needs a strictly positive TileSize (at least float.Epsilon) and a nonnegative
                // Blend.
                if (Profile.GetFloat(Prefix + "Projection") == 0f) { Integer(Profile, Prefix + "UV", 0, 6); Vector(Profile, Prefix + "Transform"); }
                else { Range(Profile, Prefix + "TileSize", float.Epsilon, float.MaxValue); Range(Profile, Prefix + "Blend", 0f, float.MaxValue); }
                Range(Profile, Prefix + "Smoothness", 0f, 1f);
                Range(Profile, Prefix + "NormalStrength", 0f, float.MaxValue);
                OptionalTexture(Profile, Prefix + "Albedo"); OptionalTexture(Profile, Prefix + "Normal");
                Color Tint = Profile.GetColor(Prefix + "Tint"); if (!Finite(Tint.r) || !Finite(Tint.g) || !Finite(Tint.b) || !Finite(Tint.a)) throw new ArgumentException("Surface layer tint must be finite.", nameof(Profile));
            }
            // Curvature properties are checked only when some enabled layer uses curvature.
            if (!UsesCurvature(Profile)) return;
            Integer(Profile, "_CurvatureInput", 0, 1);
            Range(Profile, "_CurvatureContrast", 0f, float.MaxValue);
            if (Profile.GetFloat("_CurvatureInput") == 1f) { Integer(Profile, "_CurvatureUV", 0, 6); Vector(Profile, "_CurvatureTransform"); LinearTexture(Profile, "_CurvatureTexture"); }
        }

        /// <summary>
        /// Layer settings are read here without range checks, so the channel numbers are meaningful
        /// only after Validate has accepted the profile.
        /// </summary>
        public static void ValidateMesh(Material Profile, Mesh Mesh, bool Deforming)
        {
            if (!Mesh) throw new ArgumentException("Surface Textures target has no mesh.", nameof(Mesh));
            if (!Mesh.HasVertexAttribute(VertexAttribute.Normal)) throw new ArgumentException("Surface Textures needs geometric mesh normals.", nameof(Mesh));
            // A generated bake is static, so a deforming renderer must use imported curvature.
            if (NeedsBake(Profile) && Deforming) throw new ArgumentException("Deforming surfaces require imported curvature. Choose an imported mask.", nameof(Mesh));
            for (int Layer = 0; Layer < LayerCount; ++Layer)
            {
                string Prefix = "_Layer" + Layer; if (Layer != 0 && Profile.GetFloat(Prefix + "Enabled") == 0f) continue;
                if (Profile.GetFloat(Prefix + "Projection") == 0f)
                {
                    RequireUV((int)Profile.GetFloat(Prefix + "UV"));
                    // Tangents are demanded only for UV-projected layers with a normal map.
                    // Projection 1 layers do not need them.
                    if (Profile.GetTexture(Prefix + "Normal") && !Mesh.HasVertexAttribute(VertexAttribute.Tangent)) throw new ArgumentException("UV normal maps need mesh tangents.", nameof(Mesh));
                }
                if (Layer == 0) continue;
                var Mask = (JalletixSurfaceMask)(byte)Profile.GetFloat(Prefix + "Mask");
                if ((Mask & JalletixSurfaceMask.Vertex) != 0 && !Mesh.HasVertexAttribute(VertexAttribute.Color)) throw new ArgumentException("Surface vertex mask needs mesh colors.", nameof(Mesh));
                if ((Mask & JalletixSurfaceMask.Texture) != 0) RequireUV((int)Profile.GetFloat(Prefix + "MaskUV"));
            }
            // Imported curvature reads its own UV channel, which must exist on the mesh.
            if (UsesCurvature(Profile) && !NeedsBake(Profile)) RequireUV((int)Profile.GetFloat("_CurvatureUV"));

            // TexCoord0 to TexCoord7 are consecutive enum values, so channel 3 maps to TexCoord3.
            void RequireUV(int Channel) { if (!Mesh.HasVertexAttribute((VertexAttribute)((int)VertexAttribute.TexCoord0 + Channel))) throw new ArgumentException($"Surface Textures needs UV channel {Channel}.", nameof(Mesh)); }
        }

        static void LinearTexture(Material Profile, string Name)
        {
            // Mask data must be a Texture2D in a non-sRGB format. A missing texture or another
            // texture type fails too.
            if (!(Profile.GetTexture(Name) is Texture2D Texture) || UnityEngine.Experimental.Rendering.GraphicsFormatUtility.IsSRGBFormat(Texture.graphicsFormat)) throw new ArgumentException("Surface mask '" + Name + "' needs a linear 2D texture.", nameof(Profile));
        }
        /// <summary>
        /// The value must be finite and a whole number inside the range. For example, 1.5 fails the
        /// (int) round-trip.
        /// </summary>
        static void Integer(Material Profile, string Name, int Min, int Max) { float Value = Profile.GetFloat(Name); if (!Finite(Value) || Value < Min || Value > Max || Value != (int)Value) throw new ArgumentException($"Surface property '{Name}' must be an integer from {Min} to {Max}.", nameof(Profile)); }
        static void Range(Material Profile, string Name, float Min, float Max) { float Value = Profile.GetFloat(Name); if (!Finite(Value) || Value < Min || Value > Max) throw new ArgumentException("Surface property '" + Name + "' is outside its supported range.", nameof(Profile)); }
        static void Vector(Material Profile, string Name) { Vector4 Value = Profile.GetVector(Name); if (!Finite(Value.x) || !Finite(Value.y) || !Finite(Value.z) || !Finite(Value.w)) throw new ArgumentException("Surface property '" + Name + "' must be finite.", nameof(Profile)); }
        /// <summary>
        /// x and y are the interval bounds and z must be nonnegative. For range −1..1, (0.2, 0.6,
        /// 0.1, w) passes, while (0.6, 0.2, …) fails because x &gt; y. w only has to be finite.
        /// </summary>
        static void Interval(Material Profile, string Name, float Min, float Max) { Vector(Profile, Name); Vector4 Value = Profile.GetVector(Name); if (Value.x < Min || Value.y > Max || Value.x > Value.y || Value.z < 0f) throw new ArgumentException("Surface interval '" + Name + "' is invalid.", nameof(Profile)); }
        static bool Finite(float Value) => !float.IsNaN(Value) && !float.IsInfinity(Value);
        /// <summary>
        /// Blend values follow Unity's BlendMode numbering: 1/0 is One/Zero, and 5/10 is
        /// SrcAlpha/OneMinusSrcAlpha. The queues 2000, 2450 and 3000 are Geometry, AlphaTest and
        /// Transparent. Fluid transparency turns off depth writes and the depth and shadow passes.
        /// </summary>
        static (int Source, int Destination, bool Depth, int Queue, string Type) RenderState(JalletixSurfaceRenderMode Mode) => Mode switch { JalletixSurfaceRenderMode.Opaque => (1, 0, true, 2000, "Opaque"), JalletixSurfaceRenderMode.Cutout => (1, 0, true, 2450, "TransparentCutout"), JalletixSurfaceRenderMode.FluidTransparent => (5, 10, false, 3000, "Transparent"), _ => throw new ArgumentOutOfRangeException(nameof(Mode)) };
        static void OptionalTexture(Material Profile, string Name)
        {
            var Texture = Profile.GetTexture(Name);
            // No texture is accepted. A reference reported as destroyed, or any texture that is
            // not a Texture2D, throws.
            if (JalletixAuthoringValueContract.DestroyedReference(Texture) || (Texture && Texture is not Texture2D)) throw new ArgumentException("Surface property '" + Name + "' needs a 2D texture or no texture.", nameof(Profile));
        }
    }

    /// <summary>Surface texture overlay with optional imported curvature.</summary>
    [DisallowMultipleComponent, AddComponentMenu("JALLETIX/Visuals/Surface Textures")]
    public sealed class JalletixSurfaceTextureAuthoring : MonoBehaviour
    {
        [SerializeField] JalletixSurfaceTarget TargetValue;
        [SerializeField] JalletixSurfaceCoordinates CoordinatesValue;
        [SerializeField] Material MaterialValue;
        [SerializeField] Renderer[] RenderersValue = Array.Empty<Renderer>();
        [SerializeField] int[] SlotsValue = Array.Empty<int>();
        [SerializeField] JALLETIXNativeResolver FluidSourceValue;
        [HideInInspector, SerializeField] int BundleBakeVersion;
        /// <summary>
        /// The bake record matches a mesh only while BundleBakeVersion equals the contract's
        /// BakeVersion and the mesh appears in this array.
        /// </summary>
        [HideInInspector, SerializeField] Mesh[] BundleBakedMeshes = Array.Empty<Mesh>();

        public JalletixSurfaceTarget Target => TargetValue;
        public JalletixSurfaceCoordinates Coordinates => CoordinatesValue;
        public Material Material => MaterialValue; public IReadOnlyList<Renderer> Renderers => RenderersValue; public IReadOnlyList<int> Slots => SlotsValue; public JALLETIXNativeResolver FluidSource => FluidSourceValue;
        public bool HasPreparedCurvature(Mesh Mesh) => BundleBakeVersion == JalletixSurfaceProfileContract.BakeVersion && Array.IndexOf(BundleBakedMeshes, Mesh) >= 0;
    }
}
