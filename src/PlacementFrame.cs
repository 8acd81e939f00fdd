/*
 * Maps points, directions, rotations, poses and bounds either by a plain Offset translation or by
 * a rotation about Pivot followed by Offset, and can map points back again.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    internal readonly struct PlacementFrame
    {
        private readonly bool HasRotation;
        private readonly Quaternion NormalizedRotation;
        private readonly Quaternion InverseRotation;

        /// <summary>
        /// Builds a translation-only frame; Rotation reports identity and Rotated reports false.
        /// </summary>
        internal PlacementFrame(Vector3 Offset)
        {
            Pivot = Vector3.zero;
            this.Offset = Offset;
            NormalizedRotation = Quaternion.identity;
            InverseRotation = Quaternion.identity;
            HasRotation = false;
        }

        /// <summary>
        /// Normalizes the rotation once and caches its inverse for InversePoint.
        /// </summary>
        internal PlacementFrame(Vector3 Pivot, Vector3 Offset, Quaternion Rotation)
        {
            this.Pivot = Pivot;
            this.Offset = Offset;
            NormalizedRotation = Rotation.normalized;
            InverseRotation = Quaternion.Inverse(NormalizedRotation);
            HasRotation = true;
        }

        internal Vector3 Pivot { get; }
        internal Vector3 Offset { get; }
        /// <summary>
        /// Checks HasRotation, so a default frame, whose stored quaternion is all zeros, still
        /// reports identity.
        /// </summary>
        internal Quaternion Rotation => HasRotation ? NormalizedRotation : Quaternion.identity;
        internal bool Rotated => HasRotation;

        internal Vector3 Point(Vector3 Value)
        {
            if (!HasRotation)
                return Value + Offset;
            // With pivot (1,0,0), offset (0,0,5), 90° about Y and value (2,0,0): the value
            // relative to the pivot is (1,0,0), which rotates to (0,0,-1), giving (1,0,4).
            return Pivot + Offset + NormalizedRotation * (Value - Pivot);
        }

        internal Vector3 InversePoint(Vector3 Value)
        {
            if (!HasRotation)
                return Value - Offset;
            // Undoes Point by removing the offset first and then rotating back about the pivot.
            return Pivot + InverseRotation * (Value - Pivot - Offset);
        }

        internal Vector3 Direction(Vector3 Value)
        {
            // Directions ignore Pivot and Offset.
            if (!HasRotation)
                return Value;
            return NormalizedRotation * Value;
        }

        internal Quaternion Rotate(Quaternion Value)
        {
            if (!HasRotation)
                return Value;
            return NormalizedRotation * Value;
        }

        internal UnityEngine.Pose Pose(UnityEngine.Pose Value)
        {
            return new UnityEngine.Pose(Point(Value.position), Rotate(Value.rotation));
        }

        internal Bounds TransformBounds(Bounds Value)
        {
            if (!HasRotation)
            {
                Value.center += Offset;
                return Value;
            }
            // Each rotated half-axis contributes its absolute components, so a box with extents
            // (1,1,1) turned 45° about Y gets x and z extents of about 1.414.
            var AxisX = NormalizedRotation * new Vector3(Value.extents.x, 0f, 0f);
            var AxisY = NormalizedRotation * new Vector3(0f, Value.extents.y, 0f);
            var AxisZ = NormalizedRotation * new Vector3(0f, 0f, Value.extents.z);
            Value.center = Point(Value.center);
            Value.extents = new Vector3(
                    Math.Abs(AxisX.x) + Math.Abs(AxisY.x) + Math.Abs(AxisZ.x),
                    Math.Abs(AxisX.y) + Math.Abs(AxisY.y) + Math.Abs(AxisZ.y),
                    Math.Abs(AxisX.z) + Math.Abs(AxisY.z) + Math.Abs(AxisZ.z));
            return Value;
        }
    }
}
