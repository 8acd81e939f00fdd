/*
 * A serializable sphere or box volume, plus a point test that first converts a world point into
 * the root's local space. Size and radius are measured in that local space, so the root's scale
 * affects the tested region.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Center, size and radius are in the local space of the root transform passed to
/// JalletixZoneMath.Contains.
/// </summary>
[Serializable]
public struct JalletixZoneVolume
{
    [SerializeField]
    private JalletixZoneShape shape;

    [SerializeField]
    private Vector3 center;

    [SerializeField]
    private Vector3 size;

    [SerializeField]
    [Min(0f)]
    private float radius;

    internal JalletixZoneVolume(JalletixZoneShape Shape, Vector3 Center, Vector3 Size, float Radius)
    {
        shape = Shape;
        center = Center;
        size = Size;
        radius = Radius;
    }

    public JalletixZoneShape Shape => shape;

    public Vector3 Center => center;

    public Vector3 Size => size;

    public float Radius => radius;
}

internal static class JalletixZoneMath
{
    internal static bool Contains(Transform root, JalletixZoneVolume volume, Vector3 worldPoint)
    {
        return Contains(volume, root.InverseTransformPoint(worldPoint));
    }

    internal static bool Contains(JalletixZoneVolume Volume, Vector3 LocalPoint)
    {
        Vector3 offset = LocalPoint - Volume.Center;
        // Every shape other than Sphere is tested as an axis-aligned box.
        if (Volume.Shape == JalletixZoneShape.Sphere)
        {
            // Compares squared lengths to avoid a square root. Points exactly on the surface count
            // as inside.
            return offset.sqrMagnitude <= Volume.Radius * Volume.Radius;
        }

        // Size holds full extents. For example, a size of (2,4,2) accepts offsets up to 1, 2 and 1
        // on each axis.
        Vector3 half = Volume.Size * 0.5f;
        return Mathf.Abs(offset.x) <= half.x &&
               Mathf.Abs(offset.y) <= half.y &&
               Mathf.Abs(offset.z) <= half.z;
    }
}
