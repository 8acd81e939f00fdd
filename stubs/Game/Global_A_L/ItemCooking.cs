// Stands in for the game's class ItemCooking: an item's cooking state and the smoke/glow shown while it cooks.
using System;
using System.Collections.Generic;
using UnityEngine;

public class ItemCooking : ItemComponent
{
    public float timesCooked;
    public bool cookingVisualsActive;
    public GameObject cookingVisuals;

    public void StartCookingVisuals()
    {
        cookingVisualsActive = true;
        if (cookingVisuals != null) cookingVisuals.SetActive(true);
    }

    public void CancelCookingVisuals()
    {
        cookingVisualsActive = false;
        if (cookingVisuals != null) cookingVisuals.SetActive(false);
    }
}
