// Stands in for the game's class Peak.VoidBiome: the dark final area; activating it hides the mountain, and scouts arrive at its spawn points.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

namespace Peak
{
    public partial class VoidBiome : MonoBehaviour
    {
        public static VoidBiome instance;
        public static int SoulFreedStatus;

        public MapHandler.MapSegment segment;
        public Transform[] spawnPoints = Array.Empty<Transform>();
        public bool isActive;

        public static bool VoidBiomeActive => instance != null && instance.isActive;

        public void Awake()
        {
            instance = this;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Activate()
        {
            isActive = true;
            if (segment != null && segment.segmentParent != null)
                segment.segmentParent.SetActive(true);
        }

        public void Deactivate()
        {
            isActive = false;
            if (segment != null && segment.segmentParent != null)
                segment.segmentParent.SetActive(false);
        }

        public void SetSoulState(int status)
        {
            SoulFreedStatus = status;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Transform GetSpawnPoint(int index)
        {
            if (spawnPoints.Length == 0)
                return transform;
            return spawnPoints[Mathf.Abs(index) % spawnPoints.Length];
        }

        public Vector3 GetSpawnPosition(int index)
        {
            return GetSpawnPoint(index).position;
        }
    }
}
