// Stands in for the game's class SettingsTABS: the tab bar of the settings menu; selecting a tab highlights it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SettingsTABS : MonoBehaviour
{
    public SettingsTABSButton selected;

    public void Select(SettingsTABSButton button)
    {
        if (selected != null && selected.SelectedGraphic != null)
            selected.SelectedGraphic.SetActive(false);
        selected = button;
        if (button != null && button.SelectedGraphic != null)
            button.SelectedGraphic.SetActive(true);
    }
}
