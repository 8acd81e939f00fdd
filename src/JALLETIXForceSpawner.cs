/*
 * Holds one serialized object name and exposes it, with a null stored value read as an empty
 * string.
 */
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Force Spawner")]
    public sealed class JALLETIXForceSpawner : MonoBehaviour
    {
        [SerializeField]
        private string objectName = string.Empty;

        public string ObjectName => objectName ?? string.Empty;
    }
}
