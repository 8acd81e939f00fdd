/*
 * Component holding a single integer Order for critical generation spawning.
 */
namespace JALLETIX.Library;

using UnityEngine;

[AddComponentMenu("JALLETIX/Spawning/Critical Generation")]
[DisallowMultipleComponent]
public sealed class JALLETIXCriticalGeneration : MonoBehaviour { public int Order; }
