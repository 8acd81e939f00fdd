/*
 * Captures each entity-zone authoring component under a biome template as a contract that fixes
 * its id, volume, output branch and spawn recipe. CreateAll rejects zones placed inside generated
 * candidates, checks each zone and its id, and sorts the zones by ordinal relative path before
 * building one contract per zone. The constructor picks a Recipe subclass from the source's
 * runtime type. The recipe copies the spawn values, checks live components against them, writes
 * manifest bytes and builds the EntityZoneBinding. The Resolve methods attach external providers
 * or definitions before Bind, and ClearExternal drops them again. Validate and Bind both reject a
 * component whose enabled state, id, volume or recipe no longer matches what was captured.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

// Seals the reviewed entity-zone provider recipe and binding. Internal.
internal sealed class EntityZoneContract
{
    /// <summary>
    /// Copied from the source at construction. ValidateMetadata compares it against the live
    /// component's Id, so renaming a zone after sealing fails validation.
    /// </summary>
    internal string Id { get; }
    /// <summary>
    /// Each subclass holds values copied at construction that never change, plus provider
    /// references that a Resolve method sets and ClearExternal nulls, so a recipe can be
    /// re-resolved without being rebuilt.
    /// </summary>
    internal abstract class Recipe
    {
        internal abstract bool Enabled { get; }
        internal virtual bool HasAppearance => false;
        internal abstract bool Matches(JalletixEntityZoneSource Source);
        internal abstract EntityZoneBinding Bind(
            JalletixEntityZoneAuthoring Zone,
            Transform Output,
            JalletixZoneVolume Volume);
        internal abstract void WriteManifest(BinaryWriter Writer, bool External);
        internal abstract void ClearExternal();
    }
    /// <summary>
    /// Shared base for the recipes that spawn on the ground. They all carry a count, a chance, a
    /// maximum slope and a minimum spacing, and they compare and serialize these four values the
    /// same way.
    /// </summary>
    internal abstract class GroundRecipe : Recipe
    {
        protected readonly int Count;
        protected readonly float Chance;
        protected readonly float Slope;
        protected readonly float Spacing;
        protected GroundRecipe(int Count, float Chance, float Slope, float Spacing)
        {
            this.Count = Count;
            this.Chance = Chance;
            this.Slope = Slope;
            this.Spacing = Spacing;
        }
        /// <summary>
        /// Any nonzero count, negative included, counts as enabled if the chance is positive. For
        /// example, Count 3 with Chance 0 is disabled, and Count 3 with Chance 0.5 is enabled.
        /// </summary>
        internal override bool Enabled => Count != 0 && Chance > 0.0F;
        /// <summary>
        /// Uses float.Equals, which is exact and treats NaN as equal to NaN. A stored NaN therefore
        /// still matches, where == would always report a change.
        /// </summary>
        protected bool Matches(int Count, float Chance, float Slope, float Spacing)
        {
            return this.Count == Count && this.Chance.Equals(Chance) &&
                this.Slope.Equals(Slope) && this.Spacing.Equals(Spacing);
        }
        /// <summary>
        /// Writes the count as an int, then chance, slope and spacing through ManifestEncoding.
        /// Each subclass writes its tag byte before calling this, so changing this order changes
        /// every ground recipe's manifest.
        /// </summary>
        protected void WriteGround(BinaryWriter Writer)
        {
            Writer.Write(Count);
            ManifestEncoding.WriteScalar(Writer, Chance);
            ManifestEncoding.WriteScalar(Writer, Slope);
            ManifestEncoding.WriteScalar(Writer, Spacing);
        }
    }
    private sealed class BeetleRecipe : GroundRecipe
    {
        private readonly NativeEntityAppearance Appearance;
        private NativeEntityAppearanceBinding BoundAppearance;
        private NativeBeetleSource Provider;
        internal BeetleRecipe(JalletixBeetleZoneSource Source)
            : base(
                Source.MaximumInitialCount,
                Source.SpawnChance,
                Source.MaximumSlope,
                Source.MinimumSpacing)
        {
            // Appearance is null when Create returns null. HasAppearance, Matches and
            // WriteManifest all branch on that null.
            Appearance = NativeEntityAppearance.Create(Source.Appearance);
        }
        internal override bool HasAppearance => Appearance is not null;
        /// <summary>
        /// Needs the provider only when enabled, but a non-null Appearance needs the skin
        /// descriptor even when the recipe is disabled. Both checks throw before Provider is
        /// assigned, so a failed call leaves the previous Provider in place. AdmitInitialCount runs
        /// only for enabled recipes.
        /// </summary>
        internal void Resolve(NativeBeetleSource Source)
        {
            if (Enabled && Source is null)
                throw new InvalidOperationException(
                    "The Entity Zone requires PEAK's native Beetle provider.");
            if (Enabled)
                Source.AdmitInitialCount(Count);
            if (Appearance is not null)
                BoundAppearance = Appearance.Bind(
                    Source?.SkinDescriptor ?? throw new InvalidOperationException(
                        "The Beetle appearance requires PEAK's native skin."));
            Provider = Source;
        }
        /// <summary>
        /// The source must be a beetle source with identical ground values. Appearance must be null
        /// on both sides, or match through NativeEntityAppearance.Matches.
        /// </summary>
        internal override bool Matches(JalletixEntityZoneSource Source)
        {
            return Source is JalletixBeetleZoneSource Recipe &&
                Matches(
                    Recipe.MaximumInitialCount,
                    Recipe.SpawnChance,
                    Recipe.MaximumSlope,
                    Recipe.MinimumSpacing) &&
                (Appearance is null ? Recipe.Appearance is null
                    : Appearance.Matches(Recipe.Appearance));
        }
        internal override EntityZoneBinding Bind(
            JalletixEntityZoneAuthoring Zone,
            Transform Output,
            JalletixZoneVolume Volume)
        {
            // When the recipe was resolved with a null source (disabled, no appearance), Provider
            // is null and the binding receives a null prefab.
            return EntityZoneBinding.Beetles(
                Zone,
                Output,
                Volume,
                Provider?.Prefab,
                BoundAppearance,
                Count,
                Chance,
                Slope,
                Spacing);
        }
        /// <summary>
        /// Tag byte 0, then the ground values. An appearance adds a marker string and its own data.
        /// External output also appends the bound skin, which throws if Resolve has not bound one.
        /// </summary>
        internal override void WriteManifest(BinaryWriter Writer, bool External)
        {
            Writer.Write((byte)0);
            WriteGround(Writer);
            if (Appearance is not null)
            {
                Writer.Write("JALLETIX/BeetleAppearance/v1");
                Appearance.WriteManifest(Writer);
                if (External)
                    (BoundAppearance ?? throw new InvalidOperationException(
                        "The Beetle appearance has no native skin binding.")).WriteManifest(Writer);
            }
        }
        /// <summary>
        /// Only the provider references are dropped. The copied parameters and Appearance stay, so
        /// Resolve must run again before Bind or an external manifest write.
        /// </summary>
        internal override void ClearExternal()
        {
            Provider = null;
            BoundAppearance = null;
        }
    }
    private sealed class ZombieRecipe : GroundRecipe
    {
        private readonly bool CullRandomly;
        private NativeZombieSource Provider;
        internal ZombieRecipe(JalletixMushroomZombieZoneSource Source)
            : base(
                Source.MaximumInitialCount,
                Source.SpawnChance,
                Source.MaximumSlope,
                Source.MinimumSpacing)
        {
            CullRandomly = Source.CullRandomly;
        }
        /// <summary>
        /// Throws only when enabled with no provider. A disabled recipe keeps a null Provider, and
        /// Bind then passes a null prefab.
        /// </summary>
        internal void Resolve(NativeZombieSource Source)
        {
            if (Enabled && Source is null)
                throw new InvalidOperationException(
                    "The Entity Zone requires PEAK's native NPC zombie provider.");
            Provider = Source;
        }
        /// <summary>
        /// CullRandomly takes part in the match, so toggling it on the live source counts as a
        /// changed recipe.
        /// </summary>
        internal override bool Matches(JalletixEntityZoneSource Source)
        {
            return Source is JalletixMushroomZombieZoneSource Recipe &&
                Matches(
                    Recipe.MaximumInitialCount,
                    Recipe.SpawnChance,
                    Recipe.MaximumSlope,
                    Recipe.MinimumSpacing) &&
                Recipe.CullRandomly == CullRandomly;
        }
        internal override EntityZoneBinding Bind(
            JalletixEntityZoneAuthoring Zone,
            Transform Output,
            JalletixZoneVolume Volume)
        {
            return EntityZoneBinding.Zombies(
                Zone,
                Output,
                Volume,
                Provider?.Prefab,
                Count,
                Chance,
                Slope,
                Spacing,
                CullRandomly);
        }
        /// <summary>
        /// Tag byte 1, the ground values, then CullRandomly as a bool. External is not used because
        /// zombies write no skin data.
        /// </summary>
        internal override void WriteManifest(BinaryWriter Writer, bool External)
        {
            Writer.Write((byte)1);
            WriteGround(Writer);
            Writer.Write(CullRandomly);
        }
        internal override void ClearExternal() => Provider = null;
    }
    /// <summary>
    /// Condors need no count, slope or spacing: only a chance, a nest position and an optional
    /// appearance. Enabled therefore depends on Chance alone.
    /// </summary>
    private sealed class CondorRecipe : Recipe
    {
        private readonly NativeEntityAppearance Appearance;
        private readonly float Chance;
        private readonly Vector3 Nest;
        private NativeEntityAppearanceBinding BoundAppearance;
        private NativeCondorSource Provider;
        internal CondorRecipe(JalletixCondorZoneSource Source)
        {
            Chance = Source.SpawnChance;
            Nest = Source.NestPosition;
            Appearance = NativeEntityAppearance.Create(Source.Appearance);
        }
        internal override bool Enabled => Chance > 0.0F;
        internal override bool HasAppearance => Appearance is not null;
        /// <summary>
        /// Unlike the beetle recipe, no initial count is admitted with the provider. The appearance
        /// still requires a skin descriptor even when the chance is zero.
        /// </summary>
        internal void Resolve(NativeCondorSource Source)
        {
            if (Enabled && Source is null)
                throw new InvalidOperationException(
                    "The Entity Zone requires PEAK's complete native Condor provider.");
            if (Appearance is not null)
                BoundAppearance = Appearance.Bind(
                    Source?.SkinDescriptor ?? throw new InvalidOperationException(
                        "The Condor appearance requires PEAK's native skin."));
            Provider = Source;
        }
        internal override bool Matches(JalletixEntityZoneSource Source)
        {
            return Source is JalletixCondorZoneSource Recipe &&
                Recipe.SpawnChance.Equals(Chance) && Recipe.NestPosition.Equals(Nest) &&
                (Appearance is null ? Recipe.Appearance is null : Appearance.Matches(Recipe.Appearance));
        }
        internal override EntityZoneBinding Bind(
            JalletixEntityZoneAuthoring Zone,
            Transform Output,
            JalletixZoneVolume Volume)
        {
            // The Zone argument is not forwarded, since the condor binding is built from the
            // output root, volume, prefab, skin, chance and nest only.
            return EntityZoneBinding.Condor(
                Output,
                Volume,
                Provider?.Prefab,
                BoundAppearance,
                Chance,
                Nest);
        }
        /// <summary>
        /// Tag byte 2, the chance, then the nest vector, followed by the same appearance marker,
        /// data and optional external skin layout as beetles.
        /// </summary>
        internal override void WriteManifest(BinaryWriter Writer, bool External)
        {
            Writer.Write((byte)2);
            ManifestEncoding.WriteScalar(Writer, Chance);
            ManifestEncoding.WriteVector(Writer, Nest);
            if (Appearance is not null)
            {
                Writer.Write("JALLETIX/CondorAppearance/v1");
                Appearance.WriteManifest(Writer);
                if (External)
                    (BoundAppearance ?? throw new InvalidOperationException(
                        "The Condor appearance has no native skin binding.")).WriteManifest(Writer);
            }
        }
        internal override void ClearExternal()
        {
            Provider = null;
            BoundAppearance = null;
        }
    }
    private sealed class AuthoredRecipe : GroundRecipe
    {
        private readonly GameObject Prefab;
        private readonly string DefinitionId;
        private EntityAuthoringContract Definition;
        /// <summary>
        /// The prefab's root must carry a JalletixEntityAuthoring component. Its Id is copied now
        /// so that Matches can detect a later change to that component's Id.
        /// </summary>
        internal AuthoredRecipe(JalletixAuthoredEntityZoneSource Source)
            : base(
                Source.MaximumInitialCount,
                Source.SpawnChance,
                Source.MaximumSlope,
                Source.MinimumSpacing)
        {
            Prefab = Source.Prefab;
            this.Source = Prefab.GetComponent<JalletixEntityAuthoring>();
            DefinitionId = this.Source.Id;
        }
        internal JalletixEntityAuthoring Source { get; }
        /// <summary>
        /// Searches linearly and takes the first definition whose Source is this same component. It
        /// throws when none exists. Bind dereferences Definition, so this must succeed before Bind.
        /// </summary>
        internal void Resolve(IReadOnlyList<EntityAuthoringContract> Definitions)
        {
            foreach (EntityAuthoringContract Candidate in Definitions)
                if (Candidate.Source == Source)
                {
                    Definition = Candidate;
                    return;
                }
            throw new InvalidOperationException(
                "Authored Entity Zone has no canonical Entity definition.");
        }
        /// <summary>
        /// Checks that the prefab is the same object, that the captured authoring component still
        /// carries the Id copied at construction, and that the ground values are identical.
        /// </summary>
        internal override bool Matches(JalletixEntityZoneSource Source)
        {
            return Source is JalletixAuthoredEntityZoneSource Recipe &&
                Recipe.Prefab == Prefab &&
                this.Source.Id == DefinitionId &&
                Matches(
                    Recipe.MaximumInitialCount,
                    Recipe.SpawnChance,
                    Recipe.MaximumSlope,
                    Recipe.MinimumSpacing);
        }
        internal override EntityZoneBinding Bind(
            JalletixEntityZoneAuthoring Zone,
            Transform Output,
            JalletixZoneVolume Volume)
        {
            return Definition.CreateZoneBinding(
                Zone,
                Output,
                Volume,
                Count,
                Chance,
                Slope,
                Spacing);
        }
        /// <summary>
        /// Tag byte 4, the ground values, then the definition Id. The binding comes from the
        /// resolved definition, so External adds nothing here.
        /// </summary>
        internal override void WriteManifest(BinaryWriter Writer, bool External)
        {
            Writer.Write((byte)4);
            WriteGround(Writer);
            Writer.Write(DefinitionId);
        }
        /// <summary>
        /// Definition is set only by ResolveDefinitionSources and is kept here, as it is not one of
        /// the external providers.
        /// </summary>
        internal override void ClearExternal()
        {
        }
    }
    /// <summary>
    /// Native-actor profile spawns keep a count, chance and spacing but no slope, plus two flags
    /// that are passed to the binding unchanged.
    /// </summary>
    private sealed class ProfileRecipe : Recipe
    {
        private readonly int Count;
        private readonly float Chance;
        private readonly float Spacing;
        private readonly bool KeepSurfaceTags;
        private readonly bool KeepPatches;
        private NativeActorProfileSource Provider;
        internal ProfileRecipe(JalletixNativeActorZoneSource Source)
        {
            Profile = Source.Profile;
            Count = Source.MaximumInitialCount;
            Chance = Source.SpawnChance;
            Spacing = Source.MinimumSpacing;
            KeepSurfaceTags = Source.KeepSurfaceTagRules;
            KeepPatches = Source.KeepPatchyDistribution;
        }
        internal JalletixNativeActorProfile Profile { get; }
        internal override bool Enabled => Count != 0 && Chance > 0.0F;

        /// <summary>
        /// A disabled recipe returns at once, keeps a null Provider and admits nothing. Otherwise a
        /// null Sources throws with the profile's label in the message, Require picks the provider
        /// for this profile, and the count is admitted.
        /// </summary>
        internal void Resolve(NativeActorProfileSources Sources)
        {
            if (!Enabled) return;
            Provider = (Sources ?? throw new InvalidOperationException(
                    "The Entity Zone requires PEAK's native " +
                    NativeActorProfileTable.Get(Profile).Label + " provider."))
                .Require(Profile);
            Provider.AdmitInitialCount(Count);
        }
        internal override bool Matches(JalletixEntityZoneSource Source)
        {
            return Source is JalletixNativeActorZoneSource Recipe &&
                Recipe.Profile == Profile && Recipe.MaximumInitialCount == Count &&
                Recipe.SpawnChance.Equals(Chance) && Recipe.MinimumSpacing.Equals(Spacing) &&
                Recipe.KeepSurfaceTagRules == KeepSurfaceTags &&
                Recipe.KeepPatchyDistribution == KeepPatches;
        }
        internal override EntityZoneBinding Bind(
            JalletixEntityZoneAuthoring Zone,
            Transform Output,
            JalletixZoneVolume Volume)
        {
            return EntityZoneBinding.NativeActors(
                Zone, Output, Volume, Provider, Count, Chance,
                Spacing, KeepSurfaceTags, KeepPatches);
        }
        /// <summary>
        /// Tag byte 5, the profile cast to a byte, then count, chance, spacing and the two flags.
        /// The profile value must fit in a byte for this encoding to stay distinct.
        /// </summary>
        internal override void WriteManifest(BinaryWriter Writer, bool External)
        {
            Writer.Write((byte)5);
            Writer.Write((byte)Profile);
            Writer.Write(Count);
            ManifestEncoding.WriteScalar(Writer, Chance);
            ManifestEncoding.WriteScalar(Writer, Spacing);
            Writer.Write(KeepSurfaceTags);
            Writer.Write(KeepPatches);
        }
        internal override void ClearExternal()
        {
            Provider = null;
        }
    }
    /// <summary>
    /// Binds the component and its output root by their place in the template. The recipe type
    /// follows the source's runtime type, and any other source type throws.
    /// </summary>
    private EntityZoneContract(Transform Template, JalletixEntityZoneAuthoring Source)
    {
        Component = ComponentBinding<JalletixEntityZoneAuthoring>.Create(Template, Source);
        Output = TransformBinding.Create(Template, Source.OutputRoot);
        Id = Source.Id;
        Volume = Source.Volume;
        RecipeValue = Source.Source switch
        {
            JalletixBeetleZoneSource Beetle => new BeetleRecipe(Beetle),
            JalletixMushroomZombieZoneSource Zombie => new ZombieRecipe(Zombie),
            JalletixCondorZoneSource Condor => new CondorRecipe(Condor),
            JalletixPluginEntityZoneSource Entity => new PluginEntityRecipe(Entity),
            JalletixAuthoredEntityZoneSource Authored => new AuthoredRecipe(Authored),
            JalletixNativeActorZoneSource Profile => new ProfileRecipe(Profile),
            _ => throw new InvalidOperationException(
                "The validated Entity Zone source is unsupported.")
        };
    }
    /// <summary>
    /// True for an enabled beetle recipe, or for a disabled one that has an appearance, since
    /// Resolve then still needs the beetle skin. Also true for an authored zone whose behavior is
    /// the beetle behavior.
    /// </summary>
    internal bool RequiresBeetles => RecipeValue is BeetleRecipe
    {
        Enabled: true
    } or BeetleRecipe { HasAppearance: true } || RecipeValue is AuthoredRecipe
    {
        Source.Behavior: JalletixBeetleBehavior
    };
    internal bool RequiresZombies => RecipeValue is ZombieRecipe
    {
        Enabled: true
    } or AuthoredRecipe { Source.Behavior: JalletixMushroomZombieBehavior };
    /// <summary>
    /// Follows the same rule as RequiresBeetles: an enabled condor recipe, any condor recipe with
    /// an appearance, or an authored zone with condor behavior.
    /// </summary>
    internal bool RequiresCondors => RecipeValue is CondorRecipe
    {
        Enabled: true
    } or CondorRecipe { HasAppearance: true } || RecipeValue is AuthoredRecipe
    {
        Source.Behavior: JalletixCondorBehavior
    };
    internal bool HasAppearance => RecipeValue.HasAppearance;
    internal bool RequiresPluginEntities => RecipeValue is PluginEntityRecipe or
        AuthoredRecipe
    {
        Source.Behavior: JalletixPluginEntityBehavior
    };
    /// <summary>
    /// A single bit from NativeActorProfileTable for an enabled profile recipe, and 0 for a
    /// disabled profile recipe or any other recipe type.
    /// </summary>
    internal ulong RequiredNativeActorProfiles => RecipeValue is ProfileRecipe
    {
        Enabled: true
    } Profile ? NativeActorProfileTable.Bit(Profile.Profile) : 0UL;
    internal void ResolveNativeActorProfiles(NativeActorProfileSources Sources)
    {
        if (RecipeValue is ProfileRecipe Profile) Profile.Resolve(Sources);
    }
    internal void ResolveDefinitionSources(
        IReadOnlyList<EntityAuthoringContract> Definitions)
    {
        if (RecipeValue is AuthoredRecipe Recipe) Recipe.Resolve(Definitions);
    }

    /// <summary>
    /// Any zone inside a generated candidate, inactive ones included, fails before collection
    /// starts. A template with no zones returns an empty array. Otherwise each zone is checked and
    /// its Id registered under ordinal comparison, so a duplicate or invalid Id throws.
    /// </summary>
    internal static EntityZoneContract[] CreateAll(
        Transform Template,
        Transform Floor,
        Transform Campfire,
        BiomeId Id,
        AuthoringCandidateGraph Graph)
    {
        foreach (GameObject Candidate in Graph.Ordered)
            if (Candidate.GetComponentInChildren<JalletixEntityZoneAuthoring>(true))
                throw new ArgumentException(
                    $"Biome '{Id}' places an Entity Zone inside a generated candidate.",
                    nameof(Template));
        JalletixEntityZoneAuthoring[] Sources =
            Template.GetComponentsInChildren<JalletixEntityZoneAuthoring>(true);
        if (Sources.Length == 0) return [];
        List<(string Path, JalletixEntityZoneAuthoring Source)> Ordered =
            new(Sources.Length);
        HashSet<string> Ids = new(StringComparer.Ordinal);
        foreach (JalletixEntityZoneAuthoring Source in Sources)
        {
            ValidateIngress(Source, Template, Floor, Campfire, Id);
            string Failure = JalletixActorZoneSourceContract.RegisterId(Ids, Source.Id);
            if (Failure is not null)
                throw new ArgumentException($"{Failure} Biome '{Id}'.", nameof(Template));
            Ordered.Add((
                DeterministicObjectIdentity.RelativeComponentPath(Source, Template),
                Source));
        }
        // Sorting by ordinal path makes the contract order independent of hierarchy traversal. For
        // example, "Zones/B" sorts before "Zones/a" because 'B' (66) is below 'a' (97).
        Ordered.Sort((Left, Right) =>
            StringComparer.Ordinal.Compare(Left.Path, Right.Path));
        EntityZoneContract[] Contracts = new EntityZoneContract[Ordered.Count];
        for (int Index = 0; Index < Contracts.Length; Index++)
            Contracts[Index] = new EntityZoneContract(Template, Ordered[Index].Source);
        return Contracts;
    }
    /// <summary>
    /// Hands each recipe its matching provider. Authored and profile recipes are skipped because
    /// they resolve through ResolveDefinitionSources and ResolveNativeActorProfiles.
    /// </summary>
    internal void ResolveExternal(
        NativeBeetleSource Beetles,
        NativeZombieSource Zombies,
        NativeCondorSource Condors)
    {
        switch (RecipeValue)
        {
            case BeetleRecipe Recipe: Recipe.Resolve(Beetles); break;
            case ZombieRecipe Recipe: Recipe.Resolve(Zombies); break;
            case CondorRecipe Recipe: Recipe.Resolve(Condors); break;
            case PluginEntityRecipe Recipe: Recipe.Resolve(); break;
            case AuthoredRecipe: case ProfileRecipe: break;
            default: throw new InvalidOperationException(
                "The sealed Entity Zone recipe is unsupported.");
        }
    }
    internal void ClearExternal() => RecipeValue.ClearExternal();
    /// <summary>
    /// Finds the runtime copies of the component and the output root, then rejects changed
    /// metadata. The binding is stored on the zone component as well as returned.
    /// </summary>
    internal EntityZoneBinding Bind(Transform RuntimeRoot, BiomeId Biome)
    {
        JalletixEntityZoneAuthoring Zone = Component.Resolve(
            RuntimeRoot, Biome, "Entity Zone");
        Transform Root = Output.ResolveValidated(
            RuntimeRoot, Biome.Value, "Entity Zone output");
        ValidateMetadata(Zone, Biome);
        return Zone.Binding = RecipeValue.Bind(Zone, Root, Volume);
    }
    /// <summary>
    /// Beyond matching the metadata, the template's component must still point at the captured
    /// output root, and that root must have no children.
    /// </summary>
    internal void Validate(Transform Template, BiomeId Biome)
    {
        Component.Validate(Template, Biome, "Entity Zone");
        Output.Validate(Template, Biome.Value, "Entity Zone output");
        ValidateMetadata(Component.Source, Biome);
        if (Component.Source.OutputRoot != Output.Source ||
            Output.Source.childCount != 0)
            throw new InvalidOperationException(
                $"Biome '{Biome}' Entity Zone '{Id}' changed its compiled output branch.");
    }
    /// <summary>
    /// Writes the component and output bindings, the Id, the volume and then the recipe. The recipe
    /// writes its own type tag.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer, bool External)
    {
        Component.WriteManifest(Writer);
        Output.WriteManifest(Writer);
        Writer.Write(Id);
        ZoneVolumeContract.WriteManifest(Writer, Volume);
        RecipeValue.WriteManifest(Writer, External);
    }
    /// <summary>
    /// A disabled component also fails, so switching a zone off after sealing is reported as a
    /// changed recipe rather than being skipped.
    /// </summary>
    private void ValidateMetadata(JalletixEntityZoneAuthoring Source, BiomeId Biome)
    {
        if (!Source.enabled || Source.Id != Id ||
            !Source.Volume.Equals(Volume) || !RecipeValue.Matches(Source.Source))
            throw new InvalidOperationException(
                $"Biome '{Biome}' Entity Zone '{Id}' changed its sealed recipe.");
    }
    /// <summary>
    /// Checks the zone's own values first, then its output root against the template, floor and
    /// campfire. Each check reports a failure string, and a non-null string becomes an
    /// ArgumentException naming the biome and zone.
    /// </summary>
    private static void ValidateIngress(
        JalletixEntityZoneAuthoring Source,
        Transform Template,
        Transform Floor,
        Transform Campfire,
        BiomeId Biome)
    {
        string MetadataFailure = JalletixEntityZoneValueContract.MetadataFailure(Source);
        if (MetadataFailure is not null)
            throw new ArgumentException(
                $"{MetadataFailure} Biome '{Biome}', Entity Zone '{Source.Id}'.",
                nameof(Source));
        string OutputFailure = JalletixActorZoneSourceContract.CompiledFailure(
            Template,
            Floor,
            Campfire,
            Source,
            Source.OutputRoot);
        if (OutputFailure is not null)
            throw new ArgumentException(
                $"{OutputFailure} Biome '{Biome}', Entity Zone '{Source.Id}'.",
                nameof(Source));
    }
    private readonly ComponentBinding<JalletixEntityZoneAuthoring> Component;
    private readonly TransformBinding Output;
    private readonly JalletixZoneVolume Volume;
    /// <summary>
    /// Fixed at construction. Every public member dispatches on its runtime type.
    /// </summary>
    private readonly Recipe RecipeValue;
}
