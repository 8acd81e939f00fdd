/*
 * Captures each entity component authored in a biome template as a sealed contract. CreateAll
 * validates ownership and nesting and numbers fixed placements, and the constructor picks a kind
 * code from the behaviour type. ResolveExternal must then attach the native prefab, skin binding
 * or plugin prototype before CreateZoneBinding, BindFixed or TryBindGenerated can build bindings,
 * and ClearExternal releases that state. Validate and every bind call re-check the source against
 * the captured values and hash, so any later edit throws instead of being used.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Rendering;

namespace JALLETIX.Library
{
    internal sealed class EntityAuthoringContract
    {
        private readonly ComponentBinding<JalletixEntityAuthoring> Component;
        private readonly TransformBinding Model;
        private readonly string Id;
        private readonly bool InitiallyEnabled;
        /// <summary>
        /// 0 is beetle, 1 mushroom zombie, 2 condor, 3 plugin; every switch and the Requires
        /// properties key off this code.
        /// </summary>
        private readonly byte Kind;
        private readonly NativeEntityAppearance Appearance;
        private readonly Vector3 NestOffset;
        /// <summary>
        /// The three plugin identity strings stay empty for other kinds and are only compared or
        /// written when Kind is 3.
        /// </summary>
        private readonly string PluginGuid = string.Empty;
        private readonly string FactoryId = string.Empty;
        private readonly string Revision = string.Empty;
        /// <summary>
        /// Hash of the source hierarchy taken at construction; Validate recomputes it with the same
        /// label, and any byte difference means the entity changed before sealing.
        /// </summary>
        private readonly byte[] SourceFingerprint;
        /// <summary>
        /// These four fields are set by ResolveExternal and nulled by ClearExternal.
        /// </summary>
        private GameObject NativePrefab;
        private NativeBeetleSource BeetleProvider;
        private NativeEntityAppearanceBinding BoundAppearance;
        private PluginEntityPrototype PluginPrototype;
        private EntityAuthoringContract(AuthoringBindingOwner Owner,
            JalletixEntityAuthoring Source, int FixedPlacementOrdinal)
        {
            this.Owner = Owner;
            this.FixedPlacementOrdinal = FixedPlacementOrdinal;
            Component = ComponentBinding<JalletixEntityAuthoring>.Create(Owner.BindingRoot, Source);
            Model = TransformBinding.Create(Owner.BindingRoot, Source.ModelRoot.transform);
            Id = Source.Id;
            InitiallyEnabled = Source.InitiallyEnabled;
            // The mushroom zombie case sets no appearance, leaving Appearance null. Only the
            // condor case records a nest offset.
            switch (Source.Behavior)
            {
                case JalletixBeetleBehavior Beetle:
                    Kind = 0;
                    Appearance = NativeEntityAppearance.Create(Beetle.Appearance);
                    break;
                case JalletixMushroomZombieBehavior _:
                    Kind = 1;
                    break;
                case JalletixCondorBehavior Condor:
                    Kind = 2;
                    Appearance = NativeEntityAppearance.Create(Condor.Appearance);
                    NestOffset = Condor.NestOffset;
                    break;
                case JalletixPluginEntityBehavior Plugin:
                    Kind = 3;
                    PluginGuid = Plugin.PluginGuid;
                    FactoryId = Plugin.FactoryId;
                    Revision = Plugin.Revision;
                    break;
                default:
                    throw new InvalidOperationException("The validated Entity behavior is unsupported.");
            }
            SourceFingerprint = DeterministicObjectIdentity.HashObjectHierarchy(
                Source.transform, "JALLETIX/EntityDefinition/v1");
        }

        internal AuthoringBindingOwner Owner { get; }
        internal JalletixEntityAuthoring Source => Component.Source;
        internal ComponentBinding<JalletixEntityAuthoring> SourceBinding => Component;
        internal bool Generated => Owner.Generated;
        internal int FixedPlacementOrdinal { get; }
        internal bool RequiresBeetles => Kind == 0;
        internal bool RequiresZombies => Kind == 1;
        internal bool RequiresCondors => Kind == 2;

        internal EntityZoneBinding CreateZoneBinding(JalletixEntityZoneAuthoring Zone,
            Transform Output, JalletixZoneVolume Volume, int Count, float Chance,
            float Slope, float Spacing)
        {
            // A zero count or zero chance returns the shared empty binding before any count is
            // admitted to a provider. This applies to the condor kind too, although it otherwise
            // ignores Count.
            if (Count == 0 || Chance == 0f)
                return EntityZoneBinding.Empty;
            // At most one of these is non-null: BeetleProvider is only set for kind 0 and
            // PluginPrototype only for kind 3.
            BeetleProvider?.AdmitInitialCount(Count);
            PluginPrototype?.AdmitCount(Count);
            return Kind switch
            {
                0 => EntityZoneBinding.Beetles(Zone, Output, Volume, NativePrefab,
                    BoundAppearance, Count, Chance, Slope, Spacing),
                1 => EntityZoneBinding.Zombies(Zone, Output, Volume, NativePrefab,
                    Count, Chance, Slope, Spacing, false),
                2 => EntityZoneBinding.Condor(Output, Volume, NativePrefab,
                    BoundAppearance, Chance, Volume.Center + NestOffset),
                3 => new PluginEntityPopulation(Zone, Output, Volume, PluginPrototype,
                    Count, Chance, Slope, Spacing),
                _ => throw new InvalidOperationException("The sealed Entity behavior is unsupported."),
            };
        }

        internal static EntityAuthoringContract[] CreateAll(Transform Template, Transform Floor, Transform Campfire,
            BiomeId Biome, AuthoringCandidateGraph Graph)
        {
            // Each item pairs an owner (Item1) with its authoring component (Item3).
            var owned = AuthoringBindingOwner.GraphComponents<JalletixEntityAuthoring>(Template, Biome, Graph, "Entity");
            var contracts = new EntityAuthoringContract[owned.Count];
            // Counts fixed entities per Id with ordinal string comparison, so Ids differing only
            // in case count separately.
            var fixedOrdinal = new Dictionary<string, int>(StringComparer.Ordinal);
            for (int i = 0; i < contracts.Length; i++)
            {
                var item = owned[i];
                var source = item.Item3;
                var metadataFailure = JalletixEntityValueContract.Failure(source);
                if (metadataFailure != null)
                    throw new ArgumentException($"{metadataFailure} Biome '{Biome}', Entity '{source.Id}'.", nameof(Template));
                // Fails if a prop spawner lies in the path. For a non-generated owner it also
                // fails when Floor and Campfire either both contain the entity or both don't.
                if (TransformOwnership.HasPropSpawnerInPath(item.Item1.BindingRoot, source.transform) ||
                    (!item.Item1.Generated &&
                    TransformOwnership.Contains(Floor, source.transform) ==
                    TransformOwnership.Contains(Campfire, source.transform)))
                    throw new ArgumentException($"Biome '{Biome}' Entity '{source.Id}' must belong to exactly one physical root.", nameof(Template));
                // The walk stops at the binding root, so only ancestors inside the owner are
                // checked for another entity, hazard or final-generation component.
                for (var ancestor = source.transform.parent;
                     ancestor != null && ancestor != item.Item1.BindingRoot;
                     ancestor = ancestor.parent)
                {
                    if (ancestor.GetComponent<JalletixEntityAuthoring>() != null ||
                        ancestor.GetComponent<JalletixHazardAuthoring>() != null ||
                        ancestor.GetComponent<JALLETIXFinalGeneration>() != null)
                    {
                        throw new ArgumentException(
                            $"Biome '{Biome}' Entity '{source.Id}' has an unsupported nested or Final owner.",
                            nameof(Template));
                    }
                }
                // Generated contracts all get ordinal 0. Fixed ones number repeats of an Id in
                // list order: three fixed entities with Id "X" get 0, 1 and 2.
                var ordinal = 0;
                if (!item.Item1.Generated)
                {
                    fixedOrdinal.TryGetValue(source.Id, out ordinal);
                    fixedOrdinal[source.Id] = ordinal + 1;
                }
                contracts[i] = new EntityAuthoringContract(item.Item1, source, ordinal);
            }
            return contracts;
        }

        internal void ResolveExternal(NativeBeetleSource Beetles, NativeZombieSource Zombies,
            NativeCondorSource Condors)
        {
            // Each kind needs its own provider and throws if it is null; the other providers may
            // be null.
            switch (Kind)
            {
                case 0:
                    NativePrefab = (Beetles ?? throw new InvalidOperationException("Entity requires PEAK's native Beetle provider.")).Prefab;
                    BeetleProvider = Beetles;
                    // Admits an initial count of one before CreateZoneBinding adds any zone
                    // counts.
                    Beetles.AdmitInitialCount(1);
                    // Without an authored appearance, BoundAppearance stays null and the native
                    // skin is not bound.
                    BoundAppearance = Appearance?.Bind(Beetles.SkinDescriptor);
                    break;
                case 1:
                    NativePrefab = (Zombies ?? throw new InvalidOperationException("Entity requires PEAK's native zombie provider.")).Prefab;
                    break;
                case 2:
                    NativePrefab = (Condors ?? throw new InvalidOperationException("Entity requires PEAK's native Condor provider.")).Prefab;
                    BoundAppearance = Appearance?.Bind(Condors.SkinDescriptor);
                    break;
                case 3:
                    PluginPrototype = PluginEntityPrototype.Create(
                        PluginEntityFactoryRegistry.Require(PluginGuid, FactoryId, Revision),
                        Source.ModelRoot, 1);
                    break;
                default:
                    throw new InvalidOperationException("The sealed Entity behavior is unsupported.");
            }
        }

        internal EntityBinding BindFixed(Transform Root, BiomeId Biome, FeatureOccurrence Occurrence, int Ordinal) =>
            Bind(Component.Resolve(Root, Biome, "Entity"), Occurrence, Ordinal);
        internal JalletixEntityAuthoring ResolveFixedSource(Transform Root, BiomeId Biome) =>
            Component.Resolve(Root, Biome, "Entity");

        internal bool TryBindGenerated(JalletixEntityAuthoring Source, BiomeId Biome,
            FeatureOccurrence Occurrence, int Ordinal, out EntityBinding Binding)
        {
            Binding = null;
            // Returns false without throwing when the source is destroyed, not under an admitted
            // generated root, or when that root resolves to a different instance. The object cast
            // compares references rather than using Unity's equality.
            if (!Source || !Owner.TryGetAdmittedGeneratedRoot(Source.transform, out var root) ||
                (object)Component.Resolve(root, Biome, "Entity") != Source)
                return false;
            Binding = Bind(Source, Occurrence, Ordinal);
            return true;
        }

        private EntityBinding Bind(JalletixEntityAuthoring Source,
            FeatureOccurrence Occurrence, int Ordinal)
        {
            // Re-checks the sealed definition at bind time, so an instance edited after sealing
            // throws rather than binding.
            ValidateMetadata(Source);
            // One binding per authoring instance; binding it a second time throws.
            if (Source.Binding != null)
                throw new InvalidOperationException("Entity instance already has a creation owner.");
            // Non-plugin kinds need NativePrefab from ResolveExternal; if it is missing, this
            // throws instead of binding.
            var binding = Kind == 3
                ? (EntityBinding)PluginPrototype.Bind(Source, Occurrence, Ordinal)
                : EntityZoneBinding.BindAuthored(Source, Occurrence,
                    NativePrefab ?? throw new InvalidOperationException("Entity has no prepared native graph."),
                    BoundAppearance, NestOffset);
            // Stored on the source so the ownership check above rejects a second Bind.
            Source.Binding = binding;
            return binding;
        }

        internal void Validate(Transform Template, BiomeId Biome, AuthoringCandidateGraph Graph)
        {
            // The definition hash is compared last, after ownership, component, model and metadata
            // have passed.
            Owner.Validate(Template, Graph, Source.transform, Biome, "Entity");
            Component.Validate(Owner.BindingRoot, Biome, "Entity");
            Model.Validate(Owner.BindingRoot, Biome.Value, "Entity model");
            ValidateMetadata(Source);
            if (!SourceFingerprint.AsSpan().SequenceEqual(DeterministicObjectIdentity.HashObjectHierarchy(
                Source.transform, "JALLETIX/EntityDefinition/v1")))
            {
                throw new InvalidOperationException($"Biome '{Biome}' changed Entity '{Id}' before sealing.");
            }
        }

        private void ValidateMetadata(JalletixEntityAuthoring Source)
        {
            // A null captured appearance only matches a null authored one; otherwise Matches
            // decides.
            var matches = Kind switch
            {
                0 => Source.Behavior is JalletixBeetleBehavior B &&
                     (Appearance == null ? B.Appearance == null : Appearance.Matches(B.Appearance)),
                1 => Source.Behavior is JalletixMushroomZombieBehavior,
                2 => Source.Behavior is JalletixCondorBehavior C &&
                     C.NestOffset.Equals(NestOffset) &&
                     (Appearance == null ? C.Appearance == null : Appearance.Matches(C.Appearance)),
                3 => Source.Behavior is JalletixPluginEntityBehavior P &&
                     P.PluginGuid == PluginGuid && P.FactoryId == FactoryId &&
                     P.Revision == Revision,
                _ => throw new InvalidOperationException("The sealed Entity behavior is unsupported."),
            };
            // A disabled component counts as a changed definition, just like a changed Id,
            // InitiallyEnabled or behaviour.
            if (!Source.enabled || Source.Id != Id || Source.InitiallyEnabled != InitiallyEnabled || !matches)
                throw new InvalidOperationException($"Entity '{Id}' changed its sealed definition.");
        }

        internal void WriteManifest(System.IO.BinaryWriter Writer, bool External)
        {
            // The write sequence defines the manifest layout; optional parts are guarded by
            // Generated, Kind, a presence flag and External.
            Owner.WriteManifest(Writer);
            Component.WriteManifest(Writer);
            Model.WriteManifest(Writer);
            Writer.Write(Id);
            Writer.Write(InitiallyEnabled);
            Writer.Write(Kind);
            // Only fixed contracts write their ordinal, so generated and fixed entries differ in
            // length.
            if (!Generated)
                Writer.Write(FixedPlacementOrdinal);
            // The fingerprint is length-prefixed so its bytes can be delimited.
            Writer.Write(SourceFingerprint.Length);
            Writer.Write(SourceFingerprint);
            // The presence flag precedes the optional appearance block.
            Writer.Write(Appearance != null);
            Appearance?.WriteManifest(Writer);
            if (Kind == 2)
                ManifestEncoding.WriteVector(Writer, NestOffset);
            if (Kind == 3)
            {
                Writer.Write(PluginGuid);
                Writer.Write(FactoryId);
                Writer.Write(Revision);
                // External manifests also include prepared state, so ResolveExternal must have run
                // first; a missing plugin prototype throws.
                if (External)
                    (PluginPrototype ?? throw new InvalidOperationException("Entity plugin prototype is not prepared.")).WriteManifest(Writer);
            }
            if (External && Appearance != null)
                BoundAppearance.WriteManifest(Writer);
        }

        internal void ClearExternal()
        {
            NativePrefab = null;
            BeetleProvider = null;
            BoundAppearance = null;
            // The field is cleared before Dispose runs, so it never keeps a disposed prototype,
            // even if Dispose throws.
            var plugin = PluginPrototype;
            PluginPrototype = null;
            plugin?.Dispose();
        }
    }
}
