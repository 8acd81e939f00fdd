/*
 * Component that lists spawn points, candidate prop prefabs, a chance applied at each point, and a
 * timing setting for child props; null point and prop arrays read as empty.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Child Props")]
    public sealed class JalletixChildPropAuthoring : MonoBehaviour
    {
        [SerializeField]
        private Transform[] points = Array.Empty<Transform>();

        [SerializeField]
        private GameObject[] props = Array.Empty<GameObject>();

        /// <summary>
        /// Defaults to 1. The inspector limits it to 0 through 1, but the getter returns the
        /// serialized value without clamping.
        /// </summary>
        [Range(0f, 1f)]
        [SerializeField]
        private float chancePerPoint = 1f;

        [SerializeField]
        private GameObject root;

        [SerializeField]
        private JalletixChildPropTiming timing;

        public GameObject Root => root;
        public System.Collections.Generic.IReadOnlyList<Transform> Points =>
            points ?? Array.Empty<Transform>();
        public System.Collections.Generic.IReadOnlyList<GameObject> Props =>
            props ?? Array.Empty<GameObject>();
        public float ChancePerPoint => chancePerPoint;
        public JalletixChildPropTiming Timing => timing;
    }
}
