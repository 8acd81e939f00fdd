// Stands in for the game's classes FogCutoutHandler and FogCutoutZone: zones along the climb that cut the fog away, blended as the player moves on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FogCutoutZone : MonoBehaviour
{
    public float min;
    public float max = 100f;
    public float amount = 1f;
    public float transitionPoint;
}

public class FogCutoutHandler : MonoBehaviour
{
    public FogCutoutZone[] cutoutZones = Array.Empty<FogCutoutZone>();
    public FogCutoutZone currentCutoutZone;
    public int index;
    public float transitionTime = 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEnable()
    {
        index = 0;
        if (cutoutZones.Length > 0) setFogCutoutZone(0);
    }

    private void Update()
    {
        Character observed = Character.observedCharacter;
        if (observed == null || index >= cutoutZones.Length) return;
        FogCutoutZone next = cutoutZones[index];
        if (next != null && observed.Center.z > next.transform.position.z + next.transitionPoint)
        {
            setFogCutoutZone(index);
            index++;
        }
    }

    public void setFogCutoutZone(int zoneIndex)
    {
        if (zoneIndex < 0 || zoneIndex >= cutoutZones.Length) return;
        StopAllCoroutines();
        StartCoroutine(BlendTo(cutoutZones[zoneIndex]));
    }

    private IEnumerator BlendTo(FogCutoutZone zone)
    {
        float from = currentCutoutZone != null ? currentCutoutZone.amount : 0f;
        currentCutoutZone = zone;
        for (float time = 0f; time < transitionTime; time += Time.deltaTime)
        {
            Apply(zone, Mathf.Lerp(from, zone.amount, time / transitionTime));
            yield return null;
        }
        Apply(zone, zone.amount);
    }

    private static void Apply(FogCutoutZone zone, float amount)
    {
        Shader.SetGlobalVector("CutoutPos", zone.transform.position);
        Shader.SetGlobalFloat("CutoutMin", zone.min);
        Shader.SetGlobalFloat("CutoutMax", zone.max);
        Shader.SetGlobalFloat("CutoutAmount", amount);
    }
}
