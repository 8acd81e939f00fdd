// Stands in for the game's class MountainProgressHandler: the progress points up the mountain, which are reached, and the titles shown on reaching them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

public partial class MountainProgressHandler : Singleton<MountainProgressHandler>
{
    [Serializable]
    public class ProgressPoint
    {
        public Transform transform;
        public string title;
        public AudioClip clip;
        public ACHIEVEMENTTYPE achievement;
        public Biome.BiomeType biome;
        public bool Reached;

        public string localizedTitle
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return LocalizedText.GetText(title); }
        }
    }

    public ProgressPoint[] progressPoints = Array.Empty<ProgressPoint>();
    public int maxProgressPointReached = -1;
    public List<Biome.BiomeType> _skippedBiomes = new List<Biome.BiomeType>();
    public bool _isInitialized;
    public float titleDelay = 2f;

    protected override void Awake()
    {
        base.Awake();
        InitProgressPoints();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitProgressPoints()
    {
        foreach (ProgressPoint point in progressPoints)
            point.Reached = false;
        maxProgressPointReached = -1;
        _skippedBiomes.Clear();
        _isInitialized = true;
    }

    public void Update()
    {
        if (_isInitialized)
            CheckProgress();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckProgress()
    {
        for (int i = 0; i < progressPoints.Length; i++)
        {
            ProgressPoint point = progressPoints[i];
            if (!point.Reached && CheckReached(point))
                TriggerReached(point, true);
        }
    }

    // A point is reached once the local scout stands above it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckReached(ProgressPoint point)
    {
        Character character = Character.localCharacter;
        return character != null && !character.data.dead && point.transform != null
            && character.Center.y > point.transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerReached(ProgressPoint point, bool showTitle)
    {
        point.Reached = true;
        int index = Array.IndexOf(progressPoints, point);
        if (index > maxProgressPointReached)
            maxProgressPointReached = index;
        if (showTitle)
            GUIManager.instance.SetHeroTitle(point.localizedTitle, point.clip, false);
        SetRichPresence(point);
        CheckAreaAchievement(point);
    }

    // Crossing the Roots, Alpine, Desert or Mesa point without having skipped that biome earns the point's badge.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckAreaAchievement(ProgressPoint point)
    {
        if (_skippedBiomes.Contains(point.biome))
            return;
        if (point.biome == Biome.BiomeType.Roots || point.biome == Biome.BiomeType.Alpine
            || point.biome == Biome.BiomeType.Desert || point.biome == Biome.BiomeType.Mesa)
            Singleton<AchievementManager>.Instance.ThrowAchievement(point.achievement);
    }

    public void SetSegmentComplete(int segment)
    {
        if (segment >= 0 && segment < progressPoints.Length && !progressPoints[segment].Reached)
            TriggerReached(progressPoints[segment], true);
    }

    // Jumping past points marks their biomes as skipped; the title of the segment jumped to follows after the delay.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JumpToSegment(int segment, float titleDelaySeconds)
    {
        for (int i = 0; i < segment && i < progressPoints.Length; i++)
        {
            if (!progressPoints[i].Reached)
                MarkBiomeSkipped(progressPoints[i].biome);
            progressPoints[i].Reached = true;
        }
        maxProgressPointReached = segment - 1;
        if (segment < 0 || segment >= progressPoints.Length)
            return;
        SetRichPresence(progressPoints[segment]);
        StartCoroutine(DisplaySegmentTitleAfterDelay((int)MapHandler.CurrentSegmentNumber, titleDelaySeconds));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DisplaySegmentTitleAfterDelay(int segment, float delay)
    {
        yield return new WaitForSeconds(delay);
        if (segment >= 0 && segment < progressPoints.Length)
            TriggerReached(progressPoints[segment], true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsAtPeak(Vector3 position)
    {
        if (progressPoints.Length == 0)
            return false;
        ProgressPoint summit = progressPoints[progressPoints.Length - 1];
        return summit.transform != null && position.y >= summit.transform.position.y;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void MarkBiomeSkipped(Biome.BiomeType biome)
    {
        MountainProgressHandler handler = Instance;
        if (handler != null && !handler._skippedBiomes.Contains(biome))
            handler._skippedBiomes.Add(biome);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void SetRichPresence(ProgressPoint point)
    {
        RichPresenceState state = point.biome switch
        {
            Biome.BiomeType.Beach => RichPresenceState.Beach,
            Biome.BiomeType.Tropics => RichPresenceState.Tropics,
            Biome.BiomeType.Roots => RichPresenceState.Roots,
            Biome.BiomeType.Alpine => RichPresenceState.Alpine,
            Biome.BiomeType.Mesa => RichPresenceState.Mesa,
            Biome.BiomeType.Volcano => RichPresenceState.Volcano,
            Biome.BiomeType.Gloom => RichPresenceState.Gloom,
            Biome.BiomeType.Citadel => RichPresenceState.Citadel,
            _ => RichPresenceState.Peak
        };
        GameHandler.GetService<RichPresenceService>()?.SetState(state);
    }
}
