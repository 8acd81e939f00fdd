// Stands in for the game's class Action_ShowBinocularOverlay: the binoculars' overlay, which notices the player looking at the sun.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Action_ShowBinocularOverlay : MonoBehaviour
{
    public bool lookingAtSun;
    public float sunLookAngle = 5f;

    // In the Mesa, looking straight at the sun through the binoculars counts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TestLookAtSun()
    {
        lookingAtSun = false;
        MapHandler map = Singleton<MapHandler>.Instance;
        DayNightManager dayNight = DayNightManager.instance;
        if (map == null || dayNight == null || dayNight.sun == null) return;
        if (map.GetCurrentBiome() != Biome.BiomeType.Mesa) return;
        Camera camera = Camera.main;
        if (camera == null) return;
        Vector3 toSun = -dayNight.sun.transform.forward;
        lookingAtSun = Vector3.Angle(camera.transform.forward, toSun) < sunLookAngle;
        if (lookingAtSun && AchievementManager.Instance != null)
            AchievementManager.Instance.ThrowAchievement(ACHIEVEMENTTYPE.SunAchievement);
    }
}
