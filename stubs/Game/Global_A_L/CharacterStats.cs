// Stands in for the game's class CharacterStats: samples a scout's height and events over the run for the end screen.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterStats : MonoBehaviour
{
    public static float unitsToMeters = 0.4f;

    public struct TimelineNote
    {
        public float time;
        public float height;
        public bool died;
        public bool revived;
        public bool passedOut;
    }

    public Character character;
    public float tick;
    public float tickRate = 1f;
    public bool justDied;
    public bool justRevived;
    public bool justPassedOut;
    public List<TimelineNote> timelineInfo = new List<TimelineNote>();

    private void Update()
    {
        tick += Time.deltaTime;
        if (tick >= tickRate) Record();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Record()
    {
        if (character == null) character = GetComponent<Character>();
        float height = character != null ? character.Center.y * unitsToMeters : 0f;
        timelineInfo.Add(new TimelineNote { time = Time.time, height = height, died = justDied, revived = justRevived, passedOut = justPassedOut });
        tick = 0f;
        justDied = false;
        justRevived = false;
        justPassedOut = false;
    }
}
