// Stands in for the game's class SFX_PlayOneShot: plays one of its sound effects on start, on enable, or when told to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SFX_PlayOneShot : MonoBehaviour
{
    public SFX_Instance sfx;
    public SFX_Instance[] sfxs = Array.Empty<SFX_Instance>();
    public bool playOnStart;
    public bool playOnEnable;
    public bool followTransform;
    public bool stopOnDisable;
    public SFX_Player.SoundEffectHandle handle;

    public void Start()
    {
        if (playOnStart)
            PlayOneShot();
    }

    public void OnEnable()
    {
        if (playOnEnable)
            PlayOneShot();
    }

    public void OnDisable()
    {
        if (stopOnDisable && handle?.source != null)
            handle.source.StopPlaying();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayOneShot()
    {
        SFX_Instance chosen = sfx;
        if (sfxs != null && sfxs.Length > 0)
            chosen = sfxs[UnityEngine.Random.Range(0, sfxs.Length)];
        handle = SFX_Player.PlaySFX(chosen, transform.position, followTransform ? transform : null);
    }
}
