// Stand-in for UnityEngine.Bounds, BoundsInt, Rect, RectInt, Ray, Pose, Color, Color32, ColorSpace,
// Gradient (with its keys) and LayerMask.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    [Serializable]
    public struct Bounds : IEquatable<Bounds>
    {
        private Vector3 m_Center;
        private Vector3 m_Extents;

        public Bounds(Vector3 center, Vector3 size)
        {
            m_Center = center;
            m_Extents = size * 0.5f;
        }

        public Vector3 center
        {
            get => m_Center;
            set => m_Center = value;
        }

        public Vector3 size
        {
            get => m_Extents * 2f;
            set => m_Extents = value * 0.5f;
        }

        public Vector3 extents
        {
            get => m_Extents;
            set => m_Extents = value;
        }

        public Vector3 min
        {
            get => m_Center - m_Extents;
            set => SetMinMax(value, max);
        }

        public Vector3 max
        {
            get => m_Center + m_Extents;
            set => SetMinMax(min, value);
        }

        public void SetMinMax(Vector3 min, Vector3 max)
        {
            m_Extents = (max - min) * 0.5f;
            m_Center = min + m_Extents;
        }

        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));

        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.m_Center - bounds.m_Extents);
            Encapsulate(bounds.m_Center + bounds.m_Extents);
        }

        public void Expand(float amount) => m_Extents += new Vector3(amount, amount, amount) * 0.5f;

        public void Expand(Vector3 amount) => m_Extents += amount * 0.5f;

        public bool Contains(Vector3 point)
        {
            Vector3 Min = min, Max = max;
            return point.x >= Min.x && point.x <= Max.x && point.y >= Min.y && point.y <= Max.y && point.z >= Min.z && point.z <= Max.z;
        }

        public bool Intersects(Bounds bounds)
        {
            Vector3 AMin = min, AMax = max, BMin = bounds.min, BMax = bounds.max;
            return AMin.x <= BMax.x && AMax.x >= BMin.x && AMin.y <= BMax.y && AMax.y >= BMin.y && AMin.z <= BMax.z && AMax.z >= BMin.z;
        }

        public Vector3 ClosestPoint(Vector3 point) => Vector3.Min(Vector3.Max(point, min), max);

        public float SqrDistance(Vector3 point) => (ClosestPoint(point) - point).sqrMagnitude;

        public bool IntersectRay(Ray ray) => IntersectRay(ray, out _);

        public bool IntersectRay(Ray ray, out float distance)
        {
            float Near = float.NegativeInfinity, Far = float.PositiveInfinity;
            Vector3 Min = min, Max = max;
            for (int Axis = 0; Axis < 3; Axis++)
            {
                float Origin = ray.origin[Axis], Direction = ray.direction[Axis];
                if (MathF.Abs(Direction) < 1e-12f)
                {
                    if (Origin < Min[Axis] || Origin > Max[Axis])
                    {
                        distance = 0f;
                        return false;
                    }
                    continue;
                }
                float T1 = (Min[Axis] - Origin) / Direction, T2 = (Max[Axis] - Origin) / Direction;
                Near = MathF.Max(Near, MathF.Min(T1, T2));
                Far = MathF.Min(Far, MathF.Max(T1, T2));
            }
            bool Hit = Far >= MathF.Max(Near, 0f);
            distance = Hit ? MathF.Max(Near, 0f) : 0f;
            return Hit;
        }

        public static bool operator ==(Bounds lhs, Bounds rhs) => lhs.m_Center == rhs.m_Center && lhs.m_Extents == rhs.m_Extents;
        public static bool operator !=(Bounds lhs, Bounds rhs) => !(lhs == rhs);
        public bool Equals(Bounds other) => m_Center.Equals(other.m_Center) && m_Extents.Equals(other.m_Extents);
        public override bool Equals(object other) => other is Bounds B && Equals(B);
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
    }

    [Serializable]
    public struct BoundsInt : IEquatable<BoundsInt>
    {
        public Vector3Int position;
        public Vector3Int size;

        public BoundsInt(Vector3Int position, Vector3Int size)
        {
            this.position = position;
            this.size = size;
        }

        public Vector3Int min => position;
        public Vector3Int max => position + size;

        public bool Contains(Vector3Int p) =>
            p.x >= position.x && p.y >= position.y && p.z >= position.z && p.x < max.x && p.y < max.y && p.z < max.z;

        public bool Equals(BoundsInt other) => position == other.position && size == other.size;
        public override bool Equals(object other) => other is BoundsInt B && Equals(B);
        public override int GetHashCode() => HashCode.Combine(position, size);
    }

    [Serializable]
    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin, m_YMin, m_Width, m_Height;

        public Rect(float x, float y, float width, float height)
        {
            m_XMin = x;
            m_YMin = y;
            m_Width = width;
            m_Height = height;
        }

        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y)
        {
        }

        public static Rect zero => new Rect(0f, 0f, 0f, 0f);

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => m_XMin; set => m_XMin = value; }
        public float y { get => m_YMin; set => m_YMin = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }

        public Vector2 position
        {
            get => new Vector2(m_XMin, m_YMin);
            set
            {
                m_XMin = value.x;
                m_YMin = value.y;
            }
        }

        public Vector2 size
        {
            get => new Vector2(m_Width, m_Height);
            set
            {
                m_Width = value.x;
                m_Height = value.y;
            }
        }

        public Vector2 center
        {
            get => new Vector2(m_XMin + m_Width / 2f, m_YMin + m_Height / 2f);
            set
            {
                m_XMin = value.x - m_Width / 2f;
                m_YMin = value.y - m_Height / 2f;
            }
        }

        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }

        public float xMin
        {
            get => m_XMin;
            set
            {
                float OldMax = xMax;
                m_XMin = value;
                m_Width = OldMax - m_XMin;
            }
        }

        public float yMin
        {
            get => m_YMin;
            set
            {
                float OldMax = yMax;
                m_YMin = value;
                m_Height = OldMax - m_YMin;
            }
        }

        public float xMax { get => m_Width + m_XMin; set => m_Width = value - m_XMin; }
        public float yMax { get => m_Height + m_YMin; set => m_Height = value - m_YMin; }

        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        public bool Contains(Vector3 point) => Contains(new Vector2(point.x, point.y));

        public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect lhs, Rect rhs) => lhs.Equals(rhs);
        public static bool operator !=(Rect lhs, Rect rhs) => !lhs.Equals(rhs);
        public bool Equals(Rect other) => m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
        public override bool Equals(object other) => other is Rect R && Equals(R);
        public override int GetHashCode() => HashCode.Combine(m_XMin, m_YMin, m_Width, m_Height);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    [Serializable]
    public struct RectInt : IEquatable<RectInt>
    {
        public int x;
        public int y;
        public int width;
        public int height;

        public RectInt(int xMin, int yMin, int width, int height)
        {
            x = xMin;
            y = yMin;
            this.width = width;
            this.height = height;
        }

        public int xMin => Math.Min(x, x + width);
        public int yMin => Math.Min(y, y + height);
        public int xMax => Math.Max(x, x + width);
        public int yMax => Math.Max(y, y + height);

        public bool Contains(Vector2Int position) =>
            position.x >= xMin && position.y >= yMin && position.x < xMax && position.y < yMax;

        public bool Equals(RectInt other) => x == other.x && y == other.y && width == other.width && height == other.height;
        public override bool Equals(object other) => other is RectInt R && Equals(R);
        public override int GetHashCode() => HashCode.Combine(x, y, width, height);
    }

    public struct Ray
    {
        private Vector3 m_Origin;
        private Vector3 m_Direction;

        public Ray(Vector3 origin, Vector3 direction)
        {
            m_Origin = origin;
            m_Direction = direction.normalized;
        }

        public Vector3 origin
        {
            get => m_Origin;
            set => m_Origin = value;
        }

        public Vector3 direction
        {
            get => m_Direction;
            set => m_Direction = value.normalized;
        }

        public Vector3 GetPoint(float distance) => m_Origin + m_Direction * distance;

        public override string ToString() => "Origin: " + m_Origin + ", Dir: " + m_Direction;
    }

    [Serializable]
    public struct Pose : IEquatable<Pose>
    {
        public Vector3 position;
        public Quaternion rotation;

        public Pose(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public static Pose identity => new Pose(Vector3.zero, Quaternion.identity);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Pose GetTransformedBy(Pose lhs) => new Pose(lhs.position + lhs.rotation * position, lhs.rotation * rotation);

        public Pose GetTransformedBy(Transform lhs) =>
            new Pose(lhs.TransformPoint(position), lhs.rotation * rotation);

        public static bool operator ==(Pose a, Pose b) => a.position == b.position && a.rotation == b.rotation;
        public static bool operator !=(Pose a, Pose b) => !(a == b);
        public bool Equals(Pose other) => position.Equals(other.position) && rotation.Equals(other.rotation);
        public override bool Equals(object obj) => obj is Pose P && Equals(P);
        public override int GetHashCode() => HashCode.Combine(position, rotation);
        public override string ToString() => "(" + position + ", " + rotation + ")";
    }

    public enum ColorSpace
    {
        Uninitialized = -1,
        Gamma = 0,
        Linear = 1
    }

    [Serializable]
    public struct Color : IEquatable<Color>, IFormattable
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public Color(float r, float g, float b) : this(r, g, b, 1f)
        {
        }

        public float this[int index]
        {
            get => index switch
            {
                0 => r,
                1 => g,
                2 => b,
                3 => a,
                _ => throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!")
            };
            set
            {
                switch (index)
                {
                    case 0: r = value; break;
                    case 1: g = value; break;
                    case 2: b = value; break;
                    case 3: a = value; break;
                    default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!");
                }
            }
        }

        public static Color red => new Color(1f, 0f, 0f, 1f);
        public static Color green => new Color(0f, 1f, 0f, 1f);
        public static Color blue => new Color(0f, 0f, 1f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color yellow => new Color(1f, 0.92156863f, 0.015686275f, 1f);
        public static Color cyan => new Color(0f, 1f, 1f, 1f);
        public static Color magenta => new Color(1f, 0f, 1f, 1f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f, 1f);
        public static Color grey => gray;
        public static Color clear => new Color(0f, 0f, 0f, 0f);

        private static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
        private static float ToGamma(float c) => c <= 0.0031308f ? c * 12.92f : 1.055f * MathF.Pow(c, 1f / 2.4f) - 0.055f;

        public Color linear => new Color(ToLinear(r), ToLinear(g), ToLinear(b), a);
        public Color gamma => new Color(ToGamma(r), ToGamma(g), ToGamma(b), a);

        public static Color Lerp(Color a, Color b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));

        public static Color LerpUnclamped(Color a, Color b, float t) =>
            new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);

        public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
        public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
        public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
        public static Color operator *(float b, Color a) => a * b;
        public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);
        public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
        public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);
        public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
        public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

        public bool Equals(Color other) => r.Equals(other.r) && g.Equals(other.g) && b.Equals(other.b) && a.Equals(other.a);
        public override bool Equals(object other) => other is Color C && Equals(C);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => ToString(null, null);

        public string ToString(string format, IFormatProvider formatProvider)
        {
            format ??= "F3";
            formatProvider ??= CultureInfo.InvariantCulture.NumberFormat;
            return "RGBA(" + r.ToString(format, formatProvider) + ", " + g.ToString(format, formatProvider) + ", " +
                   b.ToString(format, formatProvider) + ", " + a.ToString(format, formatProvider) + ")";
        }
    }

    [Serializable]
    public struct Color32 : IEquatable<Color32>
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        private static byte ToByte(float value) => (byte)MathF.Round(Mathf.Clamp01(value) * 255f);

        public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

        public bool Equals(Color32 other) => r == other.r && g == other.g && b == other.b && a == other.a;
        public override bool Equals(object obj) => obj is Color32 C && Equals(C);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => "RGBA(" + r + ", " + g + ", " + b + ", " + a + ")";
    }

    public enum GradientMode
    {
        Blend = 0,
        Fixed = 1,
        PerceptualBlend = 2
    }

    [Serializable]
    public struct GradientColorKey
    {
        public Color color;
        public float time;

        public GradientColorKey(Color col, float time)
        {
            color = col;
            this.time = time;
        }
    }

    [Serializable]
    public struct GradientAlphaKey
    {
        public float alpha;
        public float time;

        public GradientAlphaKey(float alpha, float time)
        {
            this.alpha = alpha;
            this.time = time;
        }
    }

    [Serializable]
    public class Gradient : IEquatable<Gradient>
    {
        private GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
        private GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

        public GradientMode mode { get; set; }

        public ColorSpace colorSpace { get; set; } = ColorSpace.Gamma;

        public GradientColorKey[] colorKeys
        {
            get => (GradientColorKey[])m_ColorKeys.Clone();
            // Keys are only copied and sorted by time, with no cap on their number, while Unity
            // allows at most eight color keys and eight alpha keys and rejects longer arrays.
            set => m_ColorKeys = Sorted(value, k => k.time);
        }

        public GradientAlphaKey[] alphaKeys
        {
            get => (GradientAlphaKey[])m_AlphaKeys.Clone();
            set => m_AlphaKeys = Sorted(value, k => k.time);
        }

        private static T[] Sorted<T>(T[] keys, Func<T, float> time)
        {
            var Copy = (T[])(keys ?? Array.Empty<T>()).Clone();
            Array.Sort(Copy, (x, y) => time(x).CompareTo(time(y)));
            return Copy;
        }

        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
        {
            this.colorKeys = colorKeys;
            this.alphaKeys = alphaKeys;
        }

        private static float Blend(float t, int count, Func<int, float> time, out int lower)
        {
            lower = 0;
            if (count == 0)
                return 0f;
            if (t <= time(0))
                return 0f;
            for (int Index = 0; Index < count - 1; Index++)
            {
                if (t <= time(Index + 1))
                {
                    lower = Index;
                    float Span = time(Index + 1) - time(Index);
                    return Span <= 0f ? 1f : (t - time(Index)) / Span;
                }
            }
            lower = count - 1;
            return 0f;
        }

        public Color Evaluate(float time)
        {
            GradientColorKey[] C = m_ColorKeys;
            GradientAlphaKey[] A = m_AlphaKeys;
            Color Result = Color.white;
            if (C.Length > 0)
            {
                float T = Blend(time, C.Length, i => C[i].time, out int Lower);
                Color Low = C[Lower].color;
                Color High = C[Math.Min(Lower + 1, C.Length - 1)].color;
                // PerceptualBlend takes the same plain linear lerp as Blend, and colorSpace is
                // never read, unlike Unity, which blends PerceptualBlend keys in a perceptual
                // space and uses colorSpace to pick the space for blending.
                Result = mode == GradientMode.Fixed ? (T > 0f ? High : Low) : Color.LerpUnclamped(Low, High, T);
            }
            if (A.Length > 0)
            {
                float T = Blend(time, A.Length, i => A[i].time, out int Lower);
                float Low = A[Lower].alpha;
                float High = A[Math.Min(Lower + 1, A.Length - 1)].alpha;
                Result.a = mode == GradientMode.Fixed ? (T > 0f ? High : Low) : Mathf.LerpUnclamped(Low, High, T);
            }
            return Result;
        }

        public bool Equals(Gradient other) =>
            other != null && mode == other.mode && colorSpace == other.colorSpace &&
            ((IStructuralEquatable)m_ColorKeys).Equals(other.m_ColorKeys, EqualityComparer<object>.Default) &&
            ((IStructuralEquatable)m_AlphaKeys).Equals(other.m_AlphaKeys, EqualityComparer<object>.Default);

        public override bool Equals(object obj) => obj is Gradient Other && Equals(Other);

        public override int GetHashCode() => HashCode.Combine(mode, colorSpace, m_ColorKeys.Length, m_AlphaKeys.Length);
    }

    [Serializable]
    public struct LayerMask
    {
        private int m_Mask;

        /// <summary>Layer names by index: the engine's built-in layers and the game's named layers.</summary>
        public static readonly string[] LayerNames = BuildNames();

        /// <summary>
        /// Layer names come from this fixed table, unlike Unity, which reads them from the
        /// project's Tags and Layers settings; NameToLayer, LayerToName and GetMask see only these
        /// names, and every slot left null counts as unnamed.
        /// </summary>
        private static string[] BuildNames()
        {
            var Names = new string[32];
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
            Names[20] = "Terrain";
            Names[21] = "Map";
            return Names;
        }

        public int value
        {
            get => m_Mask;
            set => m_Mask = value;
        }

        public static implicit operator int(LayerMask mask) => mask.m_Mask;

        public static implicit operator LayerMask(int intVal) => new LayerMask { m_Mask = intVal };

        public static int NameToLayer(string layerName) => Array.IndexOf(LayerNames, layerName);

        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? LayerNames[layer] ?? "" : "";

        public static int GetMask(params string[] layerNames)
        {
            int Mask = 0;
            foreach (string Name in layerNames ?? Array.Empty<string>())
            {
                int Layer = NameToLayer(Name);
                if (Layer != -1)
                    Mask |= 1 << Layer;
            }
            return Mask;
        }
    }
}
