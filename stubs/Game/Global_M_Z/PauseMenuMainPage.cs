// Stands in for the game's class PauseMenuMainPage: the pause menu's first page (resume, settings, leave).
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.UI;

public partial class PauseMenuMainPage : UIPage
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (pageHandler == null)
            pageHandler = GetComponentInParent<UIPageHandler>();
    }
}
