// Stands in for the game's class StormVisual: the rain, snow or tornado particles and screen quad of a wind zone, shown while the observed scout is in it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class StormVisual : MonoBehaviour
{
    public enum StormType
    {
        Rain,
        Snow,
        Tornado
    }

    public StormType stormType;
    public WindChillZone zone;
    public ParticleSystem[] part = Array.Empty<ParticleSystem>();
    public Renderer quadRend;
    public Material quadMat;
    public FogConfig fogConfig;
    public bool observedPlayerInWindZone;
    public float windFactor;
    public float windIntensity;

    public void Awake()
    {
        if (zone == null)
            zone = GetComponentInParent<WindChillZone>();
        if (quadRend != null && quadMat == null)
            quadMat = quadRend.sharedMaterial;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        Character observed = Character.observedCharacter;
        observedPlayerInWindZone = zone != null && observed != null && zone.windZoneBounds.Contains(observed.Center);
        windIntensity = zone != null && zone.windActive ? zone.windIntensity : 0f;
        windFactor = Mathf.MoveTowards(windFactor, observedPlayerInWindZone ? windIntensity : 0f, Time.deltaTime);
        if (quadRend != null)
            quadRend.enabled = windFactor > 0.01f;
        foreach (ParticleSystem system in part)
        {
            if (system == null)
                continue;
            if (windFactor > 0.01f && !system.isPlaying)
                system.Play();
            else if (windFactor <= 0.01f && system.isPlaying)
                system.Stop();
        }
        if (fogConfig != null && windFactor > 0.01f)
            fogConfig.SetFog();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDisable()
    {
        windFactor = 0f;
        observedPlayerInWindZone = false;
        if (quadRend != null)
            quadRend.enabled = false;
    }
}
