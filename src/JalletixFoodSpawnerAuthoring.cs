/*
 * Defines the authored settings of a food spawner: a placement, a native pool or a custom item
 * list, spawn points, count bounds, a count bias, a chance and an up reference. Capture passes the
 * whole component to JalletixNativeSpawnerSelection, which reads these public fields.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Food Spawner")]
    public sealed class JalletixFoodSpawnerAuthoring : JalletixNativeSpawnerAuthoring
    {
        public JalletixFoodPlacement Placement;
        public JalletixFoodPool NativePool = JalletixFoodPool.BeachBerries;
        public bool UseCustomList;
        /// <summary>
        /// Both arrays start empty rather than null.
        /// </summary>
        public JalletixNativeSpawnEntry[] CustomItems = Array.Empty<JalletixNativeSpawnEntry>();
        public Transform[] SpawnPoints = Array.Empty<Transform>();
        /// <summary>
        /// Only the inspector attributes bound these counts. Nothing here keeps MinimumCount at or
        /// below MaximumCount.
        /// </summary>
        [Min(0)] public int MinimumCount = 1;
        [Min(1)] public int MaximumCount = 5;
        /// <summary>
        /// The attribute keeps the bias above zero when it is edited in the inspector.
        /// </summary>
        [Min(0.0001f)] public float CountBias = 2f;
        [Range(0f, 1f)] public float Chance = 1f;
        public Transform UpTowards;

        /// <summary>
        /// Hands this whole component to JalletixNativeSpawnerSelection.Capture to build the selection.
        /// </summary>
        public override JalletixNativeSpawnerSelection Capture()
        {
            return JalletixNativeSpawnerSelection.Capture(this);
        }
    }
}
