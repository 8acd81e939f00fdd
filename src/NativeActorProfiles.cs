/*
 * Each value of a fixed profile enum is tied to a native PropSpawner inside a named segment's
 * hierarchy. Capturing a profile copies that spawner's props, ray settings, layer and modifier and
 * constraint lists, and hashes them into a byte fingerprint. NativeActorProfileTable supplies each
 * profile's label, segment, expected path and required prefab names. Capture tries the expected
 * path first and otherwise falls back to a search of the whole segment. NativeActorProfileSources
 * caches one capture per profile and writes the fingerprints for a bitmask of profiles. Callers
 * get fresh shallow copies of the lists, with constraints filtered or replaced and two extra
 * modifiers appended.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Static lookup from profile to the spawner it should resolve to; this is the only place a
    /// profile's segment, path and prefab names are defined.
    /// </summary>
    internal static class NativeActorProfileTable
    {
        /// <summary>
        /// Every name in an entry's prefab list must appear on the spawner for Accepts to take it;
        /// for example, Cacti needs both "Tall Cactus" and "Short Cactus". Values not listed throw
        /// ArgumentOutOfRangeException.
        /// </summary>
        internal static Entry Get(JalletixNativeActorProfile Profile)
        {
            return Profile switch
            {
                JalletixNativeActorProfile.Scorpions => new Entry("Scorpions", "Mesa", "Wall/Props/Scorpions", "Scorpion"),
                JalletixNativeActorProfile.Antlions => new Entry("Antlions", "Mesa", "Platteau/Rocks/Antlion", "AntLion"),
                JalletixNativeActorProfile.Spiders => new Entry("Spiders", "Roots", "WallProps/Spiders", "SpiderDropper Web Variant"),
                JalletixNativeActorProfile.Beehives => new Entry("Beehives", "Tropics", "Default/Props_Wall/Behive", "Beehive"),
                JalletixNativeActorProfile.JellyfishGround => new Entry("Slippery Jellyfish (ground)", "Beach", "Default/PlateauProps/Jellies", "SlipperyJellyfish"),
                JalletixNativeActorProfile.JellyfishWalls => new Entry("Slippery Jellyfish (walls)", "Beach", "Default/WallProps/Jellies", "SlipperyJellyfish"),
                JalletixNativeActorProfile.VenusFlyTraps => new Entry("Venus Fly Traps", "Gloom", "Props/VenusFlyTraps", "VenusFlyTrap"),
                JalletixNativeActorProfile.GhostFires => new Entry("Ghost Fire Belltowers", "Gloom", "Props/Ghost Fires", "Belltower"),
                JalletixNativeActorProfile.Cacti => new Entry("Cacti", "Mesa", "Platteau/Props/CactusForest/Big", "Tall Cactus", "Short Cactus"),
                JalletixNativeActorProfile.CactusBalls => new Entry("Cactus Balls", "Mesa", "Platteau/Props/Cactus", "Cactus Ball Big", "Cactus Ball Base"),
                JalletixNativeActorProfile.Dynamite => new Entry("Dynamite", "Mesa", "Wall/Props/Dynamite", "SingleItemSpawner"),
                JalletixNativeActorProfile.Mushrooms => new Entry("Shelf, Bounce, Healing and Cloud Mushrooms", "Roots", "ShelfShrooms",
                    "ShelfShroom", "BounceShroom", "HealingPuffShroom", "CloudFungus"),
                JalletixNativeActorProfile.TickPlants => new Entry("Jungle Plants (ticks)", "Tropics", "Default/Props_Wall/Weed",
                    "Jungle_SharpPlant", "Jungle_Aleo", "Jungle_MiniBanana"),
                JalletixNativeActorProfile.HotSpring => new Entry("Hot Spring (capybaras)", "Alpine", "Capybara", "Onsen"),
                JalletixNativeActorProfile.Oasis => new Entry("Oasis (capybaras)", "Mesa", "Platteau/Rocks/Oasis", "Oasis"),
                JalletixNativeActorProfile.TickMonsteras => new Entry("Monstera Plants (ticks)", "Tropics", "Default/Props_Wall/Monsteras",
                    "Jungle_Monstera", "Jungle_Monstera_Thick"),
                JalletixNativeActorProfile.Frogs => new Entry("Lily Pad Frogs", "Gloom", "Props/LilypadWithFrog", "LilyPadSpawner"),
                JalletixNativeActorProfile.JungleVines => new Entry("Berry Vines (jungle)", "Tropics", "Default/Props_Wall/Vines", "JungleVine"),
                JalletixNativeActorProfile.SwampVines => new Entry("Berry Vines (swamp)", "Gloom", "Props/Vines (1)", "SwampVine"),
                JalletixNativeActorProfile.Cattails => new Entry("Cattails (glizzies)", "Gloom", "Props/Cattails glizzy", "Cattail Bunch Glizzy Variant"),
                _ => throw new ArgumentOutOfRangeException(nameof(Profile), "The Native Actor profile is unsupported.")
            };
        }

        /// <summary>
        /// Mask bit for a profile, shifted as a 64-bit value; for example, a profile with
        /// underlying value 3 gives 8.
        /// </summary>
        internal static ulong Bit(JalletixNativeActorProfile Profile) => 1UL << (byte)Profile;

        /// <summary>
        /// Immutable description of one profile; Prefabs keeps the params array exactly as it was
        /// passed.
        /// </summary>
        internal readonly struct Entry
        {
            internal Entry(string Label, string Segment, string Path, params string[] Prefabs)
            {
                this.Label = Label;
                this.Segment = Segment;
                this.Path = Path;
                this.Prefabs = Prefabs;
            }

            internal string Label { get; }
            internal string Segment { get; }
            internal string Path { get; }
            internal string[] Prefabs { get; }
        }

        /// <summary>
        /// Yields every declared enum value in Enum.GetValues order, which is sorted by underlying
        /// value. This order fixes the order of entries in the manifest.
        /// </summary>
        internal static IEnumerable<JalletixNativeActorProfile> All
        {
            get
            {
                foreach (JalletixNativeActorProfile P in Enum.GetValues(typeof(JalletixNativeActorProfile)))
                {
                    yield return P;
                }
            }
        }
    }

    // Each profile is captured once, on first use, and reused afterwards.
    internal sealed class NativeActorProfileSources
    {
        /// <summary>
        /// Supplies segment roots by name to each capture.
        /// </summary>
        private readonly NativeSegmentCatalog Catalog;
        /// <summary>
        /// Successful captures only; the key is the profile, so each profile maps to at most one
        /// source.
        /// </summary>
        private readonly Dictionary<JalletixNativeActorProfile, NativeActorProfileSource> Captured = new Dictionary<JalletixNativeActorProfile, NativeActorProfileSource>();

        internal NativeActorProfileSources(NativeSegmentCatalog Catalog)
        {
            this.Catalog = Catalog ?? throw new ArgumentNullException(nameof(Catalog));
        }

        /// <summary>
        /// If Capture throws, nothing is added to the cache, so a later call tries the capture
        /// again.
        /// </summary>
        internal NativeActorProfileSource Require(JalletixNativeActorProfile Profile)
        {
            if (!Captured.TryGetValue(Profile, out NativeActorProfileSource Source))
            {
                Captured.Add(Profile, Source = NativeActorProfileSource.Capture(Catalog, Profile));
            }
            return Source;
        }

        // Writes the selected profiles in enum order, each as a length-prefixed fingerprint; a selected profile
        // that has not been captured yet is captured here.
        internal void WriteManifest(BinaryWriter Writer, ulong Mask)
        {
            // BinaryWriter length-prefixes this header string, and the mask follows it unchanged,
            // so a reader can tell which profiles the fingerprints belong to.
            Writer.Write("JALLETIX/NativeActorProfiles/v1");
            Writer.Write(Mask);
            foreach (JalletixNativeActorProfile Profile in NativeActorProfileTable.All)
            {
                // Only set bits are written; bits that match no declared profile are ignored here
                // but still appear in the written mask.
                if ((Mask & NativeActorProfileTable.Bit(Profile)) != 0UL)
                {
                    Require(Profile).WriteManifest(Writer);
                }
            }
        }
    }

    internal sealed class NativeActorProfileSource
    {
        /// <summary>
        /// MemberwiseClone is protected, so it is called through reflection to get shallow copies
        /// of modifier and constraint objects.
        /// </summary>
        private static readonly MethodInfo CloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        // Constraints bound to the source map are skipped when cloning.
        private static readonly HashSet<string> MapBoundConstraints = new HashSet<string>(StringComparer.Ordinal)
        {
            "PSC_Height", "PSC_RequiredMaterial", "PSC_VolumeLight"
        };

        /// <summary>
        /// Bytes built once in the constructor; WriteManifest emits them with a length prefix.
        /// </summary>
        private readonly byte[] Fingerprint;
        /// <summary>
        /// The largest PhotonView count on any single prop, not a sum. Capacity checks therefore
        /// assume the heaviest prop for every instance.
        /// </summary>
        private readonly int ViewCount;
        /// <summary>
        /// Private template copies; callers only ever receive further clones of them.
        /// </summary>
        private readonly List<PropSpawnerMod> Modifiers;
        private readonly List<PropSpawnerConstraint> Constraints;
        private readonly List<PropSpawnerConstraintPost> PostConstraints;

        private NativeActorProfileSource(JalletixNativeActorProfile Profile, PropSpawner Source, Transform SegmentRoot)
        {
            this.Profile = Profile;
            // The array is copied so that later changes to the spawner's array do not alter the
            // captured props. The GameObjects themselves are shared.
            Props = (GameObject[])NativePrefabContracts.EffectiveProps(Source).Clone();
            // If the root is turned 90° about Y and the spawner also 90°, the result is identity,
            // so the rotation does not depend on where the segment sits.
            RelativeRotation = Quaternion.Inverse(SegmentRoot.rotation) * Source.transform.rotation;
            Raycast = Source.raycastPosition;
            RayLength = Source.rayLength;
            RayOffset = Source.rayDirectionOffset;
            RayNearCutoff = Source.rayNearCutoff;
            Layer = Source.layerType;
            SyncTransforms = Source.syncTransforms;
            VanillaCount = Source.nrOfSpawns;
            Modifiers = Clone(Source.modifiers);
            Constraints = Clone(Source.constraints);
            PostConstraints = Clone(Source.postConstraints);
            foreach (GameObject Prop in Props)
            {
                ViewCount = Math.Max(ViewCount, Prop.GetComponentsInChildren<Photon.Pun.PhotonView>(true).Length);
            }

            // leaveOpen keeps the stream alive when the writer is disposed; disposing the writer
            // flushes it before ToArray reads the bytes.
            using (MemoryStream Stream = new MemoryStream())
            {
                using (BinaryWriter Writer = new BinaryWriter(Stream, Encoding.UTF8, true))
                {
                    // The order of the fields written below defines the fingerprint. Reordering or
                    // adding a field changes the bytes for every profile.
                    Writer.Write((int)Profile);
                    Writer.Write(DeterministicObjectIdentity.RelativeComponentPath(Source, SegmentRoot));
                    Writer.Write(Props.Length);
                    foreach (GameObject Prop in Props)
                    {
                        // The portable runtime hash walks under the library's own version-scoped token.
                        byte[] Runtime = DeterministicObjectIdentity.HashObjectHierarchy(Prop.transform, "JALLETIX/NativeActorProfile/v1");
                        Writer.Write(Prop.name);
                        Writer.Write(Runtime.Length);
                        Writer.Write(Runtime);
                    }
                    Writer.Write(Raycast);
                    ManifestEncoding.WriteScalar(Writer, RayLength);
                    ManifestEncoding.WriteVector(Writer, RayOffset);
                    ManifestEncoding.WriteScalar(Writer, RayNearCutoff);
                    ManifestEncoding.WriteVector(Writer, RelativeRotation.eulerAngles);
                    Writer.Write((int)Layer);
                    Writer.Write(SyncTransforms);
                    Writer.Write(ViewCount);
                    // Only type names of modifiers and constraints are hashed, not their field
                    // values, so changed settings on an existing constraint leave the fingerprint
                    // unchanged.
                    foreach (PropSpawnerMod Mod in Modifiers)
                    {
                        Writer.Write(Mod.GetType().FullName ?? "");
                    }
                    // A separator character between the three lists marks where one list ends and
                    // the next begins.
                    Writer.Write('|');
                    foreach (PropSpawnerConstraint Constraint in Constraints)
                    {
                        Writer.Write(Constraint.GetType().FullName ?? "");
                    }
                    Writer.Write('|');
                    foreach (PropSpawnerConstraintPost Post in PostConstraints)
                    {
                        Writer.Write(Post.GetType().FullName ?? "");
                    }
                }
                // Reached after the inner using block has disposed and flushed the writer.
                Fingerprint = Stream.ToArray();
            }
        }

        internal JalletixNativeActorProfile Profile { get; }
        internal GameObject[] Props { get; }
        // The authored rotation expressed in the segment's own frame.
        internal Quaternion RelativeRotation { get; }
        internal bool Raycast { get; }
        internal float RayLength { get; }
        internal Vector3 RayOffset { get; }
        internal float RayNearCutoff { get; }
        internal HelperFunctions.LayerType Layer { get; }
        internal bool SyncTransforms { get; }
        /// <summary>
        /// The spawner's own nrOfSpawns at capture time.
        /// </summary>
        internal int VanillaCount { get; }

        // True when a jellyfish or trigger prop has no PhotonView on its own root.
        internal bool NeedsTriggerRelay
        {
            get
            {
                // Only components on each prop's root object are inspected here, not its children.
                foreach (GameObject Prop in Props)
                {
                    if ((Prop.GetComponent<SlipperyJellyfish>() || Prop.GetComponent<TriggerEvent>()) &&
                        !Prop.GetComponent<Photon.Pun.PhotonView>())
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // True when any prop carries a Mob.
        internal bool HasMobs
        {
            get
            {
                foreach (GameObject Prop in Props)
                {
                    // Unlike NeedsTriggerRelay, this searches children, including inactive ones.
                    if (Prop.GetComponentInChildren<Mob>(true))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        // Rejects an initial count whose PhotonViews would exceed the available view IDs.
        internal void AdmitInitialCount(int Count)
        {
            // A profile whose props carry no PhotonViews admits any count.
            if (ViewCount == 0)
            {
                return;
            }
            // Integer division rounds down. For example, if the constant were 1000 and ViewCount
            // 3, Maximum would be 999 / 3 = 333, so 334 throws.
            int Maximum = (Photon.Pun.PhotonNetwork.MAX_VIEW_IDS - 1) / ViewCount;
            if (Count > Maximum)
            {
                throw new InvalidOperationException(string.Format(
                    "{0} initial count {1} exceeds the native PhotonView capacity {2}.",
                    NativeActorProfileTable.Get(Profile).Label, Count, Maximum));
            }
        }

        internal void WriteManifest(BinaryWriter Writer)
        {
            // The length prefix lets a reader skip a fingerprint without parsing it.
            Writer.Write(Fingerprint.Length);
            Writer.Write(Fingerprint);
        }

        internal List<PropSpawnerMod> CloneModifiers()
        {
            // Fresh clones on every call, so callers may change or keep them without touching the
            // templates or each other's copies. The layer modifier is appended before the pose
            // sync.
            List<PropSpawnerMod> Clones = Clone(Modifiers);
            Clones.Add(new JalletixSpawnConditionLayers());
            Clones.Add(new JalletixPhysicsPoseSync()); // runs after the cloned modifiers
            return Clones;
        }

        // Per-use constraint copies. Map-bound constraints are always dropped; surface tags, patches and spacing are
        // dropped on request, and an unmuted PSC_Normal becomes a JalletixSlopeConstraint with the same angle range.
        internal List<PropSpawnerConstraint> CloneConstraints(bool KeepSurfaceTags, bool KeepPatches, bool ReplaceSpacing)
        {
            // Removal checks run before the PSC_Normal replacement, so a constraint that is
            // removed is never converted.
            List<PropSpawnerConstraint> Clones = new List<PropSpawnerConstraint>();
            foreach (PropSpawnerConstraint Constraint in Clone(Constraints))
            {
                // Map-bound constraints are matched by simple type name, not by full name.
                if (MapBoundConstraints.Contains(Constraint.GetType().Name) ||
                    (!KeepSurfaceTags && Constraint is PSC_SurfaceRestrictions) ||
                    (!KeepPatches && Constraint is PSC_Perlin) ||
                    (ReplaceSpacing && Constraint is PSC_SameTypeDistance))
                {
                    continue;
                }
                // A muted PSC_Normal falls through and is kept as a plain clone.
                if (Constraint is PSC_Normal Mountain && !Mountain.mute)
                {
                    Clones.Add(new JalletixSlopeConstraint(Mountain.minAngle, Mountain.maxAngle));
                    continue;
                }
                Clones.Add(Constraint);
            }
            return Clones;
        }

        // Traces on the terrain layer alone or the map layer alone are widened to both; every other authored layer
        // is left alone.
        internal static HelperFunctions.LayerType AuthoredLayer(HelperFunctions.LayerType Layer)
        {
            // For example, Terrain or Map becomes TerrainMap, while TerrainMap or any other layer
            // is returned as is.
            return Layer == HelperFunctions.LayerType.Terrain || Layer == HelperFunctions.LayerType.Map
                ? HelperFunctions.LayerType.TerrainMap
                : Layer;
        }

        internal List<PropSpawnerConstraintPost> ClonePostConstraints()
        {
            return Clone(PostConstraints);
        }

        // Shallow copies each non-null entry through Object.MemberwiseClone.
        private static List<T> Clone<T>(List<T> Values) where T : class
        {
            // A null list gives an empty list, and null entries are dropped, so the copy can be
            // shorter than the source.
            List<T> Clones = new List<T>();
            if (Values == null)
            {
                return Clones;
            }
            foreach (T Value in Values)
            {
                if (Value != null)
                {
                    Clones.Add((T)CloneMethod.Invoke(Value, null));
                }
            }
            return Clones;
        }

        internal static NativeActorProfileSource Capture(NativeSegmentCatalog Catalog, JalletixNativeActorProfile Profile)
        {
            NativeActorProfileTable.Entry Entry = NativeActorProfileTable.Get(Profile);
            // The segment named in the table entry is looked up through the catalog; all paths
            // below are relative to its parent transform.
            Transform SegmentRoot = Catalog.RequireOrdinary(Entry.Segment).SegmentParent.transform;
            Transform Target = SegmentRoot.Find(Entry.Path);
            PropSpawner Spawner = Target ? Target.GetComponent<PropSpawner>() : null;
            // The search falls back to a full scan when the path is missing, has no PropSpawner,
            // or holds one that Accepts rejects.
            if (!Spawner || !Accepts(Spawner, Entry))
            {
                Spawner = null;
                string BestPath = null;
                foreach (PropSpawner Candidate in SegmentRoot.GetComponentsInChildren<PropSpawner>(true))
                {
                    if (!Accepts(Candidate, Entry))
                    {
                        continue;
                    }
                    string Path = DeterministicObjectIdentity.RelativeComponentPath(Candidate, SegmentRoot);
                    // Among all accepted spawners, the one with the ordinally smallest relative
                    // path wins, so the choice does not depend on hierarchy enumeration order.
                    if (BestPath == null || StringComparer.Ordinal.Compare(Path, BestPath) < 0)
                    {
                        BestPath = Path;
                        Spawner = Candidate;
                    }
                }
            }
            if (!Spawner)
            {
                throw new InvalidOperationException(string.Format(
                    "PEAK's {0} biome has no native spawner for {1}. Update PrireVel.", Entry.Segment, Entry.Label));
            }
            // The chosen props must be prefab assets and must carry only unassigned PhotonViews;
            // otherwise the capture fails instead of returning a source.
            foreach (GameObject Prop in NativePrefabContracts.EffectiveProps(Spawner))
            {
                // Prefab assets have no valid scene, so a valid scene means the prop is a live
                // scene object.
                if (Prop.scene.IsValid())
                {
                    throw new InvalidOperationException(string.Format(
                        "PEAK's native {0} candidate '{1}' is a scene object, not a prefab.", Entry.Label, Prop.name));
                }
                foreach (Photon.Pun.PhotonView View in Prop.GetComponentsInChildren<Photon.Pun.PhotonView>(true))
                {
                    // A ViewID of 0 means the view has not been assigned.
                    if (View.ViewID != 0)
                    {
                        throw new InvalidOperationException(string.Format(
                            "PEAK's native {0} candidate '{1}' has an assigned PhotonView.", Entry.Label, Prop.name));
                    }
                }
            }
            return new NativeActorProfileSource(Profile, Spawner, SegmentRoot);
        }

        private static bool Accepts(PropSpawner Spawner, NativeActorProfileTable.Entry Entry)
        {
            // Only the exact PropSpawner type is accepted, not subclasses.
            if (Spawner.GetType() != typeof(PropSpawner))
            {
                return false;
            }
            GameObject[] Props = NativePrefabContracts.EffectiveProps(Spawner);
            if (Props == null || Props.Length == 0)
            {
                return false;
            }
            foreach (GameObject Prop in Props)
            {
                // Unity's boolean check also rejects destroyed or missing references, not only
                // nulls.
                if (!Prop)
                {
                    return false;
                }
            }
            foreach (string Name in Entry.Prefabs)
            {
                // Each required name must match some prop exactly, compared ordinally. Extra props
                // beyond the required names are allowed.
                if (Array.FindIndex(Props, Prop => string.Equals(Prop.name, Name, StringComparison.Ordinal)) < 0)
                {
                    return false;
                }
            }
            return true;
        }
    }

    // An angle range on the surface normal, without PSC_Normal's mute guard.
    [Serializable]
    internal sealed class JalletixSlopeConstraint : PropSpawnerConstraint
    {
        /// <summary>
        /// Bounds in degrees between world up and the surface normal, taken from the PSC_Normal it
        /// replaces.
        /// </summary>
        [SerializeField] private float MinimumAngle;
        [SerializeField] private float MaximumAngle;

        internal JalletixSlopeConstraint(float MinimumAngle, float MaximumAngle)
        {
            this.MinimumAngle = MinimumAngle;
            this.MaximumAngle = MaximumAngle;
        }

        public override bool CheckConstraint(PropSpawner.SpawnData spawnData)
        {
            // Vector3.Angle returns 0 to 180 degrees, so 0 is flat ground facing up.
            float Angle = Vector3.Angle(Vector3.up, spawnData.normal);
            // A minimum of 0 or less lets any angle through; otherwise the bound is strict. With a
            // minimum of 30, exactly 30° fails and 30.1° passes.
            bool LowerOk = MinimumAngle <= 0f ? Angle >= 0f : Angle > MinimumAngle;
            // A maximum of 180 or more removes the upper limit; otherwise it is strict. With a
            // maximum of 40, 40° fails and 39.9° passes.
            bool UpperOk = MaximumAngle >= 180f ? Angle <= 180f : Angle < MaximumAngle;
            return LowerOk && UpperOk;
        }
    }

    // Applies AuthoredLayer to the ground-point and spine checks of each spawned object.
    [Serializable]
    internal sealed class JalletixSpawnConditionLayers : PropSpawnerMod
    {
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            // Includes inactive children, so disabled ground-point components are widened too.
            foreach (MultipleGroundPoints Points in spawned.GetComponentsInChildren<MultipleGroundPoints>(true))
            {
                Points.layerType = NativeActorProfileSource.AuthoredLayer(Points.layerType);
            }
            foreach (SpineCheck Spine in spawned.GetComponentsInChildren<SpineCheck>(true))
            {
                Spine.layerType = NativeActorProfileSource.AuthoredLayer(Spine.layerType);
            }
        }
    }

    // Moves every rigidbody of a spawned object to its transform's current pose.
    [Serializable]
    internal sealed class JalletixPhysicsPoseSync : PropSpawnerMod
    {
        public override void ModifyObject(GameObject spawned, PropSpawner.SpawnData spawnData)
        {
            // The rigidbody's position and rotation are set directly from its transform, so the
            // physics body matches where the spawn placed the object; inactive children are
            // included.
            foreach (Rigidbody Body in spawned.GetComponentsInChildren<Rigidbody>(true))
            {
                Body.position = Body.transform.position;
                Body.rotation = Body.transform.rotation;
            }
        }
    }
}
