// Stands in for the game's static class GlobalEvents: events other systems (achievements, stats) listen to.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public static class GlobalEvents
{
    public static event Action<Luggage, Character> OnLuggageOpened;
    public static event Action<RespawnChest, Character> OnRespawnChestOpened;

    public static void TriggerLuggageOpened(Luggage luggage, Character character)
    {
        OnLuggageOpened?.Invoke(luggage, character);
    }

    public static void TriggerRespawnChestOpened(RespawnChest chest, Character character)
    {
        OnRespawnChestOpened?.Invoke(chest, character);
    }
}
