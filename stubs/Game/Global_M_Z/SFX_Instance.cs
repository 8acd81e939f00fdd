// Stands in for the game's class SFX_Instance: a sound effect asset, a set of clips with their play settings.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = Array.Empty<AudioClip>();
    public SFX_Settings settings = new SFX_Settings();
    public float lastPlayTime = float.NegativeInfinity;

    public AudioClip GetClip()
    {
        return clips == null || clips.Length == 0 ? null : clips[UnityEngine.Random.Range(0, clips.Length)];
    }

    public SFX_Player.SoundEffectHandle Play(Vector3 position)
    {
        return SFX_Player.PlaySFX(this, position);
    }
}
