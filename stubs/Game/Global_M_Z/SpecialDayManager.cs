// Stands in for the game's class SpecialDayManager: picks the special-day zone the observed scout is in and blends its lighting into the day.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SpecialDayManager : MonoBehaviour
{
    public static SpecialDayManager instance;
    public SpecialDayZone[] zones = Array.Empty<SpecialDayZone>();
    public SpecialDayZone defaultZone;
    public SpecialDayZone currentZone;
    public float lastBlendFactor;

    public void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        zones = GetComponentsInChildren<SpecialDayZone>(true);
        if (defaultZone == null)
            defaultZone = Array.Find(zones, zone => zone.globalZone);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character observed = Character.observedCharacter;
        Vector3 position = observed != null ? observed.Center : Vector3.zero;
        SpecialDayZone best = null;
        float bestFactor = 0f;
        foreach (SpecialDayZone zone in zones)
        {
            if (zone == null || !zone.isActiveAndEnabled || zone == defaultZone)
                continue;
            float factor = zone.BlendFactor(position);
            if (factor > bestFactor)
            {
                best = zone;
                bestFactor = factor;
            }
        }
        if (best == null && defaultZone != null)
        {
            best = defaultZone;
            bestFactor = 1f;
        }
        UpdateSpecialDayZone(best, bestFactor);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpecialDayZone(SpecialDayZone zone, float forceBlendFactor)
    {
        if (currentZone != null && currentZone != zone && currentZone.specialLight != null)
            currentZone.specialLight.enabled = false;
        currentZone = zone;
        lastBlendFactor = zone == null ? 0f : forceBlendFactor;
        if (zone == null)
            return;
        if (zone.specialLight != null)
            zone.specialLight.enabled = lastBlendFactor > 0f;
        if (zone.overrideFog)
            RenderSettings.fogDensity = Mathf.Lerp(RenderSettings.fogDensity, zone.fogDensity, lastBlendFactor);
    }
}
