// Stands in for the game's class StormAudio: plays the rain, wind and storm loops as loud as their storm visuals are strong.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class StormAudio : MonoBehaviour
{
    public StormVisual stormVisual;
    public StormVisual rainVisual;
    public StormVisual windVisual;
    public AudioSource stormLoop;
    public AudioSource rainLoop;
    public AudioSource windLoop;

    public void Update()
    {
        SetVolume(stormLoop, stormVisual);
        SetVolume(rainLoop, rainVisual);
        SetVolume(windLoop, windVisual);
    }

    public static void SetVolume(AudioSource source, StormVisual visual)
    {
        if (source != null)
            source.volume = visual != null ? visual.windFactor : 0f;
    }
}
