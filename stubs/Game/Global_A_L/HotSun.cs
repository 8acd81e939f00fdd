// Stands in for the game's class HotSun: in a hot zone on sunny days, a scout in direct sunlight heats up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class HotSun : MonoBehaviour
{
    public float heatPerSecond = 0.01f;
    public Bounds bounds = new Bounds(Vector3.zero, Vector3.one * 1000f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character local = Character.localCharacter;
        DayNightManager dayNight = DayNightManager.instance;
        if (local == null || dayNight == null || dayNight.sun == null || dayNight.isDay < 0.5f) return;
        if (!bounds.Contains(local.Center - transform.position)) return;
        Vector3 center = local.Center;
        RaycastHit hit = HelperFunctions.LineCheck(center - dayNight.sun.transform.forward * 1000f, center, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
        if (hit.transform != null) return;
        local.refs.afflictions.AddSunHeat(heatPerSecond * Time.deltaTime);
    }
}
