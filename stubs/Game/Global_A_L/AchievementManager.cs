// Stands in for the game's class AchievementManager: keeps the run's achievement values and awards achievements.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AchievementManager : Singleton<AchievementManager>
{
    public SerializableRunBasedValues runBasedValueData;
    public List<ACHIEVEMENTTYPE> unlockedAchievements = new List<ACHIEVEMENTTYPE>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitRunBasedValues(SerializableRunBasedValues initialValues)
    {
        runBasedValueData = initialValues;
    }

    public void ThrowAchievement(ACHIEVEMENTTYPE type)
    {
        if (!unlockedAchievements.Contains(type)) unlockedAchievements.Add(type);
    }

    // Being hit by a trap while climbing the Mesa earns its achievement.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LocalCharacterHitByTrap()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null) return;
        if (map.GetCurrentBiome() == Biome.BiomeType.Mesa)
            ThrowAchievement(ACHIEVEMENTTYPE.TrapAchievement);
    }
}
