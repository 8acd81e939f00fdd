/*
 * Combines three sub-contracts for variations, spawner constraints and child props, and passes
 * each stage of their life on to them. Create and Validate both read the floor and campfire
 * anchors from Source and hand them to the spawner-constraint and child-prop contracts. Validate
 * reads them again rather than storing them, so it checks against the anchors as they are now.
 * Runtime checks, variation preparation and manifest writing delegate the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    internal sealed class PlacementAuthoringContract
    {
        /// <summary>
        /// Built once in Create and never replaced, so every later call works against the graph
        /// seen at creation.
        /// </summary>
        private readonly VariationAuthoringContract Variations;
        private readonly SpawnerConstraintAuthoringContract SpawnerConstraints;
        private readonly ChildPropAuthoringContract ChildProps;

        private PlacementAuthoringContract(
            VariationAuthoringContract Variations,
            SpawnerConstraintAuthoringContract SpawnerConstraints,
            ChildPropAuthoringContract ChildProps)
        {
            this.Variations = Variations;
            this.SpawnerConstraints = SpawnerConstraints;
            this.ChildProps = ChildProps;
        }

        internal static PlacementAuthoringContract Create(
            JalletixBiomeDefinition Source,
            Transform Template,
            BiomeId Id,
            AuthoringCandidateGraph Graph)
        {
            // Both anchors must exist. Reading .transform on a missing anchor fails before any
            // sub-contract is created.
            var floorRoot = Source.Anchors.FloorRoot.transform;
            var campfireRoot = Source.Anchors.CampfireRoot.transform;
            return new PlacementAuthoringContract(
                VariationAuthoringContract.Create(Source, Template, Id, Graph),
                SpawnerConstraintAuthoringContract.Create(Template, floorRoot, campfireRoot, Id, Graph),
                ChildPropAuthoringContract.Create(Template, floorRoot, campfireRoot, Id, Graph));
        }

        internal void Validate(JalletixBiomeDefinition Source, Transform Template, BiomeId Id, AuthoringCandidateGraph Graph)
        {
            // The variation contract takes no anchors or graph. It is checked only against the
            // source, the template and the id.
            Variations.Validate(Source, Template, Id);
            var floorRoot = Source.Anchors.FloorRoot.transform;
            var campfireRoot = Source.Anchors.CampfireRoot.transform;
            SpawnerConstraints.Validate(Template, floorRoot, campfireRoot, Id, Graph);
            ChildProps.Validate(Template, floorRoot, campfireRoot, Id, Graph);
        }

        /// <summary>
        /// Variations are not part of stable-runtime checks; only constraints and child props are
        /// re-checked under Root.
        /// </summary>
        internal void ValidateStableRuntime(Transform Root, BiomeId Id)
        {
            SpawnerConstraints.ValidateStableRuntime(Root, Id);
            ChildProps.ValidateStableRuntime(Root, Id);
        }

        internal IReadOnlyList<VariationContract> VariationGroups
        {
            get
            {
                return Variations.Groups;
            }
        }

        internal VariationOccurrence PrepareVariations(
            Transform Root,
            BiomeId Id,
            Func<string, string, float> EffectiveWeight)
        {
            return Variations.Prepare(Root, Id, EffectiveWeight);
        }

        internal void ValidateGeneratedRuntime(Transform FeatureRoot, BiomeId Id)
        {
            // Unity's bool check also rejects a destroyed root, which gets the same error naming
            // the biome.
            if (!FeatureRoot)
            {
                throw new InvalidOperationException(string.Format("Biome '{0}' lost a generated feature root.", Id));
            }
            SpawnerConstraints.ValidateGeneratedRuntime(FeatureRoot, Id);
            ChildProps.ValidateGeneratedRuntime(FeatureRoot, Id);
        }

        internal void WriteManifest(BinaryWriter Writer)
        {
            // The three sections have no separators between them, so this order is the byte layout
            // of the manifest.
            Variations.WriteManifest(Writer);
            SpawnerConstraints.WriteManifest(Writer);
            ChildProps.WriteManifest(Writer);
        }
    }
}
