/*
 * Snapshots a SegmentPort against a template root and later proves the port is unchanged before it
 * is serialized. Create computes the port's pose in root space, rejects poses ManifestEncoding
 * cannot encode or a zero rotation, and wraps the port transform in a TransformBinding. Validate
 * re-reads the live port and throws if its kind, connector, registered flag, transform, ownership
 * or pose differ from that snapshot. WriteManifest then writes the captured values, not the live
 * ones.
 */
using System;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class PortBinding
{
    private readonly TransformBinding Binding;
    private readonly SegmentPort Port;
    private readonly SegmentPortKind Kind;
    /// <summary>
    /// Root-space pose fixed at Create; it is the baseline Validate compares against and the value
    /// WriteManifest emits.
    /// </summary>
    private readonly Pose LocalPoseValue;

    private PortBinding(
        TransformBinding Binding,
        SegmentPort Port,
        SegmentPortKind Kind,
        string ConnectorValue,
        Pose LocalPoseValue)
    {
        this.Binding = Binding;
        this.Port = Port;
        this.Kind = Kind;
        Connector = ConnectorValue;
        this.LocalPoseValue = LocalPoseValue;
    }

    internal string Connector { get; }
    internal Pose LocalPose => LocalPoseValue;
    internal Transform Source => Binding.Source;

    internal Transform ResolveValidated(
        Transform TemplateRoot,
        string Id,
        string Name)
    {
        return Binding.ResolveValidated(TemplateRoot, Id, Name);
    }

    internal static PortBinding Create(Transform TemplateRoot, SegmentPort Port)
    {
        // Position goes through InverseTransformPoint, so root scale affects it; rotation is
        // root-inverse times port rotation, e.g. root and port both turned 90° about Y give
        // identity.
        Pose LocalPoseValue = new Pose(
            TemplateRoot.InverseTransformPoint(Port.transform.position),
            Quaternion.Inverse(TemplateRoot.rotation) * Port.transform.rotation);
        // An all-zero quaternion, such as default(Quaternion), is not a rotation, so it is refused
        // alongside unencodable components.
        if (!ManifestEncoding.CanEncode(LocalPoseValue.position.x) ||
            !ManifestEncoding.CanEncode(LocalPoseValue.position.y) ||
            !ManifestEncoding.CanEncode(LocalPoseValue.position.z) ||
            !ManifestEncoding.CanEncode(LocalPoseValue.rotation.x) ||
            !ManifestEncoding.CanEncode(LocalPoseValue.rotation.y) ||
            !ManifestEncoding.CanEncode(LocalPoseValue.rotation.z) ||
            !ManifestEncoding.CanEncode(LocalPoseValue.rotation.w) ||
            (LocalPoseValue.rotation.x == 0f &&
                LocalPoseValue.rotation.y == 0f &&
                LocalPoseValue.rotation.z == 0f &&
                LocalPoseValue.rotation.w == 0f))
        {
            throw new ArgumentException(
                "A segment port pose must be finite, within the manifest range, and have a nonzero rotation.",
                nameof(Port));
        }
        TransformBinding Binding = TransformBinding.Create(
            TemplateRoot,
            Port.transform);
        return new PortBinding(
            Binding,
            Port,
            Port.Kind,
            Port.Connector,
            LocalPoseValue);
    }

    internal void Validate(
        Transform TemplateRoot,
        string Id,
        SegmentPortKind ExpectedKind,
        Transform SegmentParentValue,
        Transform SegmentCampfireValue)
    {
        // Kind is checked twice: the stored kind must match the slot being validated, and the live
        // port must still report that kind; a destroyed Port fails Unity's bool test.
        if (!Port ||
            Kind != ExpectedKind ||
            !Port.Registered ||
            Port.Kind != Kind ||
            !string.Equals(
                Port.Connector,
                Connector,
                StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                $"Registered segment '{Id}' changed its {ExpectedKind} SegmentPort contract before sealing.");
        }
        Binding.Validate(TemplateRoot, Id, $"{ExpectedKind} port");
        Transform Source = Binding.Source;
        if (Port.transform != Source ||
            TransformOwnership.Contains(SegmentParentValue, Source) ||
            TransformOwnership.Contains(SegmentCampfireValue, Source) ||
            TransformOwnership.HasPropSpawnerInPath(TemplateRoot, Source))
        {
            throw new InvalidOperationException(
                $"Registered segment '{Id}' changed its {ExpectedKind} SegmentPort ownership before sealing.");
        }
        Pose CurrentPose = new Pose(
            TemplateRoot.InverseTransformPoint(Source.position),
            Quaternion.Inverse(TemplateRoot.rotation) * Source.rotation);
        // Equals compares components exactly, so any drift, even float rounding, or a sign-flipped
        // but equivalent quaternion, counts as a change.
        if (!CurrentPose.position.Equals(LocalPoseValue.position) ||
            !CurrentPose.rotation.Equals(LocalPoseValue.rotation))
        {
            throw new InvalidOperationException(
                "Registered segment '" + Id + "' changed a port pose before sealing.");
        }
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        Binding.WriteManifest(Writer);
        // Field order here is the port's manifest layout; the connector goes out as a
        // length-prefixed string.
        Writer.Write((int)Kind);
        Writer.Write(Connector);
        ManifestEncoding.WritePose(Writer, LocalPoseValue);
    }
}
