// Stands in for the game's class MainMenuMainPage: the title screen's main page, with its Continue button for a saved run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;

using UnityEngine.UI;
using Zorro.UI;
using Peak;

public partial class MainMenuMainPage : UIPage
{
    public Button m_continueButton;

    // Continue is offered only when the save reads back as a run.
    public void Start()
    {
        Quicksave.TryLoadSave(loaded =>
        {
            if (m_continueButton != null)
                m_continueButton.interactable = loaded;
        });
    }

    // Hosts a new game and goes to the airport: offline on this machine, or online in a Photon room with its Steam lobby;
    // a client still connected from an earlier game leaves first.
    public void PlayClicked()
    {
        StartCoroutine(PlayRoutine(false));
    }

    public void HostClicked()
    {
        StartCoroutine(PlayRoutine(true));
    }

    public IEnumerator PlayRoutine(bool online)
    {
        if (!PhotonNetwork.InRoom)
        {
            if (PhotonNetwork.IsConnected && !PhotonNetwork.OfflineMode)
            {
                PhotonNetwork.Disconnect();
                while (PhotonNetwork.IsConnected)
                    yield return null;
            }
            PhotonNetwork.OfflineMode = !online;
            if (online)
            {
                HostState host = new HostState(Guid.NewGuid().ToString("N"));
                NetworkConnector.ChangeConnectionState(host);
                PhotonNetwork.ConnectUsingSettings();
                while (PhotonNetwork.NetworkClientState != ClientState.ConnectedToMasterServer)
                    yield return null;
                PhotonNetwork.CreateRoom(host.RoomName, NetworkingUtilities.HostRoomOptions(), null);
                while (!PhotonNetwork.InRoom)
                    yield return null;
                NetworkConnector.ChangeConnectionState(new InRoomState());
                GameHandler.GetService<SteamLobbyHandler>().CreateLobby(PhotonNetwork.CurrentRoom.MaxPlayers);
            }
            else
                PhotonNetwork.CreateRoom(null);
        }
        Quicksave.ShouldUseSaveData = false;
        LoadingScreenHandler.Instance.Load(LoadingScreenHandler.Instance.LoadSceneProcess("Airport", false, false, 0f));
    }

    // Continues the run read when the page came up: hosts a room for it again and goes back to the island it was saved on;
    // the networked load creates the room once the client is connected.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueFromQuicksaveClicked()
    {
        Quicksave.RunProgress saved = Quicksave.SavedRun;
        if (saved == null)
            return;
        Quicksave.ShouldUseSaveData = true;
        if (!PhotonNetwork.InRoom)
        {
            PhotonNetwork.OfflineMode = false;
            NetworkConnector.ChangeConnectionState(new HostState(Guid.NewGuid().ToString("N")));
            PhotonNetwork.ConnectUsingSettings();
        }
        string level = !string.IsNullOrEmpty(saved.levelName) ? saved.levelName : MapBaker.GetLevel(0);
        LoadingScreenHandler.Instance.Load(LoadingScreenHandler.Instance.LoadSceneProcess(level, true, true, 0f));
    }
}
