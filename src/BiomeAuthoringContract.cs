/*
 * Turns one biome authoring definition into a validated contract that is not changed after
 * construction. Create checks the root prefab and its candidate prefab graph, builds a
 * sub-contract for each category, cross-checks them for overlaps and conflicting ownership,
 * constructs the object and runs ValidateSource once. After that the contract is used in phases.
 * ResolveExternal and the Resolve...Sources methods bind providers, and ClearExternal drops those
 * bindings. Resolve and the Bind/Prepare methods produce runtime objects for a live root, and the
 * two manifest writers serialize the captured state. Flow, hazard and entity sources share one
 * activation index space that begins after the fog zones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Holds every captured sub-contract for one biome. Apart from BoundNativeVisualSource, all
    /// fields are readonly and set once by the private constructor, which is reached only through
    /// Create.
    /// </summary>
    internal sealed class BiomeAuthoringContract
    {
        /// <summary>
        /// The authoring definition the contract was captured from. It is kept so ValidateSource
        /// can compare its live values and lists against the captured ones.
        /// </summary>
        private readonly JalletixBiomeDefinition Source;
        /// <summary>
        /// Behavior captured at construction. ValidateSource fails if Source.Behavior later
        /// differs, and the manifest writes this value as a single byte.
        /// </summary>
        private readonly JalletixBiomeBehavior BehaviorValue;
        /// <summary>
        /// Transform of Source.RootPrefab at capture time. ValidateSource requires the prefab to
        /// still resolve to this same transform, and most checks search below it.
        /// </summary>
        private readonly Transform Template;
        /// <summary>
        /// Private copy of the seal, or null. Create rejects any length other than 32 and only
        /// accepts a seal when presentation dependencies exist. The manifest writes it with a
        /// length prefix.
        /// </summary>
        private readonly byte[] DependencySeal;
        private readonly VisualAuthoringContract[] Visuals;
        private readonly CustomVisualContract[] CustomVisuals;
        private readonly NativeVisualContract NativeVisual;
        private readonly AtmosphereAuthoringContract Atmosphere;
        private readonly EffectAuthoringContract[] Effects;
        private readonly EffectZoneAuthoringContract[] EffectZones;
        private readonly FogZoneAuthoringContract[] FogZones;
        /// <summary>
        /// Read-only wrapper over the adapter array handed in by Create. Only each adapter's
        /// PreparedContent reaches the manifest.
        /// </summary>
        private readonly IReadOnlyList<JalletixFogShaderAdapter> FogShaders;
        private readonly NativeResolverContract[] NativeResolvers;
        private readonly SurfaceTextureAuthoringContract[] SurfaceTextures;
        private readonly NativeMaterialContract[] NativeMaterials;
        private readonly NativeSpawnerContract[] NativeSpawnerDefinitions;
        private readonly PropInteractionContract[] PropInteractions;
        private readonly GeneratedNativeFlowContract[] GeneratedFlows;
        /// <summary>
        /// All flow sources in activation order: fixed flow resolvers first, then the sources of
        /// generated flows. Their positions define FlowSourceIndices and the first block of
        /// SourceTargets.
        /// </summary>
        private readonly IReadOnlyList<NativeFlowContract> FlowSources;
        private readonly ItemSpawnerContract[] ItemSpawnerContracts;
        private readonly HookedPropContract[] HookedPropContracts;
        private readonly HookedPropGenerationContract[] HookedGenerationContracts;
        private readonly GeneratedPropAssetCatalog GeneratedPropAssets;
        private readonly ClimbSurfaceAuthoringContract[] ClimbSurfaces;
        private readonly PlacementAuthoringContract Placement;
        private readonly CriticalGenerationContract[] CriticalGeneration;
        private readonly EntityZoneContract[] EntityZones;
        private readonly HazardZoneContract[] HazardZones;
        private readonly HazardAuthoringContract[] HazardDefinitions;
        private readonly EntityAuthoringContract[] EntityDefinitions;
        /// <summary>
        /// One activation entry per flow source, hazard definition and entity definition, in that
        /// order. The constructor describes how positions map to target indices.
        /// </summary>
        private readonly SourceActivationTarget[] SourceTargets;
        /// <summary>
        /// Maps each flow contract to its activation index, which is the fog-zone count plus its
        /// position. The constructor fills it once with Dictionary.Add, so a repeated contract
        /// throws there.
        /// </summary>
        private readonly Dictionary<NativeFlowContract, int> FlowSourceIndices = new();
        private readonly NativeClimbingFixtureContract[] ClimbingFixtureContracts;
        /// <summary>
        /// Lets BindGeneratedFlows and ContainsGeneratedFlows find the generated flow contract for
        /// a candidate prefab. It is keyed by CandidateTemplate, so two generated contracts on one
        /// prefab throw during construction.
        /// </summary>
        private readonly Dictionary<GameObject, GeneratedNativeFlowContract> GeneratedFlowsByPrefab = new();
        /// <summary>
        /// Activation index for each hazard or entity source component, read by
        /// ActorSourceTargetIndex. Hazards and entities share this map, so one component used by
        /// both throws on Add.
        /// </summary>
        private readonly Dictionary<Component, int> ActorSourceIndices = new();
        private readonly AmuletSpawnerPlan Amulets;
        private readonly CampfireAuthoringContract CampfireAuthoring;
        private readonly StatueContract Statue;
        private readonly LuggageContract[] Luggage;
        private readonly SoundEmitterContract[] SoundEmitters;
        private readonly StingerContract[] Stingers;
        private readonly AudioClip[] AmbienceClips;
        private readonly AudioClip[] EffectSoundClips;
        private readonly AudioClip[] EnterSoundClips;
        /// <summary>
        /// The four biome ID lists are stored sorted by ordinal value, as produced by CopyBiomeIds.
        /// This is why SameBiomeIds sorts the live list before comparing.
        /// </summary>
        private readonly BiomeId[] FavoriteBiomes;
        private readonly BiomeId[] OverwrittenBiomes;
        private readonly BiomeId[] BeforeBiomes;
        private readonly BiomeId[] AfterBiomes;
        /// <summary>
        /// The only mutable field. ResolveExternal sets it when a native visual preset exists and
        /// ClearExternal resets it. EffectiveDayNightProfile and NativeVisualSource read it.
        /// </summary>
        private NativeVisualSource BoundNativeVisualSource;

        /// <summary>
        /// Stores the parts Create has already validated and derives the index tables. FlowSources,
        /// HazardDefinitions and EntityDefinitions must not repeat entries, and GeneratedFlows must
        /// not repeat a CandidateTemplate, because each goes into a dictionary through Add.
        /// FogZones, HazardDefinitions and EntityDefinitions are dereferenced here, so they must be
        /// non-null arrays.
        /// </summary>
        private BiomeAuthoringContract(JalletixBiomeDefinition Source, Transform Template, byte[] DependencySeal,
            VisualAuthoringContract[] Visuals, CustomVisualContract[] CustomVisuals,
            NativeVisualContract NativeVisual, AtmosphereAuthoringContract Atmosphere,
            EffectAuthoringContract[] Effects, EffectZoneAuthoringContract[] EffectZones,
            FogZoneAuthoringContract[] FogZones, JalletixFogShaderAdapter[] FogShaderAdapters,
            NativeResolverContract[] NativeResolvers, SurfaceTextureAuthoringContract[] SurfaceTextures,
            PropInteractionContract[] PropInteractions,
            GeneratedNativeFlowContract[] GeneratedFlows, NativeFlowContract[] FlowSources,
            ItemSpawnerContract[] ItemSpawnerContracts, HookedPropContract[] HookedPropContracts,
            HookedPropGenerationContract[] HookedGenerationContracts,
            GeneratedPropAssetCatalog GeneratedPropAssets,
            ClimbSurfaceAuthoringContract[] ClimbSurfaces,
            PlacementAuthoringContract Placement, CriticalGenerationContract[] CriticalGeneration,
            EntityZoneContract[] EntityZones, HazardZoneContract[] HazardZones,
            HazardAuthoringContract[] HazardDefinitions, EntityAuthoringContract[] EntityDefinitions,
            NativeClimbingFixtureContract[] ClimbingFixtures, AmuletSpawnerPlan Amulets,
            CampfireAuthoringContract CampfireAuthoring,
            StatueContract Statue, LuggageContract[] Luggage, SoundEmitterContract[] SoundEmitters,
            StingerContract[] Stingers,
            AudioClip[] AmbienceClips, AudioClip[] EffectSoundClips, AudioClip[] EnterSoundClips,
            BiomeId[] FavoriteBiomes, BiomeId[] OverwrittenBiomes, BiomeId[] BeforeBiomes, BiomeId[] AfterBiomes,
            (bool HerbalistShop, bool Hospital) Modifiers,
            NativeMaterialContract[] NativeMaterials, NativeSpawnerContract[] NativeSpawners)
        {
            this.Source = Source;
            this.Modifiers = Modifiers;
            this.NativeMaterials = NativeMaterials;
            NativeSpawnerDefinitions = NativeSpawners;
            BehaviorValue = Source.Behavior;
            this.Template = Template;
            // The seal is cloned so that later writes to the caller's array cannot change the
            // stored or serialized value.
            this.DependencySeal = DependencySeal == null ? null : (byte[])DependencySeal.Clone();
            this.Visuals = Visuals;
            this.CustomVisuals = CustomVisuals;
            this.NativeVisual = NativeVisual;
            this.Atmosphere = Atmosphere;
            this.Effects = Effects;
            this.EffectZones = EffectZones;
            this.FogZones = FogZones;
            FogShaders = Array.AsReadOnly(FogShaderAdapters);
            this.NativeResolvers = NativeResolvers;
            this.SurfaceTextures = SurfaceTextures;
            this.PropInteractions = PropInteractions;
            this.GeneratedFlows = GeneratedFlows;
            this.FlowSources = Array.AsReadOnly(FlowSources);
            // Flow indices start after the fog zones. Example: with 2 fog zones and 3 flow
            // sources, the flows receive indices 2, 3 and 4.
            for (int I = 0; I < FlowSources.Length; I++)
            {
                FlowSourceIndices.Add(FlowSources[I], FogZones.Length + I);
            }
            foreach (GeneratedNativeFlowContract Flow in GeneratedFlows)
            {
                GeneratedFlowsByPrefab.Add(Flow.CandidateTemplate, Flow);
            }
            this.ItemSpawnerContracts = ItemSpawnerContracts;
            this.HookedPropContracts = HookedPropContracts;
            this.HookedGenerationContracts = HookedGenerationContracts;
            this.GeneratedPropAssets = GeneratedPropAssets;
            this.ClimbSurfaces = ClimbSurfaces;
            this.Placement = Placement;
            this.CriticalGeneration = CriticalGeneration;
            this.EntityZones = EntityZones;
            this.HazardZones = HazardZones;
            this.HazardDefinitions = HazardDefinitions;
            this.EntityDefinitions = EntityDefinitions;
            // Activation table layout: flows occupy positions 0 to F-1, hazards F to F+H-1, and
            // entities follow. Every TargetIndex is the position plus the fog-zone count, so fog
            // zones and sources never share an index.
            SourceTargets = new SourceActivationTarget[FlowSources.Length + HazardDefinitions.Length + EntityDefinitions.Length];
            for (int I = 0; I < FlowSources.Length; I++)
            {
                // Only flow sources carry their own cover delay and enabled state from the flow
                // contract. Hazards and entities below always use 0 seconds.
                SourceTargets[I] = new SourceActivationTarget(
                    FogZones.Length + I,
                    FlowSources[I].CoverDelaySeconds,
                    FlowSources[I].InitiallyEnabled);
            }
            for (int I = 0; I < HazardDefinitions.Length; I++)
            {
                // Example continued: with 3 flows and 1 hazard, the hazard sits at position 3 and
                // gets TargetIndex 2 + 3 = 5.
                int Index = FlowSources.Length + I;
                SourceTargets[Index] = new SourceActivationTarget(
                    FogZones.Length + Index,
                    0f,
                    HazardDefinitions[I].Source.InitiallyEnabled);
                // The key is the hazard's source component, so runtime code can look up the
                // activation index from that component alone.
                ActorSourceIndices.Add(HazardDefinitions[I].Source, SourceTargets[Index].TargetIndex);
            }
            for (int I = 0; I < EntityDefinitions.Length; I++)
            {
                // Entities follow flows and hazards. With 2 fog zones, 3 flows, 1 hazard and 2
                // entities, the entities take positions 4 and 5 and target indices 6 and 7.
                int Index = FlowSources.Length + HazardDefinitions.Length + I;
                SourceTargets[Index] = new SourceActivationTarget(
                    FogZones.Length + Index,
                    0f,
                    EntityDefinitions[I].Source.InitiallyEnabled);
                ActorSourceIndices.Add(EntityDefinitions[I].Source, SourceTargets[Index].TargetIndex);
            }
            ClimbingFixtureContracts = ClimbingFixtures;
            this.Amulets = Amulets;
            this.CampfireAuthoring = CampfireAuthoring;
            this.Statue = Statue;
            this.Luggage = Luggage;
            this.SoundEmitters = SoundEmitters;
            this.Stingers = Stingers;
            this.AmbienceClips = AmbienceClips;
            this.EffectSoundClips = EffectSoundClips;
            this.EnterSoundClips = EnterSoundClips;
            this.FavoriteBiomes = FavoriteBiomes;
            this.OverwrittenBiomes = OverwrittenBiomes;
            this.BeforeBiomes = BeforeBiomes;
            this.AfterBiomes = AfterBiomes;
            // The display fields are copied from the source at construction. SegmentId appends
            // '/segment' to the ID value and is the first string written to every manifest.
            Id = Source.BiomeId;
            SegmentId = Id.Value + "/segment";
            DisplayTitle = Source.DisplayTitle;
            Color = Source.Color;
        }

        internal BiomeId Id { get; }
        internal string SegmentId { get; }
        internal string DisplayTitle { get; }
        internal Color Color { get; }
        /// <summary>
        /// Whether the template carries the herbalist-shop and hospital modifiers.
        /// NativeModifiers.Capture records them during Create, ValidateSource rechecks them, and
        /// the manifest writes them only when at least one is set.
        /// </summary>
        internal (bool HerbalistShop, bool Hospital) Modifiers { get; }
        /// <summary>
        /// These expose the arrays copied by Create as read-only lists. CopyClips has already
        /// rejected null or destroyed clips in them.
        /// </summary>
        internal IReadOnlyList<AudioClip> Ambience => AmbienceClips;
        internal IReadOnlyList<AudioClip> EffectSounds => EffectSoundClips;
        internal IReadOnlyList<AudioClip> EnterSounds => EnterSoundClips;
        internal IReadOnlyList<ItemSpawnerContract> ItemSpawners => ItemSpawnerContracts;
        internal IReadOnlyList<HookedPropContract> HookedProps => HookedPropContracts;
        internal IReadOnlyList<HookedPropGenerationContract> HookedGeneration => HookedGenerationContracts;
        internal GeneratedPropAssetCatalog GeneratedPropCatalog => GeneratedPropAssets;
        /// <summary>
        /// Without an amulet plan these report 0 and an empty list instead of null, so callers need
        /// no null check.
        /// </summary>
        internal int AmuletOpportunityCoverage => Amulets?.OpportunityCoverage ?? 0;
        internal IReadOnlyList<string> AmuletSourceBindings => Amulets?.SourceBindings ?? Array.Empty<string>();
        /// <summary>
        /// This is a no-op when the biome has no amulet plan, and so is ConfigureAmulets. Otherwise
        /// the call is forwarded together with this biome's ID.
        /// </summary>
        internal void ResolveAmuletSource(NativeAmuletSourceContract Provider)
        {
            Amulets?.BindProvider(Provider);
        }
        internal void ConfigureAmulets(Transform Root, MapRun Run, MapSlot Owner)
        {
            Amulets?.Configure(Root, Id, Run, Owner);
        }
        /// <summary>
        /// True when any entity zone or entity definition needs native beetles. Zones are checked
        /// first, and both loops stop at the first match.
        /// </summary>
        internal bool RequiresNativeBeetles
        {
            get
            {
                foreach (EntityZoneContract Zone in EntityZones)
                {
                    if (Zone.RequiresBeetles)
                    {
                        return true;
                    }
                }
                foreach (EntityAuthoringContract Definition in EntityDefinitions)
                {
                    if (Definition.RequiresBeetles)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Binds every entity zone against the runtime root in zone order, so each result index
        /// matches the EntityZones index. With no zones, the shared empty array is returned.
        /// </summary>
        internal EntityZoneBinding[] BindEntityZones(Transform Root)
        {
            if (EntityZones.Length == 0)
            {
                return Array.Empty<EntityZoneBinding>();
            }
            EntityZoneBinding[] Result = new EntityZoneBinding[EntityZones.Length];
            for (int I = 0; I < Result.Length; I++)
            {
                Result[I] = EntityZones[I].Bind(Root, Id);
            }
            return Result;
        }
        /// <summary>
        /// Follows the beetle rule: a single zone or a single definition that needs zombies is
        /// enough. RequiresNativeCondors below uses the same rule.
        /// </summary>
        internal bool RequiresNativeZombies => Array.Exists(
            EntityZones,
            Zone => Zone.RequiresZombies) || Array.Exists(
                EntityDefinitions,
                Definition => Definition.RequiresZombies);
        internal bool RequiresNativeCondors => Array.Exists(
            EntityZones,
            Zone => Zone.RequiresCondors) || Array.Exists(
                EntityDefinitions,
                Definition => Definition.RequiresCondors);
        internal IReadOnlyList<HazardAuthoringContract> Hazards => HazardDefinitions;
        internal IReadOnlyList<EntityAuthoringContract> Entities => EntityDefinitions;
        /// <summary>
        /// Bitwise OR of the mechanical masks of all hazard definitions, or 0 when there are none.
        /// Example: masks 0b001 and 0b100 give 0b101.
        /// </summary>
        internal int RequiredMechanicalHazardMask
        {
            get
            {
                int Mask = 0;
                foreach (HazardAuthoringContract Hazard in HazardDefinitions)
                {
                    Mask |= Hazard.RequiredMechanicalMask;
                }
                return Mask;
            }
        }
        /// <summary>
        /// Hands the same provider set to every hazard definition. ClearExternal later calls
        /// ClearExternal on each of them.
        /// </summary>
        internal void ResolveMechanicalHazards(NativeMechanicalHazards Providers)
        {
            foreach (HazardAuthoringContract Hazard in HazardDefinitions)
            {
                Hazard.ResolveExternal(Providers);
            }
        }
        /// <summary>
        /// These three checks look only at hazard zones, not at hazard definitions. Those report
        /// their needs through RequiredMechanicalHazardMask instead.
        /// </summary>
        internal bool RequiresNativeTornados => Array.Exists(HazardZones, Zone => Zone.RequiresTornados);
        internal bool RequiresNativeTumbleweeds => Array.Exists(
            HazardZones, Zone => Zone.RequiresTumbleweeds);
        internal bool RequiresNativeEruptions => Array.Exists(
            HazardZones, Zone => Zone.RequiresEruptions);
        internal IReadOnlyList<NativeClimbingFixtureContract> ClimbingFixtures => ClimbingFixtureContracts;
        internal IReadOnlyList<SurfaceTextureAuthoringContract> SurfaceTextureContracts => SurfaceTextures;
        internal IReadOnlyList<NativeMaterialContract> NativeMaterialContracts => NativeMaterials;
        internal IReadOnlyList<NativeSpawnerContract> NativeSpawnerContracts => NativeSpawnerDefinitions;
        /// <summary>
        /// True when at least one captured native spawner selects the Props kind.
        /// </summary>
        internal bool RequiresNativeContentProps => Array.Exists(
            NativeSpawnerDefinitions,
            Definition => Definition.Selection.Kind == JalletixNativeSpawnerKind.Props);
        internal IReadOnlyList<PropInteractionContract> PropInteractionContracts => PropInteractions;
        /// <summary>
        /// Union of the vine masks of all prop interactions, or 0 when none needs vines.
        /// ResolveVineSources resolves only the interactions whose own mask is non-zero.
        /// </summary>
        internal int RequiredNativeVineMask
        {
            get
            {
                int Mask = 0;
                foreach (PropInteractionContract Interaction in PropInteractions)
                {
                    Mask |= Interaction.RequiresVineMask;
                }
                return Mask;
            }
        }
        internal void ResolveVineSources(NativeVineRecipes Recipes)
        {
            foreach (PropInteractionContract Interaction in PropInteractions)
            {
                if (Interaction.RequiresVineMask != 0)
                {
                    Interaction.ResolveNative(Recipes);
                }
            }
        }
        internal bool RequiresNativeRopes => Array.Exists(
            ClimbingFixtureContracts,
            Fixture => Fixture.RequiresRope);
        internal bool RequiresNativeMountedTools => Array.Exists(
            ClimbingFixtureContracts,
            Fixture => Fixture.RequiresMountedTool);
        /// <summary>
        /// Every fixture receives both sources, whether or not it needs them. Tool defaults to null
        /// for callers without a mounted-tool source.
        /// </summary>
        internal void ResolveRopeSource(
            NativeHangingRopeSource Rope,
            NativeMountedToolSource Tool = null)
        {
            foreach (NativeClimbingFixtureContract Fixture in ClimbingFixtureContracts)
            {
                Fixture.ResolveExternal(Rope, Tool);
            }
        }
        /// <summary>
        /// Unlike BindEntityZones there is no shortcut for an empty list: a new zero-length array
        /// is returned. Result order matches HazardZones.
        /// </summary>
        internal HazardZoneBinding[] BindHazardZones(Transform Root)
        {
            HazardZoneBinding[] Result = new HazardZoneBinding[HazardZones.Length];
            for (int I = 0; I < Result.Length; I++)
            {
                Result[I] = HazardZones[I].Bind(Root, Id);
            }
            return Result;
        }
        /// <summary>
        /// Order matters. Definitions are resolved first, then each zone resolves its references to
        /// those definitions, and only then does each zone receive the external sources.
        /// </summary>
        internal void ResolveEntitySources(
            NativeBeetleSource Beetles,
            NativeZombieSource Zombies,
            NativeCondorSource Condors)
        {
            foreach (EntityAuthoringContract Definition in EntityDefinitions)
            {
                Definition.ResolveExternal(Beetles, Zombies, Condors);
            }
            foreach (EntityZoneContract Zone in EntityZones)
            {
                Zone.ResolveDefinitionSources(EntityDefinitions);
            }
            foreach (EntityZoneContract Zone in EntityZones)
            {
                Zone.ResolveExternal(Beetles, Zombies, Condors);
            }
        }
        /// <summary>
        /// OR of every entity zone's 64-bit actor profile mask. Entity definitions do not
        /// contribute, and the result is 0 when there are no zones.
        /// </summary>
        internal ulong RequiredNativeActorProfiles
        {
            get
            {
                ulong Result = 0UL;
                foreach (EntityZoneContract Zone in EntityZones)
                {
                    Result |= Zone.RequiredNativeActorProfiles;
                }
                return Result;
            }
        }
        internal void ResolveNativeActorProfiles(NativeActorProfileSources Sources)
        {
            foreach (EntityZoneContract Zone in EntityZones)
            {
                Zone.ResolveNativeActorProfiles(Sources);
            }
        }
        /// <summary>
        /// Eruptions defaults to null for callers without an eruption source. Every hazard zone
        /// gets the same three arguments.
        /// </summary>
        internal void ResolveHazardSources(
            NativeTornadoSource Tornados,
            NativeTumbleweedSource Tumbleweeds,
            NativeEruptionSource Eruptions = null)
        {
            foreach (HazardZoneContract Zone in HazardZones)
            {
                Zone.ResolveExternal(Tornados, Tumbleweeds, Eruptions);
            }
        }
        internal IReadOnlyList<EffectAuthoringContract> EffectContracts => Effects;
        internal IReadOnlyList<VisualAuthoringContract> VisualContracts => Visuals;
        internal NativeVisualSource NativeVisualSource => BoundNativeVisualSource;
        internal NativeVisualContract NativeVisualAppearance => NativeVisual;
        /// <summary>
        /// False when there is no native visual, because the null-conditional gives null and null
        /// == true is false.
        /// </summary>
        internal bool SuppressNativeParticles => NativeVisual?.SuppressNativeParticles == true;
        /// <summary>
        /// True when any effect zone needs native fog. The loop stops at the first match, and an
        /// empty zone list gives false.
        /// </summary>
        internal bool RequiresNativeFog
        {
            get
            {
                foreach (EffectZoneAuthoringContract Zone in EffectZones)
                {
                    if (Zone.RequiresNativeFog)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// With a native visual preset, the day-night profile comes from the bound native source.
        /// Until ResolveExternal binds it, or after ClearExternal, this throws
        /// InvalidOperationException. Without a preset it falls back to the authoring definition's
        /// profile.
        /// </summary>
        internal DayNightProfile EffectiveDayNightProfile
        {
            get
            {
                if (NativeVisual != null)
                {
                    return BoundNativeVisualSource?.DayNightProfile ?? throw new InvalidOperationException(
                        $"Biome '{Id}' native visual preset is not live-bound.");
                }
                return Source.DayNightProfile;
            }
        }
        internal IReadOnlyList<EffectZoneAuthoringContract> EffectZoneContracts => EffectZones;
        internal IReadOnlyList<FogZoneAuthoringContract> FogZoneContracts => FogZones;
        internal IReadOnlyList<JalletixFogShaderAdapter> FogShaderAdapters => FogShaders;
        internal IReadOnlyList<NativeFlowContract> NativeSourceContracts => FlowSources;
        /// <summary>
        /// Uses the dictionary indexer, so a contract not captured by this biome throws
        /// KeyNotFoundException rather than returning a sentinel. ActorSourceTargetIndex behaves
        /// the same for components.
        /// </summary>
        internal int NativeSourceTargetIndex(NativeFlowContract Source) => FlowSourceIndices[Source];
        internal IReadOnlyList<SourceActivationTarget> SourceActivationTargets => SourceTargets;
        internal int ActorSourceTargetIndex(Component Source) => ActorSourceIndices[Source];
        internal bool HasGeneratedFlows => GeneratedFlows.Length != 0;
        internal bool ContainsGeneratedFlows(GameObject Prefab) => GeneratedFlowsByPrefab.ContainsKey(Prefab);
        /// <summary>
        /// Fixed flows are the resolvers flagged IsFlow. Resolve skips them, and PrepareFixedFlows
        /// handles them instead.
        /// </summary>
        internal bool HasFixedFlows => Array.Exists(NativeResolvers, Resolver => Resolver.IsFlow);
        /// <summary>
        /// Returns an empty array when the prefab is not a generated-flow candidate of this biome.
        /// Otherwise the matching contract resolves flows on the instance's transform, within the
        /// given budget and biome frame.
        /// </summary>
        internal NativeFlowRuntime[] BindGeneratedFlows(
            GameObject Prefab, GameObject Instance, GeneratedGeometryBudget Budget, Transform BiomeFrame)
        {
            if (!GeneratedFlowsByPrefab.TryGetValue(Prefab, out GeneratedNativeFlowContract Contract))
            {
                return Array.Empty<NativeFlowRuntime>();
            }
            return Contract.Resolve(Instance.transform, Id, Budget, BiomeFrame);
        }
        /// <summary>
        /// Asks every resolver for a flow and leaves out the ones that return null. The result
        /// keeps resolver order but can be shorter than NativeResolvers.
        /// </summary>
        internal NativeFlowRuntime[] PrepareFixedFlows(
            Transform Root, GeneratedGeometryBudget Budget, FinalForceOccurrence Selection)
        {
            List<NativeFlowRuntime> Flows = new();
            foreach (NativeResolverContract Resolver in NativeResolvers)
            {
                NativeFlowRuntime Flow = Resolver.ResolveFlow(Root, Id, Budget, Selection);
                if (Flow != null)
                {
                    Flows.Add(Flow);
                }
            }
            return Flows.ToArray();
        }
        /// <summary>
        /// Each flow is initialized with a fresh default SpawnData and the given surface query. The
        /// first failure throws, and flows earlier in the array stay initialized.
        /// </summary>
        internal void InitializeFixedFlows(NativeFlowRuntime[] Flows, NativeFlowSurfaceQuery Trace)
        {
            foreach (NativeFlowRuntime Flow in Flows)
            {
                if (!Flow.Initialize(new PropSpawner.SpawnData(), Trace))
                {
                    throw new InvalidOperationException(
                        $"Native flow '{Flow.SourceTransform.name}' could not be placed.");
                }
            }
        }
        internal IReadOnlyList<SoundEmitterContract> SoundEmitterContracts => SoundEmitters;
        /// <summary>
        /// Delegates to Placement with this biome's ID. The stable check runs on the biome root,
        /// and ValidateGeneratedPlacement runs the generated check on a feature root.
        /// </summary>
        internal void ValidatePlacementRuntime(Transform Root)
        {
            Placement.ValidateStableRuntime(Root, Id);
        }
        internal IReadOnlyList<VariationContract> VariationGroups => Placement.VariationGroups;
        /// <summary>
        /// EffectiveWeight is passed through unchanged to Placement together with the root and
        /// biome ID.
        /// </summary>
        internal VariationOccurrence PrepareVariations(
            Transform Root, Func<string, string, float> EffectiveWeight)
        {
            return Placement.PrepareVariations(Root, Id, EffectiveWeight);
        }
        internal void ValidateGeneratedPlacement(Transform FeatureRoot)
        {
            Placement.ValidateGeneratedRuntime(FeatureRoot, Id);
        }
        /// <summary>
        /// Returns null, not an empty dictionary, when there are no critical-generation markers.
        /// Otherwise every contract writes into one shared dictionary and receives its own position
        /// in CriticalGeneration.
        /// </summary>
        internal IReadOnlyDictionary<LevelGenStep, int> ResolveCriticalGeneration(Transform Root)
        {
            if (CriticalGeneration.Length == 0)
            {
                return null;
            }
            Dictionary<LevelGenStep, int> Ranges = new();
            for (int I = 0; I < CriticalGeneration.Length; I++)
            {
                CriticalGeneration[I].Resolve(Root, Id, Ranges, I);
            }
            return Ranges;
        }
        /// <summary>
        /// True when any luggage is generated. Resolve skips such luggage, and
        /// TryResolveGeneratedLuggage resolves it later.
        /// </summary>
        internal bool HasGeneratedLuggage
        {
            get
            {
                foreach (LuggageContract Luggage in Luggage)
                {
                    if (Luggage.Generated)
                    {
                        return true;
                    }
                }
                return false;
            }
        }
        /// <summary>
        /// Union of the native source masks of the fixed resolvers and the generated flows, or 0
        /// when there are neither.
        /// </summary>
        internal int RequiredNativeResolverMask
        {
            get
            {
                int Mask = 0;
                foreach (NativeResolverContract Resolver in NativeResolvers)
                {
                    Mask |= Resolver.NativeSourceMask;
                }
                foreach (GeneratedNativeFlowContract Generated in GeneratedFlows)
                {
                    Mask |= Generated.NativeSourceMask;
                }
                return Mask;
            }
        }
        /// <summary>
        /// One bit per native visual preset, at the enum's underlying value. Example: a preset with
        /// value 3 gives 1 &lt;&lt; 3 = 8, and no preset gives 0.
        /// </summary>
        internal int RequiredNativeVisualMask => NativeVisual == null ? 0 : 1 << (byte)NativeVisual.Preset;
        /// <summary>
        /// Same bit as RequiredNativeVisualMask, but 0 when there is no preset or when the preset
        /// suppresses native particles.
        /// </summary>
        internal int RequiredNativeParticleMask => NativeVisual != null && !NativeVisual.SuppressNativeParticles
            ? 1 << (byte)NativeVisual.Preset
            : 0;
        /// <summary>
        /// Union of the native source masks of all effects, or 0 with no effects.
        /// </summary>
        internal int RequiredNativeEffectParticleMask
        {
            get
            {
                int Mask = 0;
                foreach (EffectAuthoringContract Effect in Effects)
                {
                    Mask |= Effect.NativeSourceMask;
                }
                return Mask;
            }
        }

        /// <summary>
        /// True when any luggage definition needs the native catalog. The loop stops at the first
        /// match.
        /// </summary>
        internal bool NeedsNativeCatalog
        {
            get
            {
                foreach (LuggageContract Luggage in Luggage)
                {
                    if (Luggage.RequiresNativeCatalog)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        /// <summary>
        /// Builds and validates the contract for one definition, and every failure here throws
        /// ArgumentException. Steps run in dependency order: catalogs are checked against the
        /// graph, effects are built before visuals (each visual looks up its effect), resolvers
        /// after surface textures (they receive SurfaceSources), and hazard and entity definitions
        /// before effect zones. The object is constructed only after every cross-check has passed,
        /// and ValidateSource then runs on it once.
        /// </summary>
        internal static BiomeAuthoringContract Create(
            JalletixBiomeDefinition Source, byte[] DependencySeal,
            Dictionary<JalletixFluidDefinition, FluidDefinitionContract> FluidDefinitions)
        {
            // A null seal is allowed at this point. Whether one is required is decided near the
            // end from the presentation dependencies found.
            if (DependencySeal != null && DependencySeal.Length != 32)
            {
                throw new ArgumentException(
                    "A presentation dependency seal must contain 32 bytes.",
                    nameof(DependencySeal));
            }
            // Each list is copied, rejected if it holds invalid, self-referencing or duplicate
            // IDs, and sorted ordinally.
            BiomeId[] Favorites = CopyBiomeIds(Source.Favorites, Source.BiomeId, "Favorites");
            BiomeId[] Overwritten = CopyBiomeIds(Source.Overwrites, Source.BiomeId, "Overwrites");
            BiomeId[] Before = CopyBiomeIds(Source.Before, Source.BiomeId, "Before");
            BiomeId[] After = CopyBiomeIds(Source.After, Source.BiomeId, "After");
            // Unity's overloaded truthiness makes this reject both a null prefab and a destroyed
            // one.
            if (!Source.RootPrefab)
            {
                throw new ArgumentException($"Biome '{Source.BiomeId}' is missing its root prefab.", nameof(Source));
            }
            Transform Template = Source.RootPrefab.transform;
            (bool, bool) Modifiers = NativeModifiers.Capture(Template);
            // Every channel must be encodable by ManifestEncoding, otherwise the color could not
            // be written into the manifest.
            ValidateColor(Source.Color, Source.BiomeId, "ambient color");
            AudioClip[] Ambience = CopyClips(Source.AmbienceSounds, Source.BiomeId, "ambient sound");
            AudioClip[] Effects = CopyClips(Source.EffectSounds, Source.BiomeId, "effect sound");
            AudioClip[] EnterSounds = CopyClips(Source.EnterSounds, Source.BiomeId, "entry sound");
            // The candidate graph's Ordered prefabs are searched together with the template by the
            // catalog checks, and the graph is passed to nearly every sub-contract factory.
            AuthoringCandidateGraph Graph = AuthoringCandidateGraph.Create(Template, Source.BiomeId);
            // The definition's effect, visual, luggage and sound-emitter lists must name exactly
            // the components of those types under the template and the candidate prefabs. Stingers
            // must sit under the template alone.
            RequireCompleteGraphCatalog(
                Template, Graph, Source.EffectDefinitions, Source.BiomeId, "effect");
            RequireCompleteGraphCatalog(
                Template, Graph, Source.Visuals, Source.BiomeId, "visual");
            RequireCompleteGraphCatalog(
                Template, Graph, Source.LuggageDefinitions, Source.BiomeId, "luggage");
            RequireCompleteGraphCatalog(
                Template, Graph, Source.SoundEmitters, Source.BiomeId, "sound emitter");
            RequireRootCatalog(
                Template, Graph, Source.StingerDefinitions, Source.BiomeId, "stinger");
            // Effects keep the definition's order. A null entry, or one repeated so that
            // HashSet.Add returns false, is rejected before the contract is built.
            EffectAuthoringContract[] EffectContracts = new EffectAuthoringContract[Source.EffectDefinitions.Count];
            HashSet<JalletixEffectAuthoring> SeenEffects = new();
            for (int Index = 0; Index < EffectContracts.Length; Index++)
            {
                JalletixEffectAuthoring Values = Source.EffectDefinitions[Index];
                if (!Values || !SeenEffects.Add(Values))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains a missing or duplicate effect definition.",
                        nameof(Source));
                }
                EffectContracts[Index] = EffectAuthoringContract.Create(Template, Graph, Source.BiomeId, Values);
            }
            RequireStablePrefix(
                EffectContracts, Value => Value.Generated, Source.BiomeId, "effect");
            VisualAuthoringContract[] Visuals = new VisualAuthoringContract[Source.Visuals.Count];
            HashSet<JalletixVisualAuthoring> SeenVisuals = new();
            for (int Index = 0; Index < Visuals.Length; Index++)
            {
                JalletixVisualAuthoring Values = Source.Visuals[Index];
                if (!Values || !SeenVisuals.Add(Values))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains a missing or duplicate visual definition.",
                        nameof(Source));
                }
                // A visual is tied to at most one effect: the one under the same owner whose root
                // contains the visual's root. -1 means no effect owns it.
                int EffectIndex = -1;
                GameObject NativePresentation = null;
                AuthoringBindingOwner VisualOwner =
                    AuthoringBindingOwner.Create(Template, Graph, Values.transform, Source.BiomeId, "visual");
                for (int EffectOwner = 0; EffectOwner < EffectContracts.Length; EffectOwner++)
                {
                    // Only effects whose owner has the same SourceRoot are considered. A visual in
                    // one candidate prefab therefore never attaches to an effect of another, even
                    // when transforms would nest.
                    if (ReferenceEquals(EffectContracts[EffectOwner].Owner.SourceRoot, VisualOwner.SourceRoot)
                        && TransformOwnership.Contains(
                        EffectContracts[EffectOwner].Root.Source.transform,
                        Values.Root ? Values.Root.transform : null))
                    {
                        // EffectIndex is already set here when a second effect also contains this
                        // visual, and that is rejected.
                        if (EffectIndex >= 0)
                        {
                            throw new ArgumentException(
                                $"Biome '{Source.BiomeId}' visual '{Values.name}' belongs to more than one effect root.",
                                nameof(Source));
                        }
                        EffectIndex = EffectOwner;
                        ObjectBinding PresentationRoot = EffectContracts[EffectOwner].PresentationRoot;
                        // When the owning effect also has a presentation root that contains the
                        // visual's root, that presentation object is handed to the visual
                        // contract. Otherwise it stays null.
                        if (PresentationRoot != null
                            && Values.Root
                            && TransformOwnership.Contains(PresentationRoot.Source.transform, Values.Root.transform))
                        {
                            NativePresentation = PresentationRoot.Source;
                        }
                    }
                }
                Visuals[Index] = VisualAuthoringContract.Create(
                    Template, Graph, Source.BiomeId, Values, NativePresentation, EffectIndex);
            }
            RequireStablePrefix(
                Visuals, Value => Value.Generated, Source.BiomeId, "visual");
            // Pairwise checks over all visuals, each pair once. Under one owner, visual roots may
            // not nest in either direction, and two visuals may not write the same non-empty
            // shader property on the same target.
            for (int First = 0; First < Visuals.Length; First++)
            {
                for (int Second = First + 1; Second < Visuals.Length; Second++)
                {
                    JalletixVisualAuthoring Left = Visuals[First].Source;
                    JalletixVisualAuthoring Right = Visuals[Second].Source;
                    bool SamePresentationOwner = ReferenceEquals(
                        Visuals[First].Owner.SourceRoot,
                        Visuals[Second].Owner.SourceRoot);
                    if (SamePresentationOwner
                        && (TransformOwnership.Contains(Left.Root.transform, Right.Root.transform)
                        || TransformOwnership.Contains(Right.Root.transform, Left.Root.transform)))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' visual roots must be distinct and non-overlapping.",
                            nameof(Source));
                    }
                    // A shared target is either the same material asset, or no material on both
                    // sides with a shader set on at least one. Example: two visuals under one
                    // owner, both writing '_Color' with no materials and a shader on one, are
                    // rejected.
                    if (SamePresentationOwner
                        && Left.PropertyName.Length != 0
                        && Left.PropertyName == Right.PropertyName
                        && ((Left.Material && ReferenceEquals(Left.Material, Right.Material))
                        || (!Left.Material && !Right.Material && (Left.Shader || Right.Shader))))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' visuals '{Left.name}' and '{Right.name}' write the same shader property target.",
                            nameof(Source));
                    }
                }
            }
            // Effects under the same owner may not nest in either direction. Each pair is checked
            // once.
            for (int First = 0; First < EffectContracts.Length; First++)
            {
                for (int Second = First + 1; Second < EffectContracts.Length; Second++)
                {
                    if (ReferenceEquals(EffectContracts[First].Owner.SourceRoot, EffectContracts[Second].Owner.SourceRoot)
                        && (TransformOwnership.Contains(
                            EffectContracts[First].Root.Source.transform,
                            EffectContracts[Second].Root.Source.transform)
                        || TransformOwnership.Contains(
                            EffectContracts[Second].Root.Source.transform,
                            EffectContracts[First].Root.Source.transform)))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' effect roots cannot overlap.", nameof(Source));
                    }
                }
            }
            // This also outputs the generated prop asset catalog. It is stored for the manifest
            // and exposed through GeneratedPropCatalog.
            HookedPropGenerationContract[] HookedGeneration = HookedPropGenerationContract.CreateAll(
                Source, Graph, out GeneratedPropAssetCatalog GeneratedPropAssetCatalog);
            FogZoneAuthoringContract[] FogZones =
                FogZoneAuthoringContract.CreateAll(Template, Source.BiomeId, Graph);
            List<(AuthoringBindingOwner Owner, string Path, JalletixSurfaceTextureAuthoring Source)>
                TextureComponents = AuthoringBindingOwner.GraphComponents<JalletixSurfaceTextureAuthoring>(
                    Template, Source.BiomeId, Graph, "Surface Textures");
            SurfaceTextureAuthoringContract[] SurfaceTextures =
                new SurfaceTextureAuthoringContract[TextureComponents.Count];
            // SurfaceSources maps each fluid resolver to the single texture that uses it and is
            // passed to the resolver factories. SurfaceTargets is handed to every texture
            // contract's Create and is consulted later to keep native materials off texture
            // renderer slots.
            Dictionary<JALLETIXNativeResolver, SurfaceTextureAuthoringContract> SurfaceSources = new();
            Dictionary<(Renderer Renderer, int Slot), JalletixSurfaceTextureAuthoring> SurfaceTargets = new();
            for (int Index = 0; Index < SurfaceTextures.Length; Index++)
            {
                SurfaceTextureAuthoringContract Contract = SurfaceTextureAuthoringContract.Create(
                    Template, Graph, Source.BiomeId,
                    TextureComponents[Index].Source, SurfaceTargets);
                SurfaceTextures[Index] = Contract;
                JALLETIXNativeResolver SurfaceSource = Contract.FluidSource;
                // TryAdd returns false when an earlier texture has already claimed this resolver.
                // A texture without a fluid source is not recorded.
                if (SurfaceSource != null && !SurfaceSources.TryAdd(SurfaceSource, Contract))
                {
                    throw new ArgumentException(
                        "Surface Textures assigns one fluid source more than once.");
                }
            }
            PropInteractionContract[] PropInteractions = PropInteractionContract.CreateAll(
                Template, Source.BiomeId, Graph);
            // Fixed resolvers and generated flows both receive the fluid definitions and the
            // texture assignments gathered above.
            NativeResolverContract[] NativeResolvers = NativeResolverContract.CreateAll(
                Template, Source.BiomeId, Graph, EffectContracts, FluidDefinitions, SurfaceSources);
            GeneratedNativeFlowContract[] GeneratedFlows = NativeResolverContract.CreateGenerated(
                Graph, Source.BiomeId, FluidDefinitions, SurfaceSources);
            // Fixed flows come before the sources of generated flows. This concatenation order
            // becomes the activation order in the constructor.
            NativeFlowContract[] AllFlows = NativeResolvers
                .Where(Resolver => Resolver.IsFlow)
                .Select(Resolver => Resolver.FlowSource)
                .Concat(GeneratedFlows.SelectMany(Flow => Flow.FlowSources))
                .ToArray();
            // For every renderer slot of every surface texture, each flow that owns that slot must
            // be compatible with the texture. The two loop headers nest: foreach texture, then a
            // for loop over its renderer indices.
            foreach (SurfaceTextureAuthoringContract Texture in SurfaceTextures)
            for (int Index = 0; Index < Texture.Source.Renderers.Count; Index++)
            {
                foreach (NativeFlowContract Flow in AllFlows)
                {
                    JALLETIXNativeResolver Resolver = Flow.Source;
                    Renderer Renderer = Texture.Source.Renderers[Index];
                    int Slot = Texture.Source.Slots[Index];
                    // A flow owns a slot when the renderer is the resolver's primary surface
                    // renderer and the slot is 0, or when the renderer and slot appear at the same
                    // index in SurfaceRenderers and SurfaceSlots. Example: SurfaceRenderers [A, B]
                    // with SurfaceSlots [0, 2] own (B, 2) but not (B, 0).
                    bool Owns = (ReferenceEquals(Resolver.SurfaceRenderer, Renderer) && Slot == 0)
                        || Enumerable.Range(0, Resolver.SurfaceRenderers.Count).Any(
                            Owner => ReferenceEquals(Resolver.SurfaceRenderers[Owner], Renderer)
                                && Resolver.SurfaceSlots[Owner] == Slot);
                    if (!Owns)
                    {
                        continue;
                    }
                    // A ray waterfall flow may not share a slot with a surface texture in any
                    // case.
                    if (Resolver.SourceProfile == JalletixNativeFlowProfile.RayWaterfall)
                    {
                        throw new ArgumentException(
                            "Surface Textures does not support the native ray waterfall height contract.");
                    }
                    FluidDefinitionContract Fluid = Flow.Definition;
                    // Fluid-form flows are checked against the zone material settings, and other
                    // forms against the flow settings. The mode must be Custom and the material
                    // must be the texture's very asset. A flow with no fluid definition always
                    // fails.
                    bool SharesCustomMaterial = Fluid != null
                        && (Flow.Form == JalletixNativeResolverForm.Fluid
                            ? Fluid.ZoneMaterialMode
                            : Fluid.FlowMaterialMode) == JalletixFluidMaterialMode.Custom
                        && ReferenceEquals(
                            Flow.Form == JalletixNativeResolverForm.Fluid
                                ? Fluid.ZoneMaterial
                                : Fluid.FlowMaterial,
                            Texture.Material);
                    if (!SharesCustomMaterial)
                    {
                        throw new ArgumentException(
                            "Fluid and Surface Textures must use the same Custom material asset.");
                    }
                }
            }
            // Hazard and entity definitions are built before effect zones, which receive them
            // together with the fog zones, flows and prop interactions.
            HazardAuthoringContract[] HazardDefinitions = HazardAuthoringContract.CreateAll(
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            EntityAuthoringContract[] EntityDefinitions = EntityAuthoringContract.CreateAll(
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            EffectZoneAuthoringContract[] EffectZones = EffectZoneAuthoringContract.CreateAll(
                Template, Source.BiomeId, Graph, EffectContracts, HookedGeneration,
                FogZones, AllFlows, HazardDefinitions, EntityDefinitions, PropInteractions);
            RequireStablePrefix(
                EffectZones, Value => Value.Generated, Source.BiomeId, "effect-zone");
            ItemSpawnerContract[] ItemSpawnerContracts = ItemSpawnerContract.CreateAll(
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            HookedPropContract[] HookedPropContracts =
                HookedPropContract.CreateAll(Template, Source.BiomeId, Graph);
            ClimbSurfaceAuthoringContract[] ClimbSurfaces =
                ClimbSurfaceAuthoringContract.CreateAll(Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            PlacementAuthoringContract Placement = PlacementAuthoringContract.Create(
                Source, Template, Source.BiomeId, Graph);
            EntityZoneContract[] EntityZones = EntityZoneContract.CreateAll(
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            // Hazard zones receive the entity zones built just before them.
            HazardZoneContract[] HazardZones = HazardZoneContract.CreateAll(
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph, EntityZones);
            NativeClimbingFixtureContract[] ClimbingFixtures = NativeClimbingFixtureContract.CreateAll(
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            CriticalGenerationContract[] CriticalGeneration = CriticalGenerationContract.CreateAll(
                Source.Anchors, Source.BiomeId, Graph);
            AmuletSpawnerPlan Amulets = AmuletSpawnerPlan.Create(Source, Template, Graph);
            CampfireAuthoringContract CampfireAuthoring = CampfireAuthoringContract.CreateOptional(
                Template, Source.Anchors.CampfireRoot.transform, Source.BiomeId, Graph);
            StatueContract Statue = StatueContract.CreateOptional(
                Template, Source.Anchors.StatueRoot, Source.BiomeId);
            // Luggage checks: every definition is non-null and appears once, and the resulting
            // contracts have unique IDs and unique root objects.
            LuggageContract[] Luggage = new LuggageContract[Source.LuggageDefinitions.Count];
            Dictionary<JalletixLuggageAuthoring, LuggageContract> LuggageByAuthoring = new();
            HashSet<string> LuggageNames = new();
            HashSet<GameObject> LuggageRoots = new();
            for (int Index = 0; Index < Luggage.Length; Index++)
            {
                JalletixLuggageAuthoring Values = Source.LuggageDefinitions[Index];
                if (!Values || LuggageByAuthoring.ContainsKey(Values))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains a missing or duplicate luggage definition.",
                        nameof(Source));
                }
                LuggageContract Contract = LuggageContract.Create(
                    Template, Source.Anchors.CampfireRoot.transform,
                    Source.Behavior, Source.BiomeId, Values, Graph);
                Luggage[Index] = Contract;
                LuggageByAuthoring.Add(Values, Contract);
                // The default HashSet<string> comparer is ordinal, so IDs differing only in case
                // count as distinct.
                if (!LuggageNames.Add(Contract.Id))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains duplicate luggage ID '{Contract.Id}'.",
                        nameof(Source));
                }
                if (!LuggageRoots.Add(Contract.Root))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains duplicate luggage root '{Contract.Root.name}'.",
                        nameof(Source));
                }
            }
            // A second pass runs once every luggage contract exists, so
            // ValidateAuthoredReplacement can see the full authoring-to-contract map. Each
            // authored luggage and each native ID may be replaced by one definition at most, and
            // an empty ReplacesNativeId means no native replacement.
            HashSet<JalletixLuggageAuthoring> ReplacedAuthored = new();
            HashSet<string> ReplacedNative = new(StringComparer.Ordinal);
            for (int Index = 0; Index < Luggage.Length; Index++)
            {
                LuggageContract Current = Luggage[Index];
                Current.ValidateAuthoredReplacement(LuggageByAuthoring, Source.BiomeId);
                JalletixLuggageAuthoring Replaced = Current.ReplacesAuthored;
                if (Replaced != null && !ReplacedAuthored.Add(Replaced))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' has multiple luggage definitions replacing '{Replaced.Id}'.",
                        nameof(Source));
                }
                if (Current.ReplacesNativeId.Length != 0 && !ReplacedNative.Add(Current.ReplacesNativeId))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' has multiple luggage definitions replacing native target '{Current.ReplacesNativeId}'.",
                        nameof(Source));
                }
                // Pairwise overlap test against the later luggage entries, so each pair is checked
                // once.
                for (int Other = Index + 1; Other < Luggage.Length; Other++)
                {
                    if (TransformOwnership.Overlaps(Current.Root.transform, Luggage[Other].Root.transform))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' luggage roots cannot overlap.", nameof(Source));
                    }
                }
            }
            // Luggage roots may not overlap any effect root or managed visual root, whatever their
            // owner.
            foreach (LuggageContract Current in Luggage)
            {
                foreach (EffectAuthoringContract Effect in EffectContracts)
                {
                    if (TransformOwnership.Overlaps(Effect.Root.Source.transform, Current.Root.transform))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' luggage '{Current.Id}' cannot overlap an effect root.",
                            nameof(Source));
                    }
                }
                foreach (VisualAuthoringContract Visual in Visuals)
                {
                    if (TransformOwnership.Overlaps(Visual.Root.Source.transform, Current.Root.transform))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' luggage '{Current.Id}' cannot overlap a managed visual root.",
                            nameof(Source));
                    }
                }
            }
            // Sound emitter checks: every definition is non-null and unique, no PropSpawner lies
            // on the path from the owner's binding root to the emitter, its root or its
            // AudioSource, and roots and AudioSources are unique.
            SoundEmitterContract[] SoundEmitters = new SoundEmitterContract[Source.SoundEmitters.Count];
            HashSet<JalletixSoundEmitterAuthoring> Emitter = new();
            HashSet<GameObject> EmitterRoots = new();
            HashSet<AudioSource> AudioSources = new();
            for (int Index = 0; Index < SoundEmitters.Length; Index++)
            {
                JalletixSoundEmitterAuthoring Values = Source.SoundEmitters[Index];
                if (!Values || !Emitter.Add(Values))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains a missing or duplicate sound emitter definition.",
                        nameof(Source));
                }
                SoundEmitters[Index] = SoundEmitterContract.Create(
                    Template, Graph, Source.BiomeId, Values);
                Transform LegacyRoot = SoundEmitters[Index].Owner.BindingRoot;
                if (TransformOwnership.HasPropSpawnerInPath(LegacyRoot, Values.transform)
                    || TransformOwnership.HasPropSpawnerInPath(LegacyRoot, SoundEmitters[Index].Root.Source.transform)
                    || TransformOwnership.HasPropSpawnerInPath(LegacyRoot, Values.AudioSource.transform))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' sound emitter '{Values.name}' must remain outside every PropSpawner hierarchy.",
                        nameof(Source));
                }
                if (!EmitterRoots.Add(SoundEmitters[Index].Root.Source))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains duplicate sound emitter root '{SoundEmitters[Index].Root.Source.name}'.",
                        nameof(Source));
                }
                if (!AudioSources.Add(Values.AudioSource))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains duplicate sound emitter AudioSource '{Values.AudioSource.name}'.",
                        nameof(Source));
                }
            }
            RequireStablePrefix(
                SoundEmitters, Value => Value.Generated, Source.BiomeId, "sound-emitter");
            // Within one owner, emitter roots may not nest in either direction.
            for (int First = 0; First < SoundEmitters.Length; First++)
            {
                for (int Second = First + 1; Second < SoundEmitters.Length; Second++)
                {
                    if (ReferenceEquals(
                        SoundEmitters[First].Owner.SourceRoot,
                        SoundEmitters[Second].Owner.SourceRoot)
                        && (TransformOwnership.Contains(
                            SoundEmitters[First].Root.Source.transform,
                            SoundEmitters[Second].Root.Source.transform)
                        || TransformOwnership.Contains(
                            SoundEmitters[Second].Root.Source.transform,
                            SoundEmitters[First].Root.Source.transform)))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' sound emitter roots cannot overlap.", nameof(Source));
                    }
                }
            }
            // Each emitter is also checked against every effect root, in both nesting directions
            // and for any owner, and against every luggage root.
            foreach (SoundEmitterContract Current in SoundEmitters)
            {
                foreach (EffectAuthoringContract Effect in EffectContracts)
                {
                    if (TransformOwnership.Contains(
                        Effect.Root.Source.transform, Current.Root.Source.transform)
                        || TransformOwnership.Contains(
                            Current.Root.Source.transform, Effect.Root.Source.transform))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' sound emitter '{Current.Source.name}' cannot overlap an effect root.",
                            nameof(Source));
                    }
                }
                foreach (LuggageContract Bag in Luggage)
                {
                    if (TransformOwnership.Overlaps(Bag.Root.transform, Current.Root.Source.transform))
                    {
                        throw new ArgumentException(
                            $"Biome '{Source.BiomeId}' sound emitter '{Current.Source.name}' cannot overlap luggage '{Bag.Id}'.",
                            nameof(Source));
                    }
                }
            }
            // Native visual and atmosphere are optional and may be null. ValidateSource later ties
            // their presence to the matching components under the template.
            NativeVisualContract NativeVisual = NativeVisualContract.CreateOptional(
                Template, Graph, Source.BiomeId);
            AtmosphereAuthoringContract Atmosphere = AtmosphereAuthoringContract.CreateOptional(
                Template, Graph, Source.BiomeId);
            CustomVisualContract[] CustomVisuals = CustomVisualContract.CreateAll(
                Source, Template, Graph, Source.BiomeId);
            // Stingers keep definition order. Null or repeated entries are rejected before each
            // contract is created from the template.
            StingerContract[] Stingers = new StingerContract[Source.StingerDefinitions.Count];
            HashSet<JalletixBiomeStingerAuthoring> Sound = new();
            for (int Index = 0; Index < Stingers.Length; Index++)
            {
                JalletixBiomeStingerAuthoring Values = Source.StingerDefinitions[Index];
                if (!Values || !Sound.Add(Values))
                {
                    throw new ArgumentException(
                        $"Biome '{Source.BiomeId}' contains a missing or duplicate stinger definition.",
                        nameof(Source));
                }
                Stingers[Index] = StingerContract.Create(Template, Source.BiomeId, Values);
            }
            // Ownership of all stingers is checked together. The final argument is true here and
            // false in ValidateSource.
            StingerContract.ValidateOwnership(Source, Template, Stingers, Source.BiomeId, true);
            JalletixFogShaderAdapter[] FogShaderAdapters = Source.CaptureFogShaderAdapters();
            NativeMaterialContract[] NativeMaterials =
                NativeMaterialContract.Capture(Template, Graph, Source.BiomeId);
            // Each native material must meet four rules. A stable one lives under FloorRoot or
            // CampfireRoot. Its renderer slot is not a surface-texture slot. Its renderer is not
            // under the root of a visual that writes a shader property. Its slot is not a fluid
            // surface owned by any flow.
            foreach (NativeMaterialContract Material in NativeMaterials)
            {
                JalletixNativeMaterialSelection Selection = Material.Selection;
                if (!Material.Generated
                    && !TransformOwnership.Contains(
                        Source.Anchors.FloorRoot.transform, Selection.Renderer.transform)
                    && !TransformOwnership.Contains(
                        Source.Anchors.CampfireRoot.transform, Selection.Renderer.transform))
                {
                    throw new ArgumentException(
                        "Native Material must belong to FloorRoot or CampfireRoot.");
                }
                if (SurfaceTargets.ContainsKey((Selection.Renderer, Selection.Slot)))
                {
                    throw new ArgumentException(
                        "Native Material and Surface Textures cannot own the same renderer slot.");
                }
                foreach (VisualAuthoringContract Visual in Visuals)
                {
                    if (Visual.Source.PropertyName.Length != 0
                        && Visual.Source.Root
                        && TransformOwnership.Contains(
                            Visual.Source.Root.transform, Selection.Renderer.transform))
                    {
                        throw new ArgumentException(
                            "Native Material cannot replace a Shader Visual property target.");
                    }
                }
                foreach (NativeFlowContract Flow in AllFlows)
                {
                    JALLETIXNativeResolver Resolver = Flow.Source;
                    // The same ownership rule as in the surface-texture check: the primary
                    // renderer at slot 0, or a matching renderer and slot pair in the resolver's
                    // lists.
                    if (ReferenceEquals(Resolver.SurfaceRenderer, Selection.Renderer)
                        && Selection.Slot == 0)
                    {
                        throw new ArgumentException(
                            "Native Material cannot replace an owned fluid surface.");
                    }
                    for (int Index = 0; Index < Resolver.SurfaceRenderers.Count; Index++)
                    {
                        if (ReferenceEquals(
                                Resolver.SurfaceRenderers[Index], Selection.Renderer)
                            && Resolver.SurfaceSlots[Index] == Selection.Slot)
                        {
                            throw new ArgumentException(
                                "Native Material cannot replace an owned fluid surface.");
                        }
                    }
                }
            }
            // Seal presence must match exactly. A seal is required when any custom visual,
            // atmosphere, fog shader adapter, entity zone with appearance or plugin entities,
            // fixed or generated flow, or surface texture exists, and is forbidden otherwise.
            // Example: a biome with only a surface texture and a null seal throws, and so does a
            // biome with none of these and a seal.
            if ((CustomVisuals.Length != 0 || Atmosphere != null || FogShaderAdapters.Length != 0
                    || Array.Exists(EntityZones, Zone => Zone.HasAppearance || Zone.RequiresPluginEntities)
                    || Array.Exists(NativeResolvers, Resolver => Resolver.IsFlow) || GeneratedFlows.Length != 0
                    || SurfaceTextures.Length != 0)
                != (DependencySeal != null))
            {
                throw new ArgumentException(
                    $"Biome '{Source.BiomeId}' presentation dependencies and dependency seal must occur together.",
                    nameof(DependencySeal));
            }
            // Native spawners are captured inside the argument list, so they are the last part
            // built, after every cross-check above.
            BiomeAuthoringContract Result = new(
                Source, Template, DependencySeal, Visuals, CustomVisuals, NativeVisual, Atmosphere,
                EffectContracts, EffectZones, FogZones, FogShaderAdapters, NativeResolvers, SurfaceTextures, PropInteractions,
                GeneratedFlows, AllFlows, ItemSpawnerContracts, HookedPropContracts,
                HookedGeneration, GeneratedPropAssetCatalog, ClimbSurfaces, Placement, CriticalGeneration,
                EntityZones, HazardZones, HazardDefinitions, EntityDefinitions,
                ClimbingFixtures, Amulets, CampfireAuthoring, Statue, Luggage,
                SoundEmitters, Stingers,
                Ambience, Effects, EnterSounds, Favorites, Overwritten, Before, After,
                Modifiers, NativeMaterials, NativeSpawnerContract.Capture(
                    Template, Source.Anchors.FloorRoot.transform,
                    Source.Anchors.CampfireRoot.transform, Graph, Source.BiomeId));
            // ValidateSource runs at once on the new contract, so any difference between the
            // staged lists and the live hierarchy surfaces before the contract is returned.
            Result.ValidateSource();
            return Result;
        }

        /// <summary>
        /// Requires generated entries, if there are any, to form a suffix. Example: [stable,
        /// stable, generated] passes, while [stable, generated, stable] throws at the third entry.
        /// Empty and all-generated arrays pass.
        /// </summary>
        private static void RequireStablePrefix<T>(
            T[] Values, Func<T, bool> Generated, BiomeId Id, string Name)
        {
            bool SawGenerated = false;
            foreach (T Value in Values)
            {
                if (Generated(Value))
                {
                    SawGenerated = true;
                }
                else if (SawGenerated)
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' staged {Name} catalog does not place stable bindings before generated bindings.",
                        "source");
                }
            }
        }

        /// <summary>
        /// Collects every T, active or inactive, under the template and under each candidate prefab
        /// into a set, so a component reached twice counts once. The catalog must match that set
        /// exactly: the same count, and every entry live and removable once. Example: a catalog
        /// listing one component twice only has the right count when another is missing, and the
        /// second Remove of the repeat fails.
        /// </summary>
        private static void RequireCompleteGraphCatalog<T>(
            Transform Template, AuthoringCandidateGraph Graph, IReadOnlyList<T> Catalog,
            BiomeId Id, string Name) where T : Component
        {
            HashSet<T> Discovered = new();
            Collect(Template.gameObject, Discovered);
            foreach (GameObject Candidate in Graph.Ordered)
            {
                Collect(Candidate, Discovered);
            }
            if (Catalog.Count != Discovered.Count)
            {
                throw new ArgumentException(
                    $"Biome '{Id}' staged {Name} catalog is incomplete.", "source");
            }
            foreach (T Value in Catalog)
            {
                if (!Value || !Discovered.Remove(Value))
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' staged {Name} catalog contains a missing, duplicate, or foreign component.",
                        "source");
                }
            }
            if (Discovered.Count != 0)
            {
                throw new ArgumentException(
                    $"Biome '{Id}' staged {Name} catalog is incomplete.", "source");
            }
            // Unity's truthiness also flags destroyed components, and any destroyed component
            // aborts the collection.
            void Collect(GameObject Root, HashSet<T> Components)
            {
                foreach (T Component in Root.GetComponentsInChildren<T>(true))
                {
                    if (!Component)
                    {
                        throw new ArgumentException(
                            $"Biome '{Id}' {Name} graph contains a destroyed component.", "source");
                    }
                    Components.Add(Component);
                }
            }
        }

        /// <summary>
        /// Like RequireCompleteGraphCatalog, except the components must live under the template
        /// alone. Any T inside a candidate prefab is rejected, even one that also sits under the
        /// template.
        /// </summary>
        private static void RequireRootCatalog<T>(
            Transform Template, AuthoringCandidateGraph Graph,
            IReadOnlyList<T> Catalog, BiomeId Id, string Name) where T : Component
        {
            HashSet<T> Discovered = new();
            foreach (T Component in Template.GetComponentsInChildren<T>(true))
            {
                if (!Component)
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' {Name} root contains a destroyed component.", "source");
                }
                Discovered.Add(Component);
            }
            foreach (GameObject Candidate in Graph.Ordered)
            {
                if (Candidate.GetComponentsInChildren<T>(true).Length != 0)
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' {Name} authoring cannot occur in a candidate prefab.", "source");
                }
            }
            if (Catalog.Count != Discovered.Count)
            {
                throw new ArgumentException(
                    $"Biome '{Id}' staged {Name} catalog is incomplete.", "source");
            }
            foreach (T Value in Catalog)
            {
                if (!Value || !Discovered.Remove(Value))
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' staged {Name} catalog contains a missing, duplicate, or foreign component.",
                        "source");
                }
            }
            if (Discovered.Count != 0)
            {
                throw new ArgumentException(
                    $"Biome '{Id}' staged {Name} catalog is incomplete.", "source");
            }
        }

        /// <summary>
        /// Resolves the stable (non-generated) part of each category against a live runtime root,
        /// and throws InvalidOperationException if that root is destroyed. Generated entries, flow
        /// resolvers and climb surfaces are left to their own methods.
        /// </summary>
        internal ResolvedBiomeAuthoring Resolve(Transform Root)
        {
            if (!Root)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' runtime root was destroyed.");
            }
            List<ResolvedEffect> ResolvedEffects = new();
            foreach (EffectAuthoringContract Effect in Effects)
            {
                if (!Effect.Generated)
                {
                    ResolvedEffects.Add(Effect.ResolveStable(Root, Id));
                }
            }
            List<ResolvedVisual> ResolvedVisuals = new();
            foreach (VisualAuthoringContract Visual in Visuals)
            {
                if (!Visual.Generated)
                {
                    ResolvedVisuals.Add(Visual.ResolveStable(Root, Id));
                }
            }
            // Custom visuals and stingers are resolved without a generated filter, so their result
            // indices match the contract arrays.
            ResolvedCustomVisual[] ResolvedCustomVisuals = new ResolvedCustomVisual[CustomVisuals.Length];
            for (int Index = 0; Index < CustomVisuals.Length; Index++)
            {
                ResolvedCustomVisuals[Index] = CustomVisuals[Index].Resolve(Root, Id);
            }
            ResolvedAtmosphere ResolvedAtmosphere = Atmosphere?.Resolve(Root, Id);
            List<ResolvedEffectZone> ResolvedEffectZones = new();
            foreach (EffectZoneAuthoringContract Zone in EffectZones)
            {
                if (!Zone.Generated)
                {
                    ResolvedEffectZones.Add(Zone.ResolveStable(Root, Id));
                }
            }
            // Only the leading run of non-generated fog zones is resolved, because counting stops
            // at the first generated entry. Example: [stable, stable, generated] gives 2 resolved
            // zones.
            int StableFogZoneCount = 0;
            while (StableFogZoneCount < FogZones.Length && !FogZones[StableFogZoneCount].Generated)
            {
                StableFogZoneCount++;
            }
            ResolvedFogZone[] ResolvedFogZones = new ResolvedFogZone[StableFogZoneCount];
            for (int Index = 0; Index < ResolvedFogZones.Length; Index++)
            {
                ResolvedFogZones[Index] = FogZones[Index].ResolveStable(Root, Id);
            }
            // Flow resolvers are skipped here because PrepareFixedFlows produces them.
            List<ResolvedNativeResolver> ResolvedNativeResolvers = new();
            foreach (NativeResolverContract Resolver in NativeResolvers)
            {
                if (!Resolver.IsFlow)
                {
                    ResolvedNativeResolvers.Add(Resolver.Resolve(Root, Id));
                }
            }
            // The campfire is resolved against the root, but nothing from it is passed into the
            // result.
            CampfireAuthoring?.Resolve(Root, Id);
            ResolvedStatue? ResolvedStatue = Statue?.Resolve(Root, Id);
            List<ResolvedLuggage> ResolvedLuggage = new();
            foreach (LuggageContract Luggage in Luggage)
            {
                if (!Luggage.Generated)
                {
                    ResolvedLuggage.Add(Luggage.Resolve(Root, Id));
                }
            }
            List<ResolvedSoundEmitter> ResolvedSoundEmitters = new();
            foreach (SoundEmitterContract Emitter in SoundEmitters)
            {
                if (!Emitter.Generated)
                {
                    ResolvedSoundEmitter ResolvedEmitter = Emitter.ResolveStable(Root, Id);
                    // Repeats the PropSpawner rule from Create on the runtime hierarchy, now
                    // measured from Root, and reports a violation as InvalidOperationException.
                    if (TransformOwnership.HasPropSpawnerInPath(
                            Root, ResolvedEmitter.Authoring.transform)
                        || TransformOwnership.HasPropSpawnerInPath(
                            Root, ResolvedEmitter.Root.transform)
                        || TransformOwnership.HasPropSpawnerInPath(
                            Root, ResolvedEmitter.AudioSource.transform))
                    {
                        throw new InvalidOperationException(
                            $"Biome '{Id}' runtime sound emitter '{ResolvedEmitter.Authoring.name}' entered a PropSpawner hierarchy.");
                    }
                    ResolvedSoundEmitters.Add(ResolvedEmitter);
                }
            }
            ResolvedStinger[] ResolvedStingers = new ResolvedStinger[Stingers.Length];
            for (int Index = 0; Index < Stingers.Length; Index++)
            {
                ResolvedStingers[Index] = Stingers[Index].Resolve(Root, Id);
            }
            return new ResolvedBiomeAuthoring(
                this,
                ResolvedVisuals.ToArray(), ResolvedCustomVisuals, ResolvedAtmosphere,
                ResolvedEffects.ToArray(), ResolvedEffectZones.ToArray(), ResolvedFogZones,
                ResolvedNativeResolvers.ToArray(),
                ResolvedStatue, ResolvedLuggage.ToArray(), ResolvedSoundEmitters.ToArray(),
                ResolvedStingers);
        }
        /// <summary>
        /// Requires the slot to carry a resolved custom root. Climb surfaces resolve against that
        /// root rather than against a root passed in.
        /// </summary>
        internal ResolvedClimbSurfaceCatalog ResolveClimbSurfaces(MapSlot Slot)
        {
            if (Slot.CustomResolved == null)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' has no resolved custom root for climb surfaces.");
            }
            return ClimbSurfaceAuthoringContract.ResolveAll(
                ClimbSurfaces, Slot.CustomResolved.Root.Value, Slot, Id);
        }
        /// <summary>
        /// Matches the first generated luggage whose ID equals Source.Id under ordinal comparison,
        /// and ignores stable luggage. With no match, Resolved is default and false is returned.
        /// </summary>
        internal bool TryResolveGeneratedLuggage(
            JalletixLuggageAuthoring Source, out ResolvedLuggage Resolved)
        {
            foreach (LuggageContract Luggage in Luggage)
            {
                if (Luggage.Generated && string.Equals(Luggage.Id, Source.Id, StringComparison.Ordinal))
                {
                    Resolved = Luggage.ResolveGenerated(Source, Id);
                    return true;
                }
            }
            Resolved = default;
            return false;
        }
        /// <summary>
        /// Binds catalog-backed data for the native visual source, effects, native materials,
        /// native spawners, luggage, item spawners and statue. Entity, hazard, fixture, vine and
        /// actor-profile sources are bound through their own Resolve methods.
        /// </summary>
        internal void ResolveExternal(
            ItemDatabaseCatalog Items, NativeLuggageCatalog Native, NativeVisualSources NativeVisuals,
            NativeMaterialCatalog Materials)
        {
            // The native visual's appearance is validated only after its source is bound.
            BoundNativeVisualSource = NativeVisual == null ? null : NativeVisuals.Require(NativeVisual.Preset);
            if (BoundNativeVisualSource != null)
            {
                NativeVisual.ValidateAppearance(BoundNativeVisualSource);
            }
            foreach (EffectAuthoringContract Effect in Effects)
            {
                Effect.ResolveExternal(NativeVisuals);
            }
            foreach (NativeMaterialContract Material in NativeMaterials)
            {
                Material.ResolveExternal(Materials);
            }
            foreach (NativeSpawnerContract Definition in NativeSpawnerDefinitions)
            {
                Definition.ResolveExternal();
            }
            // Two luggage definitions resolving to one native replacement fingerprint are
            // rejected, and luggage with a null fingerprint is skipped. Luggage resolved before
            // the failing entry stays bound.
            HashSet<NativeLuggageFingerprint> Targets = new();
            foreach (LuggageContract Luggage in Luggage)
            {
                Luggage.ResolveExternal(Items, Native, Id);
                NativeLuggageFingerprint Fingerprint = Luggage.NativeReplacementFingerprint;
                if (Fingerprint != null && !Targets.Add(Fingerprint))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' has multiple luggage definitions resolving to one native replacement target.");
                }
            }
            foreach (ItemSpawnerContract ItemSpawner in ItemSpawnerContracts)
            {
                ItemSpawner.ResolveExternal(Items, Id);
            }
            Statue?.ResolveExternal(Items, Id);
        }

        /// <summary>
        /// Calls ClearExternal on the sub-contracts and sets BoundNativeVisualSource to null. After
        /// this, EffectiveDayNightProfile throws for a biome with a native visual preset until
        /// ResolveExternal runs again.
        /// </summary>
        internal void ClearExternal()
        {
            foreach (NativeMaterialContract Material in NativeMaterials)
            {
                Material.ClearExternal();
            }
            foreach (NativeSpawnerContract Definition in NativeSpawnerDefinitions)
            {
                Definition.ClearExternal();
            }
            foreach (EntityZoneContract Zone in EntityZones)
            {
                Zone.ClearExternal();
            }
            foreach (HazardZoneContract Zone in HazardZones)
            {
                Zone.ClearExternal();
            }
            foreach (NativeClimbingFixtureContract Fixture in ClimbingFixtureContracts)
            {
                Fixture.ClearExternal();
            }
            foreach (HazardAuthoringContract Hazard in HazardDefinitions)
            {
                Hazard.ClearExternal();
            }
            foreach (EntityAuthoringContract Entity in EntityDefinitions)
            {
                Entity.ClearExternal();
            }
            Amulets?.ClearExternal();
            BoundNativeVisualSource = null;
            foreach (EffectAuthoringContract Effect in Effects)
            {
                Effect.ClearExternal();
            }
            foreach (ItemSpawnerContract ItemSpawner in ItemSpawnerContracts)
            {
                ItemSpawner.ClearExternal();
            }
            Statue?.ClearExternal();
            foreach (LuggageContract Luggage in Luggage)
            {
                Luggage.ClearExternal();
            }
        }
        /// <summary>
        /// Rechecks that the definition and hierarchy still match what Create captured: metadata,
        /// clip and biome-ID lists, definition counts and order, modifiers, component inventories
        /// and each sub-contract's own Validate. Every mismatch throws InvalidOperationException.
        /// Create calls it once, and it can run again later.
        /// </summary>
        internal void ValidateSource()
        {
            // Source and Template are tested for destruction first, so the property reads that
            // follow touch live objects. The day-night profile must also still be assigned.
            if (!Source || !Template || Source.RootPrefab.transform != Template
                || Source.BiomeId != Id || Source.Behavior != BehaviorValue || Source.DisplayTitle != DisplayTitle
                || !Source.Color.Equals(Color) || !Source.DayNightProfile)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its authoring metadata before sealing.");
            }
            ValidateColor(Source.Color, Id, "ambient color");
            SameClips(Source.AmbienceSounds, AmbienceClips, Id, "ambient sounds");
            SameClips(Source.EffectSounds, EffectSoundClips, Id, "effect sounds");
            SameClips(Source.EnterSounds, EnterSoundClips, Id, "entry sounds");
            SameBiomeIds(Source.Favorites, FavoriteBiomes, Id, "Favorites");
            SameBiomeIds(Source.Overwrites, OverwrittenBiomes, Id, "Overwrites");
            SameBiomeIds(Source.Before, BeforeBiomes, Id, "Before");
            SameBiomeIds(Source.After, AfterBiomes, Id, "After");
            // The count checks run before the per-index loops below, which index the Source lists
            // by the contract array lengths.
            if (Source.Visuals.Count != Visuals.Length
                || Source.EffectDefinitions.Count != Effects.Length
                || Source.LuggageDefinitions.Count != Luggage.Length
                || Source.SoundEmitters.Count != SoundEmitters.Length
                || Source.StingerDefinitions.Count != Stingers.Length)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its authoring definition counts before sealing.");
            }
            (bool HerbalistShop, bool Hospital) CurrentModifiers = NativeModifiers.Capture(Template);
            if (CurrentModifiers.HerbalistShop != Modifiers.HerbalistShop
                || CurrentModifiers.Hospital != Modifiers.Hospital)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its native modifiers before sealing.");
            }
            // A fresh graph is built so the inventory checks see the current hierarchy rather than
            // the one Create saw.
            AuthoringCandidateGraph Graph = AuthoringCandidateGraph.Create(Template, Id);
            // Native materials are counted across the template and every candidate prefab outside
            // it, so a candidate nested in the template counts once. The total must equal the
            // captured count, so adding or removing one before sealing fails here.
            int MaterialCount = Template.GetComponentsInChildren<JalletixNativeMaterialAuthoring>(true).Length;
            foreach (GameObject Candidate in Graph.Ordered)
            {
                if (!TransformOwnership.Contains(Template, Candidate.transform))
                    MaterialCount += Candidate.GetComponentsInChildren<JalletixNativeMaterialAuthoring>(true).Length;
            }
            if (MaterialCount != NativeMaterials.Length)
            {
                throw new InvalidOperationException(
                    $"Native Material inventory changed before sealing.");
            }
            foreach (NativeMaterialContract Material in NativeMaterials)
            {
                Material.Validate(Id);
            }
            // Spawners use the same counting rule as the native materials above.
            int NativeSpawnerCount = Template
                .GetComponentsInChildren<JalletixNativeSpawnerAuthoring>(true).Length;
            foreach (GameObject Candidate in Graph.Ordered)
            {
                if (!TransformOwnership.Contains(Template, Candidate.transform))
                    NativeSpawnerCount += Candidate.GetComponentsInChildren<JalletixNativeSpawnerAuthoring>(true).Length;
            }
            if (NativeSpawnerCount != NativeSpawnerDefinitions.Length)
            {
                throw new InvalidOperationException(
                    "Food or Content Spawner inventory changed before sealing.");
            }
            foreach (NativeSpawnerContract Definition in NativeSpawnerDefinitions)
            {
                Definition.Validate(Template, Graph, Id);
            }
            // The staged catalogs are checked again, and any ArgumentException is rethrown as
            // InvalidOperationException.
            RequireUnchangedGraphCatalog(
                Template, Graph, Source.EffectDefinitions, "effect");
            RequireUnchangedGraphCatalog(
                Template, Graph, Source.Visuals, "visual");
            RequireUnchangedGraphCatalog(
                Template, Graph, Source.LuggageDefinitions, "luggage");
            RequireUnchangedGraphCatalog(
                Template, Graph, Source.SoundEmitters, "sound emitter");
            RequireUnchangedRootCatalog(
                Template, Graph, Source.StingerDefinitions, "stinger");
            // Order counts: each visual must still be the same object at the same index, after
            // which it validates itself.
            for (int Index = 0; Index < Visuals.Length; Index++)
            {
                if (!ReferenceEquals(Source.Visuals[Index], Visuals[Index].Source))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' reordered its visual definitions before sealing.");
                }
                Visuals[Index].Validate(Template, Id, Graph);
            }
            // Custom visuals are counted under the template only and just the count is compared.
            // Each contract then validates itself against the source.
            JalletixCustomVisualAuthoring[] CustomVisuals = Template
                .GetComponentsInChildren<JalletixCustomVisualAuthoring>(true);
            if (CustomVisuals.Length != this.CustomVisuals.Length)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its custom visual catalog before sealing.");
            }
            for (int Index = 0; Index < this.CustomVisuals.Length; Index++)
            {
                this.CustomVisuals[Index].Validate(Source, Template, Id);
            }
            NativeVisual?.Validate(Template, Id);
            // The native visual contract must exist exactly when the template holds a
            // JALLETIXNativeVisualResolver. A resolver added or removed after Create fails here.
            if ((NativeVisual == null)
                != (Template.GetComponentsInChildren<JALLETIXNativeVisualResolver>(true).Length == 0))
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its native visual resolver before sealing.");
            }
            Atmosphere?.Validate(Template, Id);
            // Atmosphere follows the same presence rule, tied to JalletixAtmosphereAuthoring under the
            // template.
            if ((Atmosphere == null)
                != (Template.GetComponentsInChildren<JalletixAtmosphereAuthoring>(true).Length == 0))
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its atmosphere authoring before sealing.");
            }
            for (int Index = 0; Index < Effects.Length; Index++)
            {
                if (!ReferenceEquals(Source.EffectDefinitions[Index], Effects[Index].Source))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' reordered its effect definitions before sealing.");
                }
                Effects[Index].Validate(Template, Id, Graph);
            }
            foreach (EffectZoneAuthoringContract Zone in EffectZones)
            {
                Zone.Validate(Template, Id, Graph);
            }
            // Fog zones are rediscovered across the template and graph. Both the count and the
            // order must match the captured contracts exactly.
            List<(AuthoringBindingOwner Owner, string Path, JalletixFogZoneAuthoring Source)> FogSources =
                AuthoringBindingOwner.GraphComponents<JalletixFogZoneAuthoring>(
                    Template, Id, Graph, "fog-zone authoring");
            if (FogSources.Count != FogZones.Length)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its Fog Zone declaration count before sealing.");
            }
            for (int Index = 0; Index < FogZones.Length; Index++)
            {
                if (!ReferenceEquals(FogSources[Index].Source, FogZones[Index].Source))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' changed its Fog Zone declaration order before sealing.");
                }
                FogZones[Index].Validate(Template, Id, Graph);
            }
            // Each resolver validates against the template and the captured effects, since fixed
            // resolvers were built with the effect contracts.
            foreach (NativeResolverContract Resolver in NativeResolvers)
            {
                Resolver.Validate(Template, Id, Effects);
            }
            foreach (SurfaceTextureAuthoringContract Texture in SurfaceTextures)
            {
                Texture.ValidateUnchanged(Id);
            }
            foreach (PropInteractionContract Interaction in PropInteractions)
            {
                Interaction.Validate(Template, Graph, Id);
            }
            foreach (GeneratedNativeFlowContract Flow in GeneratedFlows)
            {
                Flow.Validate(Id, Graph);
            }
            CampfireAuthoring?.Validate(Template, Source.Anchors.CampfireRoot.transform, Id, Graph);
            Statue?.Validate(Template, Id);
            foreach (ItemSpawnerContract ItemSpawner in ItemSpawnerContracts)
            {
                ItemSpawner.Validate(
                    Template, Source.Anchors.FloorRoot.transform,
                    Source.Anchors.CampfireRoot.transform, Id, Graph);
            }
            foreach (HookedPropContract HookedProp in HookedPropContracts)
            {
                HookedProp.Validate(Template, Id, Graph);
            }
            foreach (HookedPropGenerationContract HookedGeneration in HookedGenerationContracts)
            {
                HookedGeneration.Validate(Template, Id, Graph);
            }
            foreach (EntityZoneContract Zone in EntityZones)
            {
                Zone.Validate(Template, Id);
            }
            foreach (HazardZoneContract Zone in HazardZones)
            {
                Zone.Validate(Template, Id);
            }
            foreach (HazardAuthoringContract Definition in HazardDefinitions)
            {
                Definition.Validate(Template, Id, Graph);
            }
            foreach (EntityAuthoringContract Definition in EntityDefinitions)
            {
                Definition.Validate(Template, Id, Graph);
            }
            foreach (NativeClimbingFixtureContract Fixture in ClimbingFixtureContracts)
            {
                Fixture.Validate(Template, Graph, Id);
            }
            Amulets?.Validate(Template, Id);
            ClimbSurfaceAuthoringContract.ValidateAll(ClimbSurfaces,
                Template, Source.Anchors.FloorRoot.transform,
                Source.Anchors.CampfireRoot.transform, Id, Graph);
            Placement.Validate(Source, Template, Id, Graph);
            // Critical Generation markers are counted under the template only, then each contract
            // validates itself.
            if (Template.GetComponentsInChildren<JALLETIXCriticalGeneration>(true).Length
                != CriticalGeneration.Length)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its Critical Generation marker count before sealing.");
            }
            foreach (CriticalGenerationContract Contract in CriticalGeneration)
            {
                Contract.Validate(Template, Id);
            }
            // Luggage, sound emitters and stingers each require the same object at the same index
            // before validating.
            for (int Index = 0; Index < Luggage.Length; Index++)
            {
                if (!ReferenceEquals(Source.LuggageDefinitions[Index], Luggage[Index].Source))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' reordered its luggage definitions before sealing.");
                }
                Luggage[Index].Validate(Template, Id, Graph);
            }
            for (int Index = 0; Index < SoundEmitters.Length; Index++)
            {
                if (!ReferenceEquals(Source.SoundEmitters[Index], SoundEmitters[Index].Source))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' reordered its sound emitter definitions before sealing.");
                }
                SoundEmitters[Index].Validate(Template, Id, Graph);
                // The PropSpawner rule from Create is rechecked from the owner's binding root.
                Transform LegacyRoot = SoundEmitters[Index].Owner.BindingRoot;
                if (TransformOwnership.HasPropSpawnerInPath(LegacyRoot, SoundEmitters[Index].Source.transform)
                    || TransformOwnership.HasPropSpawnerInPath(
                        LegacyRoot, SoundEmitters[Index].Root.Source.transform)
                    || TransformOwnership.HasPropSpawnerInPath(
                        LegacyRoot, SoundEmitters[Index].Source.AudioSource.transform))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' sound emitter '{SoundEmitters[Index].Source.name}' entered a PropSpawner hierarchy before sealing.");
                }
            }
            for (int Index = 0; Index < Stingers.Length; Index++)
            {
                if (!ReferenceEquals(Source.StingerDefinitions[Index], Stingers[Index].Source))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' reordered its stinger definitions before sealing.");
                }
                Stingers[Index].Validate(Template, Id);
            }
            // Stinger ownership is rechecked, this time with the final flag false.
            StingerContract.ValidateOwnership(Source, Template, Stingers, Id, false);
        }
        /// <summary>
        /// External manifest: luggage writes its full manifest, and true reaches the amulets and
        /// several categories as External.
        /// </summary>
        internal void WriteManifest(BinaryWriter Writer)
        {
            WriteManifest(Writer, true);
        }
        /// <summary>
        /// Source manifest: the same layout, with luggage using WriteSourceManifest and false
        /// passed as External.
        /// </summary>
        internal void WriteSourceManifest(BinaryWriter Writer)
        {
            WriteManifest(Writer, false);
        }
        /// <summary>
        /// The byte layout is fixed by call order. Header fields and the always-present lists come
        /// first, then optional categories, each introduced by a versioned tag string and a count
        /// and omitted entirely when empty. Reordering any call here changes the manifest format.
        /// </summary>
        private void WriteManifest(BinaryWriter Writer, bool External)
        {
            Writer.Write(SegmentId);
            Writer.Write(Id.Value);
            Writer.Write((byte)BehaviorValue);
            Writer.Write(DisplayTitle);
            WriteBiomeIds(Writer, FavoriteBiomes);
            WriteBiomeIds(Writer, OverwrittenBiomes);
            WriteBiomeIds(Writer, BeforeBiomes);
            WriteBiomeIds(Writer, AfterBiomes);
            ManifestEncoding.WriteColor(Writer, Color);
            // A presence flag, then a length prefix and the raw bytes. Because of Create's check,
            // the length is always 32.
            Writer.Write(DependencySeal != null);
            if (DependencySeal != null)
            {
                Writer.Write(DependencySeal.Length);
                Writer.Write(DependencySeal);
            }
            // Presence flags precede each optional contract, so an absent one writes a single
            // false.
            Writer.Write(GeneratedPropAssets != null);
            GeneratedPropAssets?.WriteManifest(Writer);
            WriteClips(Writer, AmbienceClips);
            WriteClips(Writer, EffectSoundClips);
            WriteClips(Writer, EnterSoundClips);
            // Every list from here to the stingers is written as a count followed by each entry's
            // own manifest, even when the count is 0.
            Writer.Write(Visuals.Length);
            foreach (VisualAuthoringContract Visual in Visuals)
            {
                Visual.WriteManifest(Writer);
            }
            Writer.Write(CustomVisuals.Length);
            foreach (CustomVisualContract CustomVisual in CustomVisuals)
            {
                CustomVisual.WriteManifest(Writer);
            }
            Writer.Write(NativeVisual != null);
            NativeVisual?.WriteManifest(Writer);
            Writer.Write(Atmosphere != null);
            Atmosphere?.WriteManifest(Writer);
            Writer.Write(Effects.Length);
            foreach (EffectAuthoringContract Effect in Effects)
            {
                Effect.WriteManifest(Writer);
            }
            Writer.Write(EffectZones.Length);
            foreach (EffectZoneAuthoringContract Zone in EffectZones)
            {
                Zone.WriteManifest(Writer);
            }
            Writer.Write(NativeResolvers.Length);
            foreach (NativeResolverContract Resolver in NativeResolvers)
            {
                Resolver.WriteManifest(Writer);
            }
            Writer.Write(ItemSpawnerContracts.Length);
            foreach (ItemSpawnerContract ItemSpawner in ItemSpawnerContracts)
            {
                ItemSpawner.WriteManifest(Writer);
            }
            Writer.Write(HookedGenerationContracts.Length);
            foreach (HookedPropGenerationContract HookedGeneration in HookedGenerationContracts)
            {
                HookedGeneration.WriteManifest(Writer);
            }
            Writer.Write(HookedPropContracts.Length);
            foreach (HookedPropContract HookedProp in HookedPropContracts)
            {
                HookedProp.WriteManifest(Writer);
            }
            Writer.Write(ClimbSurfaces.Length);
            foreach (ClimbSurfaceAuthoringContract ClimbSurface in ClimbSurfaces)
            {
                ClimbSurface.WriteManifest(Writer);
            }
            Placement.WriteManifest(Writer);
            Writer.Write(CampfireAuthoring != null);
            CampfireAuthoring?.WriteManifest(Writer);
            Writer.Write(Statue != null);
            Statue?.WriteManifest(Writer);
            Writer.Write(Luggage.Length);
            foreach (LuggageContract Luggage in Luggage)
            {
                if (External)
                {
                    Luggage.WriteManifest(Writer);
                }
                else
                {
                    Luggage.WriteSourceManifest(Writer);
                }
            }
            Writer.Write(SoundEmitters.Length);
            foreach (SoundEmitterContract Emitter in SoundEmitters)
            {
                Emitter.WriteManifest(Writer);
            }
            Writer.Write(Stingers.Length);
            foreach (StingerContract Sound in Stingers)
            {
                Sound.WriteManifest(Writer);
            }
            // When the biome has no amulet plan, nothing at all is written here: no presence flag
            // precedes it, unlike the optional contracts above.
            Amulets?.WriteManifest(Writer, External);
            // From here on, each category is written only when non-empty, preceded by its tag and
            // count.
            if (CriticalGeneration.Length != 0)
            {
                Writer.Write("JALLETIX/CriticalGeneration/v1");
                Writer.Write(CriticalGeneration.Length);
                foreach (CriticalGenerationContract Contract in CriticalGeneration)
                {
                    Contract.WriteManifest(Writer);
                }
            }
            if (EntityZones.Length != 0)
            {
                Writer.Write("JALLETIX/EntityZones/v1");
                Writer.Write(EntityZones.Length);
                foreach (EntityZoneContract Zone in EntityZones)
                {
                    Zone.WriteManifest(Writer, External);
                }
            }
            if (HazardZones.Length != 0)
            {
                Writer.Write("JALLETIX/HazardZones/v1");
                Writer.Write(HazardZones.Length);
                foreach (HazardZoneContract Zone in HazardZones)
                {
                    Zone.WriteManifest(Writer);
                }
            }
            if (ClimbingFixtureContracts.Length != 0)
            {
                Writer.Write("JALLETIX/ClimbingFixtures/v1");
                Writer.Write(ClimbingFixtureContracts.Length);
                foreach (NativeClimbingFixtureContract Fixture in ClimbingFixtureContracts)
                {
                    Fixture.WriteManifest(Writer, External);
                }
            }
            if (SurfaceTextures.Length != 0)
            {
                Writer.Write("JALLETIX/SurfaceTextures/v1");
                Writer.Write(SurfaceTextures.Length);
                foreach (SurfaceTextureAuthoringContract Texture in SurfaceTextures)
                {
                    Texture.WriteManifest(Writer);
                }
            }
            if (PropInteractions.Length != 0)
            {
                Writer.Write("JALLETIX/PropInteractions/v1");
                Writer.Write(PropInteractions.Length);
                foreach (PropInteractionContract Interaction in PropInteractions)
                {
                    Interaction.WriteManifest(Writer);
                }
            }
            if (FogZones.Length != 0)
            {
                Writer.Write("JALLETIX/FogZones/v1");
                Writer.Write(FogZones.Length);
                foreach (FogZoneAuthoringContract Zone in FogZones)
                {
                    Zone.WriteManifest(Writer);
                }
            }
            // Fog shader adapters contribute only their PreparedContent.
            if (FogShaders.Count != 0)
            {
                Writer.Write("JALLETIX/CustomFogShaders/v1");
                Writer.Write(FogShaders.Count);
                foreach (JalletixFogShaderAdapter Adapter in FogShaders)
                {
                    Writer.Write(Adapter.PreparedContent);
                }
            }
            if (GeneratedFlows.Length != 0)
            {
                Writer.Write("JALLETIX/GeneratedNativeFlows/v1");
                Writer.Write(GeneratedFlows.Length);
                foreach (GeneratedNativeFlowContract Flow in GeneratedFlows)
                {
                    Flow.WriteManifest(Writer);
                }
            }
            if (HazardDefinitions.Length != 0)
            {
                Writer.Write("JALLETIX/HazardDefinitions/v1");
                Writer.Write(HazardDefinitions.Length);
                foreach (HazardAuthoringContract Definition in HazardDefinitions)
                {
                    Definition.WriteManifest(Writer, External);
                }
            }
            if (EntityDefinitions.Length != 0)
            {
                Writer.Write("JALLETIX/EntityDefinitions/v1");
                Writer.Write(EntityDefinitions.Length);
                foreach (EntityAuthoringContract Definition in EntityDefinitions)
                {
                    Definition.WriteManifest(Writer, External);
                }
            }
            // Modifiers are written only when at least one is set, as two booleans after the tag.
            if (Modifiers.HerbalistShop || Modifiers.Hospital)
            {
                Writer.Write("JALLETIX/NativeModifiers/v1");
                Writer.Write(Modifiers.HerbalistShop);
                Writer.Write(Modifiers.Hospital);
            }
            if (NativeMaterials.Length != 0)
            {
                Writer.Write("JALLETIX/NativeMaterials/v1");
                Writer.Write(NativeMaterials.Length);
                foreach (NativeMaterialContract Material in NativeMaterials)
                {
                    Material.WriteManifest(Writer, External);
                }
            }
            if (NativeSpawnerDefinitions.Length != 0)
            {
                Writer.Write("JALLETIX/NativeSpawners/v1");
                Writer.Write(NativeSpawnerDefinitions.Length);
                foreach (NativeSpawnerContract Spawner in NativeSpawnerDefinitions)
                {
                    Spawner.WriteManifest(Writer, External);
                }
            }
        }
        /// <summary>
        /// Copies the list into a new array in order and rejects null or destroyed clips. An empty
        /// list gives an empty array.
        /// </summary>
        private static AudioClip[] CopyClips(
            IReadOnlyList<AudioClip> Values, BiomeId Id, string Name)
        {
            AudioClip[] Clips = new AudioClip[Values.Count];
            for (int Index = 0; Index < Clips.Length; Index++)
            {
                AudioClip Clip = Values[Index];
                if (!Clip)
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' contains a missing {Name}.", "source");
                }
                Clips[Index] = Clip;
            }
            return Clips;
        }

        /// <summary>
        /// Copies, validates and sorts one list. Ordinal sorting makes duplicates adjacent and
        /// makes the stored order independent of authoring order. Example: ['b', 'a', 'b'] sorts to
        /// ['a', 'b', 'b'], and the check at index 2 throws.
        /// </summary>
        private static BiomeId[] CopyBiomeIds(
            IReadOnlyList<BiomeId> Values, BiomeId Id, string Name)
        {
            BiomeId[] Result = new BiomeId[Values.Count];
            for (int Index = 0; Index < Result.Length; Index++)
            {
                BiomeId Value = Values[Index];
                if (!Value.IsValid)
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' contains an invalid biome ID in {Name}.", "source");
                }
                if (Value == Id)
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' cannot reference itself in {Name}.", "source");
                }
                Result[Index] = Value;
            }
            Array.Sort(Result, CompareBiomeIds);
            for (int Index = 1; Index < Result.Length; Index++)
            {
                if (Result[Index - 1] == Result[Index])
                {
                    throw new ArgumentException(
                        $"Biome '{Id}' contains duplicate biome ID '{Result[Index]}' in {Name}.",
                        "source");
                }
            }
            return Result;
        }

        /// <summary>
        /// Clips are compared by reference in authored order, so reordering fails. A stored clip
        /// that has since been destroyed also fails.
        /// </summary>
        private static void SameClips(
            IReadOnlyList<AudioClip> Current, AudioClip[] Expected, BiomeId Id, string Name)
        {
            if (Current.Count != Expected.Length)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its {Name} before sealing.");
            }
            for (int Index = 0; Index < Expected.Length; Index++)
            {
                if (!Expected[Index] || !ReferenceEquals(Current[Index], Expected[Index]))
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' changed its {Name} before sealing.");
                }
            }
        }

        /// <summary>
        /// The live list is copied and sorted as in CopyBiomeIds, so a pure reordering passes.
        /// Example: live ['c', 'a'] matches stored ['a', 'c']. Invalid IDs or any changed value
        /// fail.
        /// </summary>
        private static void SameBiomeIds(
            IReadOnlyList<BiomeId> Current, BiomeId[] Expected, BiomeId Id, string Name)
        {
            if (Current.Count != Expected.Length)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its {Name} before sealing.");
            }
            BiomeId[] Values = new BiomeId[Current.Count];
            for (int Index = 0; Index < Values.Length; Index++)
            {
                if (!Current[Index].IsValid)
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' changed its {Name} before sealing.");
                }
                Values[Index] = Current[Index];
            }
            Array.Sort(Values, CompareBiomeIds);
            for (int Index = 0; Index < Values.Length; Index++)
            {
                if (Values[Index] != Expected[Index])
                {
                    throw new InvalidOperationException(
                        $"Biome '{Id}' changed its {Name} before sealing.");
                }
            }
        }

        /// <summary>
        /// Ordinal comparison of the raw values is case-sensitive and culture-independent, so 'B'
        /// sorts before 'a'.
        /// </summary>
        private static int CompareBiomeIds(BiomeId Left, BiomeId Right)
            => StringComparer.Ordinal.Compare(Left.Value, Right.Value);

        /// <summary>
        /// Writes a count followed by each value, in the stored sorted order.
        /// </summary>
        private static void WriteBiomeIds(BinaryWriter Writer, BiomeId[] Values)
        {
            Writer.Write(Values.Length);
            foreach (BiomeId Id in Values)
            {
                Writer.Write(Id.Value);
            }
        }

        /// <summary>
        /// Rejects a color unless ManifestEncoding can encode each of r, g, b and a.
        /// </summary>
        internal static void ValidateColor(Color Value, BiomeId Id, string Name)
        {
            if (!ManifestEncoding.CanEncode(Value.r) || !ManifestEncoding.CanEncode(Value.g)
                || !ManifestEncoding.CanEncode(Value.b) || !ManifestEncoding.CanEncode(Value.a))
            {
                throw new ArgumentException(
                    $"Biome '{Id}' {Name} exceeds the synchronized numeric range.", "source");
            }
        }

        internal static void WriteClips(BinaryWriter Writer, IReadOnlyList<AudioClip> Clips)
        {
            Writer.Write(Clips.Count);
            foreach (AudioClip Clip in Clips)
            {
                WriteClip(Writer, Clip);
            }
        }

        /// <summary>
        /// A reference that was assigned but has been destroyed throws. A true null writes false
        /// and nothing else. A live clip writes its name and format metadata, not its sample data.
        /// </summary>
        internal static void WriteClip(BinaryWriter Writer, AudioClip Clip)
        {
            if (JalletixAuthoringValueContract.DestroyedReference(Clip))
            {
                throw new InvalidOperationException(
                    "An authoring audio clip was destroyed before manifest sealing.");
            }
            Writer.Write((bool)Clip);
            if (!Clip)
            {
                return;
            }
            Writer.Write(Clip.name);
            Writer.Write(Clip.samples);
            Writer.Write(Clip.channels);
            Writer.Write(Clip.frequency);
            Writer.Write(Clip.length);
            Writer.Write((int)Clip.loadType);
            Writer.Write(Clip.preloadAudioData);
            Writer.Write(Clip.ambisonic);
            Writer.Write(Clip.loadInBackground);
        }

        /// <summary>
        /// An empty value is accepted when Optional. Otherwise SegmentRegistry.ValidateToken
        /// decides, and its ArgumentException is rewrapped with the biome ID and kept as the inner
        /// exception.
        /// </summary>
        internal static void RequireToken(string Value, BiomeId Id, string Name, bool Optional)
        {
            if (Optional && Value.Length == 0)
            {
                return;
            }
            try
            {
                SegmentRegistry.ValidateToken(Value, Name);
            }
            catch (ArgumentException Exception)
            {
                throw new ArgumentException(
                    $"Biome '{Id}' has an invalid {Name}.", "source", Exception);
            }
        }

        /// <summary>
        /// Wraps the Create-time check so that a failure during ValidateSource surfaces as
        /// InvalidOperationException, like the other sealing errors, with the original as the inner
        /// exception.
        /// </summary>
        private void RequireUnchangedGraphCatalog<T>(
            Transform Root, AuthoringCandidateGraph Graph, IReadOnlyList<T> Values, string Name)
            where T : Component
        {
            try
            {
                RequireCompleteGraphCatalog(Root, Graph, Values, Id, Name);
            }
            catch (ArgumentException Exception)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its staged {Name} catalog before sealing.", Exception);
            }
        }

        private void RequireUnchangedRootCatalog<T>(
            Transform Root, AuthoringCandidateGraph Graph, IReadOnlyList<T> Values, string Name)
            where T : Component
        {
            try
            {
                RequireRootCatalog(Root, Graph, Values, Id, Name);
            }
            catch (ArgumentException Exception)
            {
                throw new InvalidOperationException(
                    $"Biome '{Id}' changed its staged {Name} catalog before sealing.", Exception);
            }
        }

        /// <summary>
        /// Immutable activation entry. TargetIndex already includes the fog-zone offset, and hazard
        /// and entity entries always carry a cover delay of 0.
        /// </summary>
        internal readonly struct SourceActivationTarget
        {
            internal SourceActivationTarget(int TargetIndex, float CoverDelaySeconds, bool InitiallyEnabled)
            {
                this.TargetIndex = TargetIndex;
                this.CoverDelaySeconds = CoverDelaySeconds;
                this.InitiallyEnabled = InitiallyEnabled;
            }
            internal int TargetIndex { get; }
            internal float CoverDelaySeconds { get; }
            internal bool InitiallyEnabled { get; }
        }
    }
}
