/*
 * Keeps the scene's TerrainSplat in step with the published layout by regenerating its Peak brush
 * whenever the published slot array changes, and regenerates once more on release to redraw native
 * terrain. The Start postfix records which instance has started, Capture follows the live
 * instance, Bind projects, Refresh forces a projection, and Release resets.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

internal static class TerrainSplatProjection
{
    /// <summary>
    /// ProjectedSlots is the array the terrain was last built from; Bind compares it by reference,
    /// so any new array triggers regeneration.
    /// </summary>
    private static TerrainSplat? Owner;
    private static MapSlot[] ProjectedSlots = Array.Empty<MapSlot>();
    private static bool Started;
    private static bool Projected;
    private static TerrainSplat? StartedInstance;

    [HarmonyLib.HarmonyPatch(typeof(TerrainSplat), nameof(TerrainSplat.Start))]
    private static class StartPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(TerrainSplat __instance)
        {
            Owner = __instance;
            StartedInstance = __instance;
            Started = true;
            Projected = Map.HasPublishedLayout;
            ProjectedSlots = Projected ? Map.Slots : Array.Empty<MapSlot>();
        }
    }

    internal static void Capture()
    {
        TerrainSplat? live = UnityEngine.Object.FindAnyObjectByType<TerrainSplat>();
        if (!live || ReferenceEquals(Owner, live))
            return;
        Owner = live;
        ProjectedSlots = Array.Empty<MapSlot>();
        // A newly found instance counts as started only if the Start postfix saw that same object;
        // Bind won't generate before then.
        Started = ReferenceEquals(StartedInstance, live);
        Projected = false;
    }

    internal static void Bind()
    {
        if (!Map.HasPublishedLayout)
        {
            Release(true);
            return;
        }
        Capture();
        if (!Owner || !Started || ReferenceEquals(ProjectedSlots, Map.Slots))
            return;
        Owner!.Generate(TerrainBrush.BrushType.Peak);
        ProjectedSlots = Map.Slots;
        Projected = true;
    }

    internal static void Refresh()
    {
        ProjectedSlots = Array.Empty<MapSlot>();
        Bind();
    }

    internal static void Release(bool RestoreNative)
    {
        TerrainSplat? owner = Owner;
        // State is reset before regenerating, and native terrain is redrawn only if a projection
        // was applied to a live, started owner.
        bool restore = RestoreNative && owner && Started && Projected;
        Owner = null;
        ProjectedSlots = Array.Empty<MapSlot>();
        Started = false;
        Projected = false;
        if (restore)
            owner!.Generate(TerrainBrush.BrushType.Peak);
    }
}
