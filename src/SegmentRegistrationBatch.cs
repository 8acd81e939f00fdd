/*
 * Holds validated definitions for custom biomes and segments and the batch of registered biomes,
 * segments and groups. Both definition constructors throw ArgumentNullException for missing
 * required inputs and leave Behavior and AuthoringAnchors unchecked. The batch only stores its
 * arrays and hands group manifest writing to SegmentRegistry.
 */
using System;
using System.IO;

namespace JALLETIX.Library;

internal sealed class CustomBiomeDefinition
{
    internal CustomBiomeDefinition(
        string Id,
        string Revision,
        DayNightProfile DayNightProfile,
        JalletixBiomeBehavior Behavior)
    {
        this.Id = Id ?? throw new ArgumentNullException(nameof(Id));
        this.Revision = Revision ?? throw new ArgumentNullException(nameof(Revision));
        // The negation uses the profile type's bool conversion, so whatever that test rejects is
        // reported as a null argument.
        if (!DayNightProfile)
        {
            throw new ArgumentNullException(nameof(DayNightProfile));
        }
        this.DayNightProfile = DayNightProfile;
        this.Behavior = Behavior;
    }

    internal string Id { get; }
    internal string Revision { get; }
    internal DayNightProfile DayNightProfile { get; }
    internal JalletixBiomeBehavior Behavior { get; }
}

internal sealed class CustomSegmentDefinition
{
    internal CustomSegmentDefinition(
        string Id,
        string Revision,
        string SegmentTypeId,
        string BiomeId,
        UnityEngine.GameObject Template,
        CustomSegmentRuntime Runtime,
        JalletixBiomePrefabAnchors AuthoringAnchors)
    {
        this.Id = Id ?? throw new ArgumentNullException(nameof(Id));
        this.Revision = Revision ?? throw new ArgumentNullException(nameof(Revision));
        this.SegmentTypeId = SegmentTypeId ?? throw new ArgumentNullException(nameof(SegmentTypeId));
        this.BiomeId = BiomeId ?? throw new ArgumentNullException(nameof(BiomeId));
        // For a GameObject this test also fails on a destroyed object, which is then reported as a
        // null argument too.
        if (!Template)
        {
            throw new ArgumentNullException(nameof(Template));
        }
        this.Template = Template;
        if (!Runtime)
        {
            throw new ArgumentNullException(nameof(Runtime));
        }
        this.Runtime = Runtime;
        this.AuthoringAnchors = AuthoringAnchors;
    }

    internal string Id { get; }
    internal string Revision { get; }
    internal string SegmentTypeId { get; }
    internal string BiomeId { get; }
    internal UnityEngine.GameObject Template { get; }
    internal CustomSegmentRuntime Runtime { get; }
    /// <summary>
    /// These forward to Runtime on every read, so they reflect the runtime's current values rather
    /// than ones captured at construction.
    /// </summary>
    internal UnityEngine.GameObject SegmentParent => Runtime.SegmentParent;
    internal UnityEngine.GameObject SegmentCampfire => Runtime.SegmentCampfire;
    internal FogSphereOrigin FogOrigin => Runtime.FogOrigin;
    internal FogCutoutZone FogCutout => Runtime.FogCutout;
    internal MountainProgressHandler.ProgressPoint ProgressPoint =>
        Runtime.ProgressPoint;
    internal JalletixBiomePrefabAnchors AuthoringAnchors { get; }
}

internal sealed class SegmentRegistrationBatch
{
    internal SegmentRegistrationBatch(
        RegisteredBiome[] Biomes,
        RegisteredSegment[] Segments,
        RegisteredBiomeGroup[] Groups)
    {
        // Array references are stored as given, so later changes to a caller's array show up in
        // the batch.
        this.Biomes = Biomes;
        this.Segments = Segments;
        this.Groups = Groups;
    }

    internal RegisteredBiome[] Biomes { get; }
    internal RegisteredSegment[] Segments { get; }
    internal RegisteredBiomeGroup[] Groups { get; }

    internal void WriteGroupManifest(BinaryWriter Writer)
    {
        // Only Groups reaches the manifest here; Biomes and Segments are not written by this
        // method.
        SegmentRegistry.WriteGroupManifest(Writer, Groups);
    }
}
