// Stands in for the game's class RunManager: starts the run on the island (map set up, clock running) and takes mini runs to their biome.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using Zorro.Core;
using Peak;

public partial class RunManager : MonoBehaviour
{
    public static RunManager Instance;
    public bool runStarted;
    public float timeSinceRunStarted;

    public void Awake()
    {
        Instance = this;
    }

    public void Start()
    {
        StartCoroutine(StartRunRoutine());
    }

    public void Update()
    {
        if (runStarted)
            timeSinceRunStarted += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator StartRunRoutine()
    {
        yield return null;
        while (!MapHandler.ExistsAndInitialized)
            yield return null;
        MapHandler.Instance.InitializeMap();
        yield return null;
        StartRun();
        Quicksave.RunProgress saved = Quicksave.ShouldUseSaveData ? Quicksave.SavedRun : null;
        if (saved != null && saved.biomeReached != Segment.Beach && PhotonNetwork.IsMasterClient)
            MapHandler.JumpToSegment(saved.biomeReached);
        else if (RunSettings.isMiniRun)
            yield return JumpToMiniRunBiomeWhenReady();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartRun()
    {
        runStarted = true;
        timeSinceRunStarted = 0f;
    }

    // A mini run starts at the biome its settings chose, once every scout has spawned.
    public IEnumerator JumpToMiniRunBiomeWhenReady()
    {
        while (Character.localCharacter == null)
            yield return null;
        yield return new WaitForSeconds(1f);
        Segment start = (Segment)RunSettings.GetValue(RunSettings.SETTINGTYPE.Biome, false);
        if (start != Segment.Beach && PhotonNetwork.IsMasterClient)
            MapHandler.JumpToSegment(start);
    }
}
