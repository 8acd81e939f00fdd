// Stands in for the game's class AudioLoop: keeps a looping audio source at its volume and pitch.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AudioLoop : MonoBehaviour
{
    public AudioSource loop;
    public float volume = 1f;
    public float pitch = 1f;

    private void Update()
    {
        if (loop == null) return;
        loop.volume = volume;
        loop.pitch = pitch;
        if (!loop.isPlaying) loop.Play();
    }
}
