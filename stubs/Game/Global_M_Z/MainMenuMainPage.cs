// Stands in for the game's class MainMenuMainPage: the title screen's main page, with its Continue button for a saved run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using UnityEngine.UI;
using Zorro.UI;
using Peak;

public partial class MainMenuMainPage : UIPage
{
    public Button m_continueButton;

    public void Start()
    {
        if (m_continueButton != null)
            m_continueButton.interactable = Quicksave.Exists;
    }

    // Hosts a new game on this machine and goes to the airport.
    public void PlayClicked()
    {
        if (!PhotonNetwork.InRoom)
        {
            PhotonNetwork.OfflineMode = true;
            PhotonNetwork.CreateRoom(null);
        }
        Quicksave.ShouldUseSaveData = false;
        LoadingScreenHandler.Instance.Load(LoadingScreenHandler.Instance.LoadSceneProcess("Airport", false, false, 0f));
    }

    // Loads the saved run and, once it is read, goes straight back to the island it was saved on.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueFromQuicksaveClicked()
    {
        Quicksave.TryLoadSave(success =>
        {
            if (!success)
                return;
            if (!PhotonNetwork.InRoom)
            {
                PhotonNetwork.OfflineMode = true;
                PhotonNetwork.CreateRoom(null);
            }
            string level = Quicksave.SavedRun != null && !string.IsNullOrEmpty(Quicksave.SavedRun.levelName) ? Quicksave.SavedRun.levelName : MapBaker.GetLevel(0);
            LoadingScreenHandler.Instance.Load(LoadingScreenHandler.Instance.LoadSceneProcess(level, true, true, 0f));
        });
    }
}
