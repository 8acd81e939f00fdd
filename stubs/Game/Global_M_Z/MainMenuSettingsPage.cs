// Stands in for the game's class MainMenuSettingsPage: the settings page opened from the title screen.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.UI;

public partial class MainMenuSettingsPage : UIPage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (pageHandler == null)
            pageHandler = GetComponentInParent<UIPageHandler>();
    }
}
