/*
 * Component that requires an AudioSource on the same object and holds a stinger mode, an emit hook
 * name and a hidden compiled cover delay.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(AudioSource))]
    [AddComponentMenu("JALLETIX/Audio/Biome Stinger")]
    public sealed class JalletixBiomeStingerAuthoring : MonoBehaviour
    {
        [SerializeField]
        private JalletixBiomeStingerMode mode;

        [SerializeField]
        private string emitHook = "";

        [SerializeField, HideInInspector]
        private float BundleCoverDelaySeconds;

        /// <summary>
        /// Builds a new transition value from the hidden compiled delay on every read.
        /// </summary>
        public JalletixPresentationTransition Transition =>
            new JalletixPresentationTransition(BundleCoverDelaySeconds);
        public JalletixBiomeStingerMode Mode => mode;
        public string EmitHook => emitHook ?? "";
    }
}
