// Stands in for the game's class AirportCheckInKiosk: the airport desk where the host starts the island run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AirportCheckInKiosk : MonoBehaviour
{
    public int levelIndex;

    // Host side: picks the island level and has every client load it with the run settings.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LoadIslandMaster(int ascent, byte[] serializedRunSettings)
    {
        string sceneName = MapBaker.GetLevel(levelIndex);
        PhotonView view = GetComponent<PhotonView>();
        if (view != null && PhotonNetwork.InRoom)
            view.RPC(nameof(BeginIslandLoadRPC), RpcTarget.All, sceneName, ascent, serializedRunSettings);
        else
            BeginIslandLoadRPC(sceneName, ascent, serializedRunSettings);
    }

    [PunRPC]
    public void BeginIslandLoadRPC(string sceneName, int ascent, byte[] serializedRunSettings)
    {
        Ascents.currentAscent = ascent;
        RunSettings.Deserialize(serializedRunSettings);
        LoadingScreenHandler handler = LoadingScreenHandler.Instance;
        handler.Load(handler.LoadSceneProcess(sceneName, true, true, 2f));
    }
}
