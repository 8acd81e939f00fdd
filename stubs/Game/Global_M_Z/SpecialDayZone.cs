// Stands in for the game's class SpecialDayZone: a box of special-day lighting (colours, sun, fog, shader values) that blends in towards its inner bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SpecialDayZone : MonoBehaviour
{
    public Bounds bounds;
    public Bounds outerBounds;
    public float blendSize = 10f;
    public bool globalZone;
    public bool inBounds;
    public Light specialLight;
    public bool useCustomColorVals;
    public Color specialTopColor;
    public Color specialMidColor;
    public Color specialBottomColor;
    public bool useCustomSun;
    public bool overrideSun;
    public Color specialSunColor;
    public float daylLightIntensity = 1f;
    public float nightLightIntensity = 0.2f;
    public bool overrideFog;
    public float fogDensity;
    public bool hideLensFlare;
    public ShaderVal[] globalShaderVals = Array.Empty<ShaderVal>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        outerBounds = bounds;
        outerBounds.Expand(Vector3.one * blendSize * 2f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        if (specialLight != null)
            specialLight.enabled = false;
        SpecialDayManager manager = SpecialDayManager.instance;
        if (manager != null && Array.IndexOf(manager.zones, this) < 0)
        {
            List<SpecialDayZone> zones = new List<SpecialDayZone>(manager.zones) { this };
            manager.zones = zones.ToArray();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        if (specialLight != null)
            specialLight.enabled = false;
        SpecialDayManager manager = SpecialDayManager.instance;
        if (manager != null)
            manager.zones = Array.FindAll(manager.zones, zone => zone != this);
    }

    // 1 inside the inner bounds, 0 outside the outer bounds, linear in between; a global zone is everywhere.
    public float BlendFactor(Vector3 position)
    {
        if (globalZone)
            return 1f;
        inBounds = bounds.Contains(position);
        if (inBounds)
            return 1f;
        if (!outerBounds.Contains(position) || blendSize <= 0f)
            return 0f;
        float distance = Mathf.Sqrt(bounds.SqrDistance(position));
        return Mathf.Clamp01(1f - distance / blendSize);
    }
}
