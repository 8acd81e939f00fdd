/*
 * Unity component that holds an inspector-assigned skybox material and fog texture and exposes
 * both read-only; a GameObject can carry at most one.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Visuals/Atmosphere")]
    public sealed class JalletixAtmosphereAuthoring : MonoBehaviour
    {
        [SerializeField]
        private Material SkyboxMaterialValue;

        [SerializeField]
        private Texture2D FogTextureValue;

        public Material SkyboxMaterial => SkyboxMaterialValue;
        public Texture2D FogTexture => FogTextureValue;
    }
}
