// Stands in for the game's class DevMessageUI: the developer-message panel on the main menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;

public class DevMessageUI : MonoBehaviour
{
    public GameObject parent;
    public GameObject shillParent;
    public TextMeshProUGUI[] texts = Array.Empty<TextMeshProUGUI>();
}
