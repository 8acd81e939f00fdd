/*
 * Records a transform's local position, rotation and scale once, then lets callers confirm later
 * that the transform has not moved and write those recorded values into a binary manifest. Create
 * must come first; Validate and WriteManifest only use the values captured at that point.
 */
using System;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal readonly struct LocalTransformFingerprint
{
    private LocalTransformFingerprint(Vector3 Position, Quaternion Rotation, Vector3 Scale)
    {
        this.Position = Position;
        this.Rotation = Rotation;
        this.Scale = Scale;
    }

    private Vector3 Position { get; }

    private Quaternion Rotation { get; }

    private Vector3 Scale { get; }

    internal static LocalTransformFingerprint Create(Transform Value)
    {
        // Unity's bool conversion also rejects a destroyed transform, not only a null reference.
        if (!Value)
        {
            throw new ArgumentNullException(nameof(Value));
        }

        return new LocalTransformFingerprint(
            Value.localPosition,
            Value.localRotation,
            Value.localScale);
    }

    internal void Validate(Transform Value, BiomeId Id, string Name, bool Argument = false)
    {
        // Unity's == on Vector3 and Quaternion is approximate, so tiny float drift still passes. A
        // null or destroyed transform skips this block and throws.
        if (Value &&
            Value.localPosition == Position &&
            Value.localRotation == Rotation &&
            Value.localScale == Scale)
        {
            return;
        }

        string Message = string.Format(
            "Biome '{0}' changed its {1} local transform after staging.",
            Id,
            Name);
        // With Argument set, the caller gets an ArgumentException naming the parameter "source"
        // instead of an InvalidOperationException.
        if (Argument)
        {
            throw new ArgumentException(Message, "source");
        }

        throw new InvalidOperationException(Message);
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        ManifestEncoding.WriteVector(Writer, Position);
        // The rotation is written as four scalars in x, y, z, w order, so any reader must use the
        // same order.
        ManifestEncoding.WriteScalar(Writer, Rotation.x);
        ManifestEncoding.WriteScalar(Writer, Rotation.y);
        ManifestEncoding.WriteScalar(Writer, Rotation.z);
        ManifestEncoding.WriteScalar(Writer, Rotation.w);
        ManifestEncoding.WriteVector(Writer, Scale);
    }
}
