/*
 * ScriptableObject asset that lists biome definitions and looks them up by ID. Validate rejects a
 * null list, missing entries, invalid IDs and duplicate IDs, and TryGet runs it on every lookup
 * made with a valid ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    [CreateAssetMenu(fileName = "JalletixBiomeRegistry", menuName = "JALLETIX/Biome Registry")]
    public sealed class JalletixBiomeRegistry : ScriptableObject
    {
        [SerializeField]
        private JalletixBiomeDefinition[] definitions =
            Array.Empty<JalletixBiomeDefinition>();

        public IReadOnlyList<JalletixBiomeDefinition> Definitions => definitions ?? Array.Empty<JalletixBiomeDefinition>();

        /// <summary>
        /// Stops at the first problem it finds. For example, two entries that share an ID pass the
        /// missing and validity checks, and the second one fails at Seen.Add.
        /// </summary>
        public void Validate()
        {
            if (definitions == null)
                throw new InvalidOperationException("The biome registry definition list is missing.");

            HashSet<BiomeId> Seen = new HashSet<BiomeId>();
            foreach (JalletixBiomeDefinition Definition in definitions)
            {
                if (!Definition)
                    throw new InvalidOperationException("The biome registry contains a missing definition.");
                if (!Definition.BiomeId.IsValid)
                    throw new InvalidOperationException(
                        $"Biome definition '{Definition.name}' has an invalid stable ID.");
                if (!Seen.Add(Definition.BiomeId))
                    throw new InvalidOperationException(
                        $"Biome ID '{Definition.BiomeId}' occurs more than once in this registry.");
            }
        }

        /// <summary>
        /// An invalid ID returns false without validating. With a valid ID, a bad registry makes
        /// Validate throw instead of returning false.
        /// </summary>
        public bool TryGet(BiomeId id, out JalletixBiomeDefinition definition)
        {
            definition = null;
            if (!id.IsValid)
                return false;

            Validate();
            foreach (JalletixBiomeDefinition Candidate in definitions)
            {
                // Validate has already rejected duplicates, so at most one candidate can match,
                // yet the loop still scans every entry.
                if (Candidate && Candidate.BiomeId == id)
                    definition = Candidate;
            }

            // Uses Unity's implicit bool conversion on the found definition, so no match returns
            // false.
            return definition;
        }
    }
}
