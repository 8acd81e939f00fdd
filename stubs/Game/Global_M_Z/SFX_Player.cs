// Stands in for the game's class SFX_Player: plays sound effect assets on pooled audio sources and hands back a handle to stop them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class SFX_Player : MonoBehaviour
{
    public class SoundSource
    {
        public SFX_Player player;
        public AudioSource source;
        public bool isPlaying;
        public SoundEffectHandle handle;

        public void StopPlaying()
        {
            if (source != null)
                source.Stop();
            isPlaying = false;
            if (player != null && handle != null)
                player.OnStopped(handle);
            if (handle != null)
                handle.source = null;
            handle = null;
        }
    }

    public class SoundEffectHandle
    {
        public SoundSource source;
    }

    public static SFX_Player instance;
    public List<SoundSource> sources = new List<SoundSource>();

    public void Awake()
    {
        instance = this;
    }

    // Plays a random clip of the effect at the position on a free source; a cooldown still running plays nothing.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static SoundEffectHandle PlaySFX(SFX_Instance sfx, Vector3 position, Transform followTransform = null, float volumeMultiplier = 1f)
    {
        if (sfx == null)
            return null;
        AudioClip clip = sfx.GetClip();
        if (clip == null || Time.time - sfx.lastPlayTime < sfx.settings.cooldown)
            return null;
        sfx.lastPlayTime = Time.time;
        if (instance == null)
            instance = new GameObject("SFX_Player").AddComponent<SFX_Player>();
        SoundSource sound = instance.sources.Find(candidate => !candidate.isPlaying);
        if (sound == null)
        {
            GameObject holder = new GameObject("SFX");
            holder.transform.SetParent(instance.transform, false);
            sound = new SoundSource { player = instance, source = holder.AddComponent<AudioSource>() };
            instance.sources.Add(sound);
        }
        sound.source.transform.position = position;
        if (followTransform != null)
            sound.source.transform.SetParent(followTransform, true);
        sound.source.clip = clip;
        sound.source.volume = sfx.settings.volume * volumeMultiplier * (1f + UnityEngine.Random.Range(-sfx.settings.volume_Variation, sfx.settings.volume_Variation));
        sound.source.pitch = sfx.settings.pitch * (1f + UnityEngine.Random.Range(-sfx.settings.pitch_Variation, sfx.settings.pitch_Variation));
        sound.source.spatialBlend = sfx.settings.spatialBlend;
        sound.source.maxDistance = sfx.settings.range;
        sound.source.Play();
        sound.isPlaying = true;
        sound.handle = new SoundEffectHandle { source = sound };
        return sound.handle;
    }

    public void OnStopped(SoundEffectHandle handle)
    {
        foreach (SoundSource sound in sources)
        {
            if (sound.handle == handle)
                sound.isPlaying = false;
        }
    }

    public void Update()
    {
        foreach (SoundSource sound in sources)
        {
            if (sound.isPlaying && sound.source != null && !sound.source.isPlaying)
                sound.StopPlaying();
        }
    }
}
