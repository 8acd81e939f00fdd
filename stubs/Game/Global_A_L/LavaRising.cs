// Stands in for the game's class LavaRising: the field (lava, gloom or ghost fog) that rises through a segment once it starts.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class LavaRising : MonoBehaviour
{
    public enum RisingFieldType
    {
        Lava,
        Gloom,
        Ghost
    }

    public static readonly List<LavaRising> all = new List<LavaRising>();

    public PhotonView photonView;
    public RisingFieldType risingFieldType;
    public Segment segment = Segment.TheKiln;
    public float speed = 0.5f;
    public float startHeight;
    public float maxHeight = 200f;
    public bool started;
    public float risenHeight;

    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        startHeight = transform.position.y;
        all.Add(this);
    }

    private void OnDestroy()
    {
        all.Remove(this);
    }

    public static bool LavaActive(Segment segment)
    {
        foreach (LavaRising rising in all)
            if (rising != null && rising.segment == segment && rising.started) return true;
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null) return;
        if (!started && map.GetCurrentSegment() == segment) started = true;
        if (!started) return;
        risenHeight = Mathf.Min(maxHeight, risenHeight + speed * Time.deltaTime);
        Vector3 position = transform.position;
        position.y = startHeight + risenHeight;
        transform.position = position;
    }
}
