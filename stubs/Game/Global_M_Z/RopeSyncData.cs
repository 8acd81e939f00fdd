// Stands in for the game's class RopeSyncData: the rope shape sent over the network, one position and rotation per segment.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public partial class RopeSyncData
{
    [Serializable]
    public struct SegmentData
    {
        public Vector3 position;
        public Quaternion rotation;
    }

    public SegmentData[] segments = Array.Empty<SegmentData>();
}
