/*
 * Two components hold hook strings read as empty when null: a hooked prop, which reports its
 * destruction to PrireVel during play, and a generation marker with a generate-on-load flag.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Hooked Prop")]
    public sealed class JALLETIXHookedProp : MonoBehaviour
    {
        [SerializeField]
        private string hook = string.Empty;

        /// <summary>
        /// A null stored hook reads as an empty string.
        /// </summary>
        public string Hook => hook ?? string.Empty;

        /// <summary>
        /// Notifies only in play mode, so editor teardown does not reach PrireVel.
        /// </summary>
        private void OnDestroy()
        {
            if (Application.isPlaying)
                PrireVel.NotifyHookedPropDestroyed(this);
        }
    }

    [DisallowMultipleComponent]
    public sealed class JalletixHookedPropGenerationAuthoring : MonoBehaviour
    {
        [SerializeField] private bool GenerateOnLoadValue = true;
        [SerializeField] private string EmitHookValue = string.Empty;

        /// <summary>
        /// GenerateOnLoad defaults to true.
        /// </summary>
        public bool GenerateOnLoad => GenerateOnLoadValue;
        /// <summary>
        /// EmitHook also reads as an empty string when the stored value is null.
        /// </summary>
        public string EmitHook => EmitHookValue ?? string.Empty;
    }
}
