// Stands in for the game's loading screen classes (LoadingScreen, LoadingScreenAnimation, LoadingScreenAnimationSimple): the screen shown while a loading process runs, and its animated "loading" text.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;

public class LoadingScreen : MonoBehaviour
{
    public IEnumerator currentProcess;
    public bool runningProcess;
    public Action onDone;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RunProcess(IEnumerator process)
    {
        currentProcess = process;
        runningProcess = true;
        StartCoroutine(LoadingRoutine());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadingRoutine()
    {
        yield return null;
        if (currentProcess != null) yield return currentProcess;
        runningProcess = false;
        currentProcess = null;
        LoadingScreenHandler.loading = false;
        onDone?.Invoke();
        Destroy(gameObject);
    }
}

public class LoadingScreenAnimation : MonoBehaviour
{
    public TMP_Text loadingText;
    public string baseText = "LOADING";
    public float dotsPerSecond = 2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (loadingText == null) return;
        int dots = (int)(Time.unscaledTime * dotsPerSecond) % 4;
        loadingText.text = baseText + new string('.', dots);
    }
}

public class LoadingScreenAnimationSimple : MonoBehaviour
{
    public TMP_Text loading;
    public float stepTime = 0.25f;

    private void OnEnable()
    {
        StartCoroutine(AnimateRoutine());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator AnimateRoutine()
    {
        while (loading != null)
        {
            loading.text = "LOADING";
            yield return new WaitForSecondsRealtime(stepTime);
            loading.text = "LOADING.";
            yield return new WaitForSecondsRealtime(stepTime);
            loading.text = "LOADING..";
            yield return new WaitForSecondsRealtime(stepTime);
            loading.text = "LOADING...";
            yield return new WaitForSecondsRealtime(stepTime);
        }
    }
}
