/*
 * Component on a biome's root object that points back to its biome definition asset, which is
 * exposed read-only.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Biomes/Biome Root")]
    public sealed class JalletixBiomeRoot : MonoBehaviour
    {
        [SerializeField]
        private JalletixBiomeDefinition definition;

        public JalletixBiomeDefinition Definition => definition;
    }
}
