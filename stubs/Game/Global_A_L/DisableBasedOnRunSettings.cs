// Stands in for the game's class DisableBasedOnRunSettings: turns its object off when the run settings disable its feature.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class DisableBasedOnRunSettings : MonoBehaviour
{
    public RunSettings.SETTINGTYPE disableIfSettingDisabled;

    private void Start()
    {
        if (RunSettings.GetValue(disableIfSettingDisabled, false) == 0) gameObject.SetActive(false);
    }
}
