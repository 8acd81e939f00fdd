// Stands in for the game's class SettingsTABSButton: one tab of the settings menu, with its highlight and label.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

using TMPro;

public partial class SettingsTABSButton : MonoBehaviour
{
    public GameObject SelectedGraphic;
    public TextMeshProUGUI text;
}
