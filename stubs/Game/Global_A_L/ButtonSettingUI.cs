// Stands in for the game's class ButtonSettingUI: the button control a settings cell builds for a button setting.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using UnityEngine.UI;
using Zorro.Settings;

public class ButtonSettingUI : MonoBehaviour
{
    public Button button;
    public ButtonSetting setting;

    public void Setup(ButtonSetting setting, ISettingHandler settingHandler)
    {
        this.setting = setting;
        if (button == null) button = GetComponentInChildren<Button>();
        if (button == null) return;
        button.onClick.AddListener(() => setting.OnClicked(settingHandler));
        if (button.GetComponentInChildren<TMPro.TMP_Text>() is TMPro.TMP_Text label) label.text = setting.GetButtonText();
    }
}
