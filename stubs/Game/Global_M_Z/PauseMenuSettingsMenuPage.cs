// Stands in for the game's class PauseMenuSettingsMenuPage: the settings page opened from the pause menu.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.UI;

public partial class PauseMenuSettingsMenuPage : UIPage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (pageHandler == null)
            pageHandler = GetComponentInParent<UIPageHandler>();
    }
}
