// Stands in for the game's class CharacterAfflictions: a scout's status bars (injury, hunger, cold, heat, spores ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE
    {
        Injury,
        Hunger,
        Cold,
        Poison,
        Crab,
        Curse,
        Drowsy,
        Weight,
        Hot,
        Thorns,
        Spores
    }

    public Character character;
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];
    public float sunHeatMultiplier = 1f;

    public float GetCurrentStatus(STATUSTYPE statusType) => currentStatuses[(int)statusType];

    // Adds to a status bar. The desert heat doubles sunburn on the Mesa, the alpine cold doubles
    // frost, and the roots' spores only take hold there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool AddStatus(STATUSTYPE statusType, float amount, bool fromRPC = false, bool playEffects = true, bool notify = true, bool ignoreMultipliers = false, bool isFromShake = false)
    {
        if (amount <= 0f) return false;
        MapHandler map = Singleton<MapHandler>.Instance;
        if (!ignoreMultipliers && map != null)
        {
            if (statusType == STATUSTYPE.Hot && map.GetCurrentBiome() == Biome.BiomeType.Mesa) amount *= 2f;
            if (statusType == STATUSTYPE.Cold && map.GetCurrentBiome() == Biome.BiomeType.Alpine) amount *= 2f;
            if (statusType == STATUSTYPE.Spores && map.GetCurrentBiome() != Biome.BiomeType.Roots) amount *= 0.5f;
        }
        float total = 0f;
        foreach (float value in currentStatuses) total += value;
        float added = Mathf.Min(amount, Mathf.Max(0f, 1f - total));
        if (added <= 0f) return false;
        currentStatuses[(int)statusType] += added;
        return true;
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount)
    {
        currentStatuses[(int)statusType] = Mathf.Max(0f, currentStatuses[(int)statusType] - amount);
    }

    public void AddSunHeat(float amount)
    {
        AddStatus(STATUSTYPE.Hot, amount * sunHeatMultiplier, false, true, true, false, false);
    }

    private void Update()
    {
        if (character != null && character.IsLocal) UpdateNormalStatuses();
    }

    // On cold-night ascents, the dark adds cold over time.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateNormalStatuses()
    {
        if (character == null || character.data.dead) return;
        if (Ascents.isNightCold)
        {
            DayNightManager dayNight = DayNightManager.instance;
            float day = dayNight != null ? dayNight.isDay : 1f;
            AddStatus(STATUSTYPE.Cold, Time.deltaTime * (1f - day) * Ascents.nightColdRate, false, true, true, false, false);
        }
    }
}
