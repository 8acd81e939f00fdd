/*
 * Holds the serialized settings for a statue prefab and exposes them as read-only properties.
 * DisplayName and Items turn a null field into an empty string or an empty list, so callers of
 * those two never receive null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>Source bundle content for a JALLETIX statue prefab.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Props/Statue")]
    public sealed class JalletixStatueAuthoring : MonoBehaviour
    {
        [SerializeField] string displayName = "";
        /// <summary>
        /// Min(0) only limits what the Inspector accepts. A value assigned by script or in
        /// serialized data is returned by OpenTime unclamped.
        /// </summary>
        [SerializeField, Min(0)] float openTime = 1.5f;
        [SerializeField] GameObject modelRoot;
        [SerializeField] GameObject skeletonRoot;
        [SerializeField] Transform spawnPoint;
        [SerializeField] RuntimeAnimatorController animatorController;
        [SerializeField] GameObject[] items = Array.Empty<GameObject>();

        public GameObject ModelRoot => modelRoot;
        public GameObject SkeletonRoot => skeletonRoot;
        public Transform SpawnPoint => spawnPoint;
        public string DisplayName => displayName ?? "";
        public float OpenTime => openTime;
        public RuntimeAnimatorController AnimatorController => animatorController;
        public IReadOnlyList<GameObject> Items => items ?? Array.Empty<GameObject>();
    }
}
