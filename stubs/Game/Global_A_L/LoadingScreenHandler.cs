// Stands in for the game's class LoadingScreenHandler: shows a loading screen while it loads a scene, locally or for the whole room.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;
using UnityEngine.SceneManagement;

public class LoadingScreenHandler : MonoBehaviour
{
    public static LoadingScreenHandler _instance;
    public static bool loading;

    public LoadingScreen _lastActiveLoadingScreen;

    public static LoadingScreenHandler Instance
    {
        get
        {
            if (_instance == null)
            {
                GameObject holder = new GameObject("LoadingScreenHandler");
                DontDestroyOnLoad(holder);
                _instance = holder.AddComponent<LoadingScreenHandler>();
            }
            return _instance;
        }
    }

    // Shows a new loading screen and runs the process on it.
    public LoadingScreen Load(IEnumerator process)
    {
        loading = true;
        GameObject screenObject = new GameObject("LoadingScreen");
        DontDestroyOnLoad(screenObject);
        GameObject textObject = new GameObject("Text (TMP)");
        textObject.transform.SetParent(screenObject.transform, false);
        TextMeshProUGUI text = textObject.AddComponent<TextMeshProUGUI>();
        LoadingScreenAnimation animation = screenObject.AddComponent<LoadingScreenAnimation>();
        animation.loadingText = text;
        LoadingScreen screen = screenObject.AddComponent<LoadingScreen>();
        _lastActiveLoadingScreen = screen;
        screen.RunProcess(process);
        return screen;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadSceneProcess(string sceneName, bool networked, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        return networked
            ? LoadSceneProcessNetworked(sceneName, yieldForCharacterSpawn, extraYieldTimeOnEnd)
            : LoadSceneProcessOffline(sceneName, yieldForCharacterSpawn, extraYieldTimeOnEnd);
    }

    // Everyone in the room loads the scene; messages wait until it is loaded, then the local
    // character must spawn before the screen goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator LoadSceneProcessNetworked(string sceneName, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        PhotonNetwork.IsMessageQueueRunning = false;
        AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
        while (operation != null && !operation.isDone) yield return null;
        PhotonNetwork.IsMessageQueueRunning = true;
        if (yieldForCharacterSpawn) yield return WaitForCharacterSpawn(30f);
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSecondsRealtime(extraYieldTimeOnEnd);
    }

    public IEnumerator LoadSceneProcessOffline(string sceneName, bool yieldForCharacterSpawn, float extraYieldTimeOnEnd)
    {
        AsyncOperation operation = SceneManager.LoadSceneAsync(sceneName);
        while (operation != null && !operation.isDone) yield return null;
        if (yieldForCharacterSpawn)
        {
            float waited = 0f;
            while (Character.localCharacter == null && waited < 30f)
            {
                waited += Time.unscaledDeltaTime;
                yield return null;
            }
        }
        if (extraYieldTimeOnEnd > 0f) yield return new WaitForSecondsRealtime(extraYieldTimeOnEnd);
    }

    public static IEnumerator WaitForCharacterSpawn(float timeout)
    {
        float waited = 0f;
        while (Character.localCharacter == null && waited < timeout)
        {
            waited += Time.unscaledDeltaTime;
            yield return null;
        }
    }
}
