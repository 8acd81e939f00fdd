// Stands in for the game's class AscentUI: the label showing the current ascent's title.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;

public class AscentUI : MonoBehaviour
{
    public TextMeshProUGUI text;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (text == null) text = GetComponentInChildren<TextMeshProUGUI>();
        if (text == null) return;
        int index = Ascents.currentAscent + 2;
        List<AscentData.AscentInstanceData> ascents = SingletonAsset<AscentData>.Instance.ascents;
        if (index >= 0 && index < ascents.Count) text.text = ascents[index].localizedTitle;
    }
}
