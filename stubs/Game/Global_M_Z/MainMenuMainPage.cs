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

    // Loads the saved run and, once it is read, goes on to the airport to continue it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ContinueFromQuicksaveClicked()
    {
        Quicksave.TryLoadSave(success =>
        {
            if (success)
                UnityEngine.SceneManagement.SceneManager.LoadScene("Airport");
        });
    }
}
