// Stands in for the game's class AmbienceAudio: the local character's music, ambience blend and biome stingers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using UnityEngine.Audio;

public class AmbienceAudio : MonoBehaviour
{
    public Character character;
    public AudioSource mainMusic;
    public AudioSource stingerSource;
    public Transform voice;
    public Animator ambienceVolumes;
    public AudioReverbZone reverb;

    public AudioClip beachStinger;
    public AudioClip calderaStinger;
    public AudioClip kilnStinger;
    public AudioClip peakStinger;
    public float beachStingerZ = 50f;
    public float calderaStingerZ = 1500f;
    public float kilnStingerY = 1100f;
    public float peaksTingerZ = 2000f;
    public bool playedBeach;
    public bool playedCalderaOrGloom;
    public bool playedKiln;
    public bool playedPeak;

    public bool volcano;
    public GameObject _volcanoObj;
    public CitadelAmbience _citadelAmbience;
    public float _volcanoTime;
    public float _citadelTime;

    public int ANIM_VOLCANO = Animator.StringToHash("Volcano");
    public int ANIM_CITADEL = Animator.StringToHash("Citadel");
    public int ANIM_DESERT = Animator.StringToHash("Desert");
    public int ANIM_HEIGHT = Animator.StringToHash("Height");

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (character == null) character = GetComponentInParent<Character>();
        if (character == null) character = Character.localCharacter;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (character == null) return;
        MapHandler map = Singleton<MapHandler>.Instance;
        volcano = _volcanoObj != null && _volcanoObj.activeInHierarchy;
        _volcanoTime = volcano ? _volcanoTime + Time.deltaTime : 0f;
        bool citadel = _citadelAmbience != null && _citadelAmbience.isActiveAndEnabled;
        _citadelTime = citadel ? _citadelTime + Time.deltaTime : 0f;
        if (ambienceVolumes != null)
        {
            ambienceVolumes.SetBool(ANIM_VOLCANO, volcano);
            ambienceVolumes.SetBool(ANIM_CITADEL, citadel);
            ambienceVolumes.SetBool(ANIM_DESERT, map != null && map.BiomeIsPresent(Biome.BiomeType.Desert));
            ambienceVolumes.SetFloat(ANIM_HEIGHT, character.Center.y);
        }
        if (reverb != null) reverb.enabled = !volcano;

        if (character.Center.z > beachStingerZ && !playedBeach)
        {
            playedBeach = true;
            PlayStinger(beachStinger);
        }
        if (character.Center.z > calderaStingerZ && !playedCalderaOrGloom)
        {
            playedCalderaOrGloom = true;
            PlayStinger(calderaStinger);
        }
        if (character.Center.y > kilnStingerY && !playedKiln)
        {
            playedKiln = true;
            PlayStinger(kilnStinger);
        }
        if (character.Center.z > peaksTingerZ && !playedPeak)
        {
            playedPeak = true;
            PlayStinger(peakStinger);
        }
    }

    public void PlayStinger(AudioClip clip)
    {
        if (clip != null && stingerSource != null) stingerSource.PlayOneShot(clip);
    }
}
