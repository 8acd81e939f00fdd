// Stands in for the game's class DayNightManager: the day-night clock, sun and the global shader values of the active profile.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class DayNightManager : MonoBehaviour
{
    public enum ShaderParams
    {
        HeightFogHeight,
        EdgeFogBrightnessUnlit,
        EdgeFogBrightness,
        FogDensity,
        SkyExposure,
        WindStrength
    }

    public static DayNightManager instance;

    public DayNightProfile currentProfile;
    public DayNightProfile newProfile;
    public float profileBlend = 1f;
    public float profileBlendTime = 5f;
    public Light sun;
    public float dayLengthInMinutes = 20f;
    public float timeOfDay = 9f;
    public float isDay = 1f;
    public float lensFlareStr = 1f;
    public Color specialSunColor = Color.white;
    public Color specialTopColor = Color.white;
    public Color specialMidColor = Color.white;
    public Color specialBottomColor = Color.white;
    public float specialDaySunBlend;
    public float specialDaySkyBlend;
    public float rainstormWindFactor;
    public float snowstormWindFactor;

    private void Awake()
    {
        instance = this;
    }

    public string getShaderValue(ShaderParams parameter)
    {
        return parameter.ToString();
    }

    public void BlendProfiles(DayNightProfile profile)
    {
        if (profile == null || profile == currentProfile) return;
        newProfile = profile;
        profileBlend = 0f;
    }

    private void Update()
    {
        timeOfDay = (timeOfDay + Time.deltaTime / (dayLengthInMinutes * 60f) * 24f) % 24f;
        isDay = Mathf.Clamp01(1f - Mathf.Abs(timeOfDay - 12f) / 6f + 0.5f);
        if (newProfile != null)
        {
            profileBlend = Mathf.MoveTowards(profileBlend, 1f, Time.deltaTime / profileBlendTime);
            if (profileBlend >= 1f)
            {
                currentProfile = newProfile;
                newProfile = null;
            }
        }
        if (sun != null) sun.transform.rotation = Quaternion.Euler(timeOfDay / 24f * 360f - 90f, 30f, 0f);
        if (currentProfile == null) return;
        foreach (ShaderParameters parameter in currentProfile.globalStaticShaderFloats)
            if (parameter != null) Shader.SetGlobalFloat(getShaderValue(parameter.parameter), parameter.paramValue);
    }
}
