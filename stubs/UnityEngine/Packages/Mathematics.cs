// Stand-in for the Unity.Mathematics package: the vector, integer, half-precision and quaternion
// value types the plug-in uses, with their plain arithmetic and conversions to the engine's types.
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace Unity.Mathematics
{
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct float2 : IEquatable<float2>
    {
        public float x;
        public float y;

        public float2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static implicit operator Vector2(float2 v) => new Vector2(v.x, v.y);
        public static implicit operator float2(Vector2 v) => new float2(v.x, v.y);

        public bool Equals(float2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is float2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"float2({x}f, {y}f)";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct float3 : IEquatable<float3>
    {
        public static readonly float3 zero = default;

        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new float3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new float3(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float b) => new float3(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new float3(a.x / b, a.y / b, a.z / b);

        public bool Equals(float3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is float3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct float4 : IEquatable<float4>
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static implicit operator Vector4(float4 v) => new Vector4(v.x, v.y, v.z, v.w);
        public static implicit operator float4(Vector4 v) => new float4(v.x, v.y, v.z, v.w);

        public bool Equals(float4 other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object obj) => obj is float4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => $"float4({x}f, {y}f, {z}f, {w}f)";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct int2 : IEquatable<int2>
    {
        public int x;
        public int y;

        public int2(int x, int y)
        {
            this.x = x;
            this.y = y;
        }

        public static int2 operator +(int2 a, int2 b) => new int2(a.x + b.x, a.y + b.y);
        public static int2 operator -(int2 a, int2 b) => new int2(a.x - b.x, a.y - b.y);

        public bool Equals(int2 other) => x == other.x && y == other.y;
        public override bool Equals(object obj) => obj is int2 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"int2({x}, {y})";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct int3 : IEquatable<int3>
    {
        public int x;
        public int y;
        public int z;

        public int3(int x, int y, int z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static explicit operator int3(uint3 v) => new int3((int)v.x, (int)v.y, (int)v.z);

        public static int3 operator +(int3 a, int3 b) => new int3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static int3 operator -(int3 a, int3 b) => new int3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static int3 operator *(int3 a, int b) => new int3(a.x * b, a.y * b, a.z * b);
        public static int3 operator /(int3 a, int b) => new int3(a.x / b, a.y / b, a.z / b);

        public bool Equals(int3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is int3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"int3({x}, {y}, {z})";
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct uint3 : IEquatable<uint3>
    {
        public uint x;
        public uint y;
        public uint z;

        public uint3(uint x, uint y, uint z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static explicit operator uint3(int3 v) => new uint3((uint)v.x, (uint)v.y, (uint)v.z);

        public bool Equals(uint3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object obj) => obj is uint3 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"uint3({x}, {y}, {z})";
    }

    /// <summary>An IEEE 754 binary16 value held in its 16 bits.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct half : IEquatable<half>
    {
        public ushort value;

        public half(float v)
        {
            value = BitConverter.HalfToUInt16Bits((Half)v);
        }

        public static explicit operator half(float v) => new half(v);
        public static explicit operator half(double v) => new half((float)v);
        public static implicit operator float(half v) => (float)BitConverter.UInt16BitsToHalf(v.value);
        public static implicit operator double(half v) => (float)v;

        public bool Equals(half other) => value == other.value;
        public override bool Equals(object obj) => obj is half other && Equals(other);
        public override int GetHashCode() => value;
        public override string ToString() => ((float)this).ToString();
    }

    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct half4 : IEquatable<half4>
    {
        public half x;
        public half y;
        public half z;
        public half w;

        public half4(half x, half y, half z, half w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public bool Equals(half4 other) => x.Equals(other.x) && y.Equals(other.y) && z.Equals(other.z) && w.Equals(other.w);
        public override bool Equals(object obj) => obj is half4 other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(x.value, y.value, z.value, w.value);
        public override string ToString() => $"half4({(float)x}, {(float)y}, {(float)z}, {(float)w})";
    }

    /// <summary>A rotation as the four components of a unit quaternion.</summary>
    [Serializable]
    [StructLayout(LayoutKind.Sequential)]
    public struct quaternion : IEquatable<quaternion>
    {
        public static readonly quaternion identity = new quaternion(0f, 0f, 0f, 1f);

        public float4 value;

        public quaternion(float x, float y, float z, float w)
        {
            value = new float4(x, y, z, w);
        }

        public quaternion(float4 value)
        {
            this.value = value;
        }

        public static implicit operator Quaternion(quaternion q) => new Quaternion(q.value.x, q.value.y, q.value.z, q.value.w);
        public static implicit operator quaternion(Quaternion q) => new quaternion(q.x, q.y, q.z, q.w);

        public bool Equals(quaternion other) => value.Equals(other.value);
        public override bool Equals(object obj) => obj is quaternion other && Equals(other);
        public override int GetHashCode() => value.GetHashCode();
        public override string ToString() => $"quaternion({value.x}f, {value.y}f, {value.z}f, {value.w}f)";
    }

    /// <summary>The plain vector maths the spline stand-in needs.</summary>
    internal static class math
    {
        public static float dot(float3 a, float3 b) => a.x * b.x + a.y * b.y + a.z * b.z;

        public static float length(float3 v) => MathF.Sqrt(dot(v, v));

        public static float distance(float3 a, float3 b) => length(b - a);

        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;

        /// <summary>Rotates v by the unit quaternion q.</summary>
        public static float3 rotate(quaternion q, float3 v)
        {
            var u = new float3(q.value.x, q.value.y, q.value.z);
            float s = q.value.w;
            float3 t = cross(u, v) * 2f;
            return v + t * s + cross(u, t);
        }

        public static float3 cross(float3 a, float3 b) =>
            new float3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    }
}
