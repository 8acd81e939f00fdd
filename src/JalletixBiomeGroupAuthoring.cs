/*
 * Component that holds an ordered list of biome definitions named Prefixes and exposes it
 * read-only, with an empty list in place of a null array.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Biomes/Biome Group")]
    public sealed class JalletixBiomeGroupAuthoring : MonoBehaviour
    {
        [SerializeField]
        private JalletixBiomeDefinition[] PrefixesValue = Array.Empty<JalletixBiomeDefinition>();

        public System.Collections.Generic.IReadOnlyList<JalletixBiomeDefinition> Prefixes =>
            PrefixesValue ?? Array.Empty<JalletixBiomeDefinition>();
    }
}
