// Stands in for the game's class MainMenu: the title screen with its buttons, among them the two studio buttons.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public partial class MainMenu : MonoBehaviour
{
    public Button landfallButton;
    public Button aggrocrabButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (landfallButton != null)
            landfallButton.interactable = true;
        if (aggrocrabButton != null)
            aggrocrabButton.interactable = true;
    }
}
