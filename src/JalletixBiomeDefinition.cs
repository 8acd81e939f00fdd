/*
 * ScriptableObject asset that describes one biome. It holds inspector-authored fields (behavior,
 * title, prefabs, anchors, color, sounds) next to hidden compiled bundle data: the biome ID, four
 * relation ID lists, generated prop assets and fog shader adapters. The identity and the fog
 * adapters are parsed from their serialized arrays on first access and then cached.
 * OnAfterDeserialize drops both caches, so the next access parses the freshly loaded data again.
 * Array getters return empty arrays in place of null, but the parsed identity lists throw when
 * their source array is null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    [CreateAssetMenu(fileName = "JalletixBiomeDefinition", menuName = "JALLETIX/Biome Definition")]
    public sealed class JalletixBiomeDefinition : ScriptableObject, ISerializationCallbackReceiver
    {
        [SerializeField]
        private JalletixBiomeBehavior behavior;

        [SerializeField]
        private string displayTitle = "";

        [SerializeField]
        private string contentRevision = "1";

        /// <summary>
        /// Immutable holder for the parsed biome ID and the four relation lists; the arrays from
        /// ReadBiomeIds are kept as they are and exposed by the public getters as read-only lists.
        /// </summary>
        private sealed class PreparedBundleIdentity
        {
            internal PreparedBundleIdentity(BiomeId BiomeId, BiomeId[] Favorites, BiomeId[] Overwrites,
                BiomeId[] Before, BiomeId[] After)
            {
                this.BiomeId = BiomeId;
                this.Favorites = Favorites;
                this.Overwrites = Overwrites;
                this.Before = Before;
                this.After = After;
            }

            internal BiomeId BiomeId { get; }
            internal BiomeId[] Favorites { get; }
            internal BiomeId[] Overwrites { get; }
            internal BiomeId[] Before { get; }
            internal BiomeId[] After { get; }
        }

        /// <summary>
        /// Cache behind Identity. It is not serialized and stays null until first access, and again
        /// after each deserialization.
        /// </summary>
        private PreparedBundleIdentity PreparedIdentity;

        /// <summary>
        /// Must equal JalletixBundleSerialization.Format, or every read that goes through Identity
        /// throws.
        /// </summary>
        [SerializeField, HideInInspector]
        private int BundleFormat;
        [SerializeField, HideInInspector]
        private string BundleBiomeId = "";
        [SerializeField, HideInInspector]
        private string[] BundleFavorites;
        [SerializeField, HideInInspector]
        private string[] BundleOverwrites;
        [SerializeField, HideInInspector]
        private string[] BundleBefore;
        [SerializeField, HideInInspector]
        private string[] BundleAfter;

        /// <summary>
        /// The inspector slider limits this to 0 through 100, but nothing in code clamps it, so
        /// SpawnChance returns whatever was serialized.
        /// </summary>
        [Range(0f, 100f)]
        [SerializeField]
        private int spawnChance = 100;

        [SerializeField]
        private GameObject rootPrefab;

        [SerializeField]
        private JalletixBiomePrefabAnchors anchors;

        [SerializeField]
        private DayNightProfile dayNightProfile;

        [SerializeField, HideInInspector]
        private JalletixVisualAuthoring[] visuals = Array.Empty<JalletixVisualAuthoring>();

        [SerializeField]
        private Color color = Color.white;

        [SerializeField]
        private AudioClip[] ambienceSounds = Array.Empty<AudioClip>();

        [SerializeField]
        private AudioClip[] effectSounds = Array.Empty<AudioClip>();

        [SerializeField]
        private AudioClip[] enterSounds = Array.Empty<AudioClip>();

        [SerializeField, HideInInspector]
        private JalletixLuggageAuthoring[] luggageDefinitions = Array.Empty<JalletixLuggageAuthoring>();

        [SerializeField, HideInInspector]
        private JalletixVariationAuthoring[] variationDefinitions = Array.Empty<JalletixVariationAuthoring>();

        [SerializeField, HideInInspector]
        private JalletixEffectAuthoring[] effectDefinitions = Array.Empty<JalletixEffectAuthoring>();

        [SerializeField, HideInInspector]
        private JalletixSoundEmitterAuthoring[] soundEmitters = Array.Empty<JalletixSoundEmitterAuthoring>();

        [SerializeField, HideInInspector]
        private JalletixBiomeStingerAuthoring[] stingerDefinitions = Array.Empty<JalletixBiomeStingerAuthoring>();

        /// <summary>
        /// Passed unchanged to GeneratedPropAssetCatalog.Create together with the four
        /// generated-prop asset arrays below.
        /// </summary>
        [SerializeField, HideInInspector]
        private byte[] BundleGeneratedPropAssetCatalog;

        [SerializeField, HideInInspector]
        private GameObject[] BundleGeneratedPropPrefabs;

        [SerializeField, HideInInspector]
        private Mesh[] BundleGeneratedPropMeshes;

        [SerializeField, HideInInspector]
        private Material[] BundleGeneratedPropMaterials;

        [SerializeField, HideInInspector]
        private PhysicsMaterial[] BundleGeneratedPropPhysicsMaterials;

        /// <summary>
        /// SerializeReference lets Unity store polymorphic managed objects here;
        /// CaptureFogShaderAdapters turns them into adapters through
        /// JalletixFogShaderAdapter.Capture.
        /// </summary>
        [SerializeReference, HideInInspector]
        private object[] BundleFogShaderAdapters;

        private JalletixFogShaderAdapter[] PreparedFogShaderAdapters;

        public BiomeId BiomeId => Identity.BiomeId;

        /// <summary>
        /// BiomeId and all four relation getters go through this property. A wrong format or a
        /// malformed ID therefore throws at the first such read, not when the asset loads.
        /// </summary>
        private PreparedBundleIdentity Identity => PreparedIdentity ?? (PreparedIdentity = ReadBundleIdentity());

        /// <summary>
        /// The format is checked before any parsing, and BundleFormat must equal
        /// JalletixBundleSerialization.Format. A null ID array throws through Missing, while an empty
        /// one gives an empty list.
        /// </summary>
        private PreparedBundleIdentity ReadBundleIdentity()
        {
            if (BundleFormat != JalletixBundleSerialization.Format)
                throw new InvalidOperationException(
                    $"Compiled authoring format '{BundleFormat}' is unsupported. Rebuild the bundle with JALLETIX Creator 6.1.0.");
            // Once the format check passes, the primary ID is parsed first and then the four lists
            // in argument order. The first failure throws before anything is cached, so a later
            // access tries the whole parse again.
            if (!BiomeId.TryParse(BundleBiomeId, out BiomeId Id))
                throw new InvalidOperationException("Compiled authoring data has an invalid biome ID.");

            return new PreparedBundleIdentity(Id, JalletixBundleSerialization.ReadBiomeIds(BundleFavorites, "favorites"),
                JalletixBundleSerialization.ReadBiomeIds(BundleOverwrites, "overwrites"),
                JalletixBundleSerialization.ReadBiomeIds(BundleBefore, "before"),
                JalletixBundleSerialization.ReadBiomeIds(BundleAfter, "after"));
        }

        /// <summary>
        /// Passes the parsed BiomeId and the hidden generated-prop arrays to
        /// GeneratedPropAssetCatalog.Create. Because it reads Identity, it throws if the bundle
        /// identity data is malformed.
        /// </summary>
        internal GeneratedPropAssetCatalog PrepareGeneratedPropAssetCatalog(
            IReadOnlyList<Transform> Roots, AuthoringCandidateGraph Graph,
            out int[][] AllowedPrefabOrdinals) =>
            GeneratedPropAssetCatalog.Create(BiomeId, BundleGeneratedPropAssetCatalog,
                BundleGeneratedPropPrefabs, BundleGeneratedPropMeshes, BundleGeneratedPropMaterials,
                BundleGeneratedPropPhysicsMaterials, Roots, Graph, out AllowedPrefabOrdinals);

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        /// <summary>
        /// Clearing both caches makes the next access parse the values Unity has just written into
        /// the serialized fields, so results parsed before the reload are not reused.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            PreparedFogShaderAdapters = null;
            PreparedIdentity = null;
        }

        /// <summary>
        /// Throws through Missing when the serialized adapter array is null; otherwise the captured
        /// array is cached until the next deserialization.
        /// </summary>
        internal JalletixFogShaderAdapter[] CaptureFogShaderAdapters() =>
            PreparedFogShaderAdapters ?? (PreparedFogShaderAdapters = JalletixFogShaderAdapter.Capture(
                BundleFogShaderAdapters ?? throw JalletixBundleSerialization.Missing("fog shader adapters")));

        public JalletixBiomeBehavior Behavior => behavior;
        /// <summary>
        /// True for every behavior except Authored, which Resolve maps to null. An undefined
        /// behavior makes Resolve throw rather than return false.
        /// </summary>
        public bool SupportsNativeProgressionContents =>
            JalletixBiomeBehaviorCompatibility.Resolve(behavior).HasValue;
        /// <summary>
        /// A null title or revision is reported as an empty string.
        /// </summary>
        public string DisplayTitle => displayTitle ?? "";
        public string ContentRevision => contentRevision ?? "";
        public IReadOnlyList<BiomeId> Favorites => Identity.Favorites;
        public IReadOnlyList<BiomeId> Overwrites => Identity.Overwrites;
        public IReadOnlyList<BiomeId> Before => Identity.Before;
        public IReadOnlyList<BiomeId> After => Identity.After;

        public int SpawnChance => spawnChance;
        public GameObject RootPrefab => rootPrefab;
        public JalletixBiomePrefabAnchors Anchors => anchors;
        public DayNightProfile DayNightProfile => dayNightProfile;
        /// <summary>
        /// Hidden authoring arrays read as empty when null, the same as the visible sound arrays.
        /// </summary>
        public IReadOnlyList<JalletixVisualAuthoring> Visuals => visuals ?? Array.Empty<JalletixVisualAuthoring>();
        public Color Color => color;
        public IReadOnlyList<AudioClip> AmbienceSounds => ambienceSounds ?? Array.Empty<AudioClip>();
        public IReadOnlyList<AudioClip> EffectSounds => effectSounds ?? Array.Empty<AudioClip>();
        public IReadOnlyList<AudioClip> EnterSounds => enterSounds ?? Array.Empty<AudioClip>();
        public IReadOnlyList<JalletixLuggageAuthoring> LuggageDefinitions => luggageDefinitions ?? Array.Empty<JalletixLuggageAuthoring>();
        public IReadOnlyList<JalletixVariationAuthoring> VariationDefinitions => variationDefinitions ?? Array.Empty<JalletixVariationAuthoring>();
        public IReadOnlyList<JalletixEffectAuthoring> EffectDefinitions => effectDefinitions ?? Array.Empty<JalletixEffectAuthoring>();
        public IReadOnlyList<JalletixSoundEmitterAuthoring> SoundEmitters => soundEmitters ?? Array.Empty<JalletixSoundEmitterAuthoring>();
        public IReadOnlyList<JalletixBiomeStingerAuthoring> StingerDefinitions => stingerDefinitions ?? Array.Empty<JalletixBiomeStingerAuthoring>();
    }
}
