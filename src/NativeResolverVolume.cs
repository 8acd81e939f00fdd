using System;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// A resolver's zone volume in world space. The volume is authored in the local space of its root.
/// </summary>
internal static class NativeResolverVolume
{
    /// <summary>
    /// The world axis-aligned bounds of the volume under the root's position, rotation and scale:
    /// the transformed corners for a box, the transformed ellipsoid's extent for a sphere.
    /// </summary>
    internal static Bounds WorldBounds(Transform Root, JalletixZoneVolume Volume)
    {
        if (!Root) throw new ArgumentNullException(nameof(Root));
        Vector3 Center = Root.TransformPoint(Volume.Center);
        Vector3 X = Root.TransformVector(Vector3.right);
        Vector3 Y = Root.TransformVector(Vector3.up);
        Vector3 Z = Root.TransformVector(Vector3.forward);
        Vector3 Extents;
        if (Volume.Shape == JalletixZoneShape.Sphere)
        {
            float Radius = Volume.Radius;
            Extents = new Vector3(
                Radius * Mathf.Sqrt(X.x * X.x + Y.x * Y.x + Z.x * Z.x),
                Radius * Mathf.Sqrt(X.y * X.y + Y.y * Y.y + Z.y * Z.y),
                Radius * Mathf.Sqrt(X.z * X.z + Y.z * Y.z + Z.z * Z.z));
        }
        else
        {
            Vector3 Half = Volume.Size * 0.5f;
            Extents = new Vector3(
                Mathf.Abs(X.x) * Half.x + Mathf.Abs(Y.x) * Half.y + Mathf.Abs(Z.x) * Half.z,
                Mathf.Abs(X.y) * Half.x + Mathf.Abs(Y.y) * Half.y + Mathf.Abs(Z.y) * Half.z,
                Mathf.Abs(X.z) * Half.x + Mathf.Abs(Y.z) * Half.y + Mathf.Abs(Z.z) * Half.z);
        }
        return new Bounds(Center, Extents * 2f);
    }

    /// <summary>
    /// The world radius of a sphere volume. Throws for a box, or when the root's scale is not
    /// uniform, since the volume would then not be a sphere in world space.
    /// </summary>
    internal static float WorldSphereRadius(Transform Root, JalletixZoneVolume Volume)
    {
        if (!Root) throw new ArgumentNullException(nameof(Root));
        if (Volume.Shape != JalletixZoneShape.Sphere)
            throw new InvalidOperationException("A sphere resolver volume is required.");
        float X = Root.TransformVector(Vector3.right).magnitude;
        float Y = Root.TransformVector(Vector3.up).magnitude;
        float Z = Root.TransformVector(Vector3.forward).magnitude;
        float Largest = Mathf.Max(X, Mathf.Max(Y, Z));
        if (!(Largest > 0f) || float.IsInfinity(Largest) || Largest - Mathf.Min(X, Mathf.Min(Y, Z)) > Largest * 0.0001f)
            throw new InvalidOperationException("A sphere resolver volume needs a uniform, finite, nonzero world scale.");
        return Volume.Radius * Largest;
    }
}
