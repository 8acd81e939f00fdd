/*
 * Wraps the game's native Nadir segment (a VoidBiome) as a layout segment source by chaining
 * constructors, where each step derives one more value. The first takes the segment from the
 * biome, the next splits out its parent and campfire, the next picks the container, and the next
 * runs RequireNadirBindings. The last passes identity, fixtures, ports and the container's pose
 * and scale to the LayoutSegmentSource base. RequireNadirBindings checks the native hierarchy and
 * throws InvalidOperationException on any mismatch before anything is stored. FindPeak,
 * FindAmbience and BindVoidWater each pin down exactly one fixture, and NativeSegmentPorts builds
 * the bridge and ports.
 */
using System;
using System.Collections.Generic;
using Peak;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Native Nadir source behavior. Binds the native <see cref="MapHandler.MapSegment"/>
/// together with its hero title, player formation, gate, bridge, ambience
/// owner, and Void Water fixtures, and exposes the native segment's ports.
/// </summary>
internal sealed partial class NadirLayoutSegmentSource :
    LayoutSegmentSource,
    INativeMapSegmentSource,
    INativeLayoutSegmentSource
{
    /// <summary>
    /// Entry constructor: the biome's segment reference is required up front, because every later
    /// step reads fields from it.
    /// </summary>
    internal NadirLayoutSegmentSource(
        MapHandler Handler,
        VoidBiome Nadir)
        : this(
            Handler,
            Nadir,
            Nadir.segment ?? throw new InvalidOperationException(
                "PEAK's native Nadir segment reference is unavailable.")) { }

    /// <summary>
    /// Splits the segment into its parent and campfire objects so that the validation step and the
    /// base constructor both receive the same values.
    /// </summary>
    private NadirLayoutSegmentSource(
        MapHandler Handler,
        VoidBiome Nadir,
        MapHandler.MapSegment Segment)
        : this(
            Handler,
            Nadir,
            Segment,
            Segment._segmentParent,
            Segment._segmentCampfire) { }

    /// <summary>
    /// The container is the segment parent's own parent, as for the ordinary native segments; a
    /// missing segment parent is left for RequireNadirBindings to reject.
    /// </summary>
    private NadirLayoutSegmentSource(
        MapHandler Handler,
        VoidBiome Nadir,
        MapHandler.MapSegment Segment,
        GameObject SegmentParent,
        GameObject SegmentCampfire)
        : this(
            Handler,
            Nadir,
            Segment,
            SegmentParent,
            SegmentCampfire,
            SegmentParent ? SegmentParent.transform.parent ?? SegmentParent.transform : null) { }

    /// <summary>
    /// Validation runs while the this(...) arguments are evaluated, so it finishes before the base
    /// constructor runs; a failed check means no instance exists.
    /// </summary>
    private NadirLayoutSegmentSource(
        MapHandler Handler,
        VoidBiome Nadir,
        MapHandler.MapSegment Segment,
        GameObject SegmentParent,
        GameObject SegmentCampfire,
        Transform Container)
        : this(
            Handler,
            Nadir,
            Segment,
            SegmentParent,
            SegmentCampfire,
            Container,
            RequireNadirBindings(
                Nadir,
                Segment,
                SegmentParent,
                SegmentCampfire,
                Container)) { }

    /// <summary>
    /// Container cannot be null here, because it is null only when the segment parent is missing,
    /// which RequireNadirBindings rejects. The identity's last part is the biome enum as an
    /// integer; for example, a biome value of 5 gives "peak/biome-type/5". The forward axis comes
    /// from the map handler, and the pose and lossy scale come from the container's world
    /// transform.
    /// </summary>
    private NadirLayoutSegmentSource(
        MapHandler Handler,
        VoidBiome Nadir,
        MapHandler.MapSegment Segment,
        GameObject SegmentParent,
        GameObject SegmentCampfire,
        Transform Container,
        NadirBindings Bindings)
        : base(
            new NonMetadataLayoutSegmentIdentity(
                "Nadir",
                SegmentId.Nadir.Value,
                "peak/runtime-role/6",
                SegmentId.Nadir.Value,
                "peak/biome-type/" + (int)Segment._biome),
            SegmentParent,
            SegmentCampfire,
            Segment.wallNext,
            Segment.wallPrevious,
            Segment.reconnectSpawnPos,
            Segment._dayNightProfile,
            Container,
            Handler.transform.forward.normalized,
            Bindings.Ports.Start,
            "af.jalletix.library/connector/start/v1",
            Bindings.Ports.Entries,
            Bindings.Ports.Exits,
            new Pose(Container.position, Container.rotation),
            Container.lossyScale)
    {
        // Copies the validated bindings into read-only properties; they cannot change after
        // construction.
        NativeBiome = Segment._biome;
        AuthoredSegment = Segment;
        IsNativeVariant = Segment.isVariant;
        HeroTitle = Bindings.HeroTitle;
        SpawnPoints = Bindings.SpawnPoints;
        Gate = Bindings.Gate;
        PeakRoot = Bindings.PeakRoot;
        BridgeRoot = Bindings.BridgeRoot;
        AmbienceRoot = Bindings.AmbienceRoot;
        PeakSuccessorEntry = Bindings.PeakSuccessorEntry;
        VoidWaterVisual = Bindings.VoidWaterVisual;
        VoidWaterZone = Bindings.VoidWaterZone;
    }

    /// <summary>
    /// Constant regardless of the segment's contents.
    /// </summary>
    public Segment NativeRole => Segment.VoidBiome;
    public Biome.BiomeType NativeBiome { get; }
    public MapHandler.MapSegment AuthoredSegment { get; }
    public bool IsNativeVariant { get; }
    internal Transform Gate { get; }
    internal Transform PeakRoot { get; }
    internal Transform BridgeRoot { get; }
    internal Transform AmbienceRoot { get; }
    internal ForceHeroTextTrigger HeroTitle { get; }
    /// <summary>
    /// Holds a copy of the biome's spawn array made during validation, so reassigning slots in
    /// Nadir.spawnPoints later does not change this list.
    /// </summary>
    internal IReadOnlyList<Transform> SpawnPoints { get; }
    internal LayoutPort PeakSuccessorEntry { get; }
    internal Transform VoidWaterVisual { get; }
    internal Transform VoidWaterZone { get; }

    /// <summary>
    /// Carries every result of RequireNadirBindings through the constructor chain as a single
    /// argument.
    /// </summary>
    private readonly struct NadirBindings(
        ForceHeroTextTrigger HeroTitle,
        Transform[] SpawnPoints,
        Transform Gate,
        Transform PeakRoot,
        Transform BridgeRoot,
        Transform AmbienceRoot,
        LayoutPort PeakSuccessorEntry,
        Transform VoidWaterVisual,
        Transform VoidWaterZone,
        NativePortProfile Ports)
    {
        internal ForceHeroTextTrigger HeroTitle { get; } = HeroTitle;
        internal Transform[] SpawnPoints { get; } = SpawnPoints;
        internal Transform Gate { get; } = Gate;
        internal Transform PeakRoot { get; } = PeakRoot;
        internal Transform BridgeRoot { get; } = BridgeRoot;
        internal Transform AmbienceRoot { get; } = AmbienceRoot;
        internal LayoutPort PeakSuccessorEntry { get; } = PeakSuccessorEntry;
        internal Transform VoidWaterVisual { get; } = VoidWaterVisual;
        internal Transform VoidWaterZone { get; } = VoidWaterZone;
        internal NativePortProfile Ports { get; } = Ports;
    }

    /// <summary>
    /// Checks run from the cheapest field checks to hierarchy scans, and each throws
    /// InvalidOperationException. The bridge and ports are created only after the gate is confirmed
    /// to lie inside the Nadir Peak fixture.
    /// </summary>
    private static NadirBindings RequireNadirBindings(
        VoidBiome Nadir,
        MapHandler.MapSegment Segment,
        GameObject SegmentParent,
        GameObject SegmentCampfire,
        Transform Container)
    {
        // Nadir requires the entire no-campfire native infrastructure shape:
        // a segment parent and reconnect position, with no campfire and no walls.
        if (!SegmentParent ||
            SegmentCampfire ||
            Segment.wallNext ||
            Segment.wallPrevious ||
            !Segment.reconnectSpawnPos)
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir segment contract is invalid.");
        }
        // The container must be a direct child of the biome. If the segment parent had no parent,
        // the container is the segment parent itself, whose parent is null, so this throws.
        if (Container.parent != Nadir.transform)
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir container ownership is ambiguous.");
        }

        // Searches the whole container, including inactive objects, so a second trigger at any
        // depth fails the count.
        ForceHeroTextTrigger[] heroTriggers =
            Container.GetComponentsInChildren<ForceHeroTextTrigger>(true);
        if (heroTriggers.Length != 1)
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir container must own exactly one hero-title trigger.");
        }
        Transform[] spawnPoints = Nadir.spawnPoints;
        // The property pattern rejects both a null array and any length other than four.
        if (spawnPoints is not { Length: 4 })
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir player formation must contain four spawn points.");
        }
        // Each point must be a live object, a direct child of the reconnect position, and unique;
        // instance IDs catch the same transform listed twice.
        HashSet<int> spawnIdentities = new();
        foreach (Transform spawnPoint in spawnPoints)
        {
            if (!spawnPoint ||
                spawnPoint.parent != Segment.reconnectSpawnPos ||
                !spawnIdentities.Add(spawnPoint.GetInstanceID()))
            {
                throw new InvalidOperationException(
                    "PEAK's native Nadir player formation ownership is ambiguous.");
            }
        }

        // The gate is searched only under the segment parent, not the wider container.
        PeakGatePortal[] gates =
            SegmentParent.GetComponentsInChildren<PeakGatePortal>(true);
        if (gates.Length != 1)
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir segment must own exactly one gate.");
        }
        Transform gate = gates[0].transform;
        // FindPeak throws rather than return null, so IsChildOf always has a real root; IsChildOf
        // also accepts the gate being the peak root itself.
        Transform peakRoot = FindPeak(SegmentParent.transform);
        if (!gate.IsChildOf(peakRoot))
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir gate is outside its Nadir Peak fixture.");
        }

        Transform bridgeRoot =
            NativeSegmentPorts.CreateNadirBridge(peakRoot);
        // The ambience is searched among the container's children, where the segment parent also
        // sits, so FindAmbience is given the segment root to exclude.
        Transform ambienceRoot = FindAmbience(
            Container,
            SegmentParent.transform);
        BindVoidWater(
            SegmentParent.transform,
            out Transform voidWaterVisual,
            out Transform voidWaterZone);
        // Besides the port profile, this yields the entry port for the peak's successor through
        // the out parameter.
        NativePortProfile ports = NativeSegmentPorts.CreateNadir(
            Segment,
            Container,
            gate,
            out LayoutPort peakSuccessorEntry);
        return new NadirBindings(
            heroTriggers[0],
            ((Transform[])spawnPoints.Clone()),
            gate,
            peakRoot,
            bridgeRoot,
            ambienceRoot,
            peakSuccessorEntry,
            voidWaterVisual,
            voidWaterZone,
            ports);
    }

    /// <summary>
    /// Only direct children with the exact (ordinal) name "Nadir Peak" count; deeper matches are
    /// ignored, and two direct matches throw.
    /// </summary>
    private static Transform FindPeak(Transform SegmentRoot)
    {
        Transform result = null;
        for (int index = 0; index < SegmentRoot.childCount; index++)
        {
            Transform child = SegmentRoot.GetChild(index);
            if (!child.name.Equals(
                    "Nadir Peak",
                    StringComparison.Ordinal))
            {
                continue;
            }
            if (result)
            {
                throw new InvalidOperationException(
                    "PEAK's native Nadir segment owns multiple direct Nadir Peak children.");
            }
            result = child;
        }
        return result != null
            ? result
            : throw new InvalidOperationException(
                "PEAK's native Nadir segment has no direct Nadir Peak child.");
    }

    /// <summary>
    /// A direct child qualifies if it has an AudioLoop on itself. It must then have exactly one on
    /// itself and exactly one in its whole subtree, inactive objects included. For example, one
    /// loop on the child plus one on a grandchild gives a subtree count of 2, which throws.
    /// Children whose loops are only deeper are skipped.
    /// </summary>
    private static Transform FindAmbience(
        Transform Container,
        Transform SegmentRoot)
    {
        Transform result = null;
        for (int index = 0; index < Container.childCount; index++)
        {
            Transform child = Container.GetChild(index);
            AudioLoop[] ownedLoops = child.GetComponents<AudioLoop>();
            if (ownedLoops.Length == 0)
            {
                continue;
            }
            if (ownedLoops.Length != 1 ||
                child.GetComponentsInChildren<AudioLoop>(true).Length != 1)
            {
                throw new InvalidOperationException(
                    "PEAK's native Nadir ambience owner has an ambiguous AudioLoop graph.");
            }
            if (result)
            {
                throw new InvalidOperationException(
                    "PEAK's native Nadir container owns multiple direct AudioLoop children.");
            }
            result = child;
        }
        // The segment root is a sibling candidate under the same container, so it must not be the
        // one chosen as the ambience owner.
        if (!result || result == SegmentRoot)
        {
            throw new InvalidOperationException(
                "PEAK's native Nadir container must directly own one AudioLoop outside its segment root.");
        }
        return result;
    }

    /// <summary>
    /// Any renderer below the segment root with a material named "M_Void Water" marks its parent as
    /// the water visual, and every such renderer must share that parent. A renderer listing the
    /// material twice throws. The single WaterZone must be a different transform with the same
    /// parent as the visual.
    /// </summary>
    private static void BindVoidWater(
        Transform SegmentRoot,
        out Transform Visual,
        out Transform Zone)
    {
        Transform selectedVisual = null;
        foreach (MeshRenderer renderer in
            SegmentRoot.GetComponentsInChildren<MeshRenderer>(true))
        {
            bool voidWaterRenderer = false;
            foreach (Material material in renderer.sharedMaterials)
            {
                if (!material ||
                    !material.name.Equals(
                        "M_Void Water",
                        StringComparison.Ordinal))
                {
                    continue;
                }
                if (voidWaterRenderer)
                {
                    throw new InvalidOperationException(
                        "PEAK's Void Water renderer repeats its native material.");
                }
                voidWaterRenderer = true;
            }
            if (!voidWaterRenderer)
            {
                continue;
            }
            Transform owner = renderer.transform.parent;
            // A matching renderer with no parent, or one whose parent differs from an earlier
            // match, makes ownership ambiguous.
            if (!owner ||
                (selectedVisual && selectedVisual != owner))
            {
                throw new InvalidOperationException(
                    "PEAK's Void Water surface ownership is ambiguous.");
            }
            selectedVisual = owner;
        }
        // The chosen parent must still lie under the segment root, and IsChildOf accepts the root
        // itself; a renderer on the root whose parent is the container fails here.
        if (!selectedVisual || !selectedVisual.IsChildOf(SegmentRoot))
        {
            throw new InvalidOperationException(
                "PEAK's Void Water surface is unavailable.");
        }
        Visual = selectedVisual;

        WaterZone[] zones =
            SegmentRoot.GetComponentsInChildren<WaterZone>(true);
        // Requires exactly one zone, checks that it is not the visual itself, and requires it to
        // be the visual's sibling.
        if (zones.Length != 1 ||
            zones[0].transform == Visual ||
            !Visual.parent ||
            zones[0].transform.parent != Visual.parent)
        {
            throw new InvalidOperationException(
                "PEAK's Void Water zone ownership is ambiguous.");
        }
        Zone = zones[0].transform;
    }
}
