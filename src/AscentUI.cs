/*
 * Harmony patches that keep a run's achievement values and relabel the ascent title with the
 * active map layout mode. When AscentUI starts, the postfix saves the label's original text,
 * listens for terminal layout selection changes, and adds a smaller suffix line under the title. A
 * resolved run configuration set through RefreshResolved takes precedence over the local settings
 * until ResetResolved clears it. StopAdvertising puts the saved text back and drops the shared
 * static state, so only the most recent AscentUI is tracked.
 */
using HarmonyLib;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library;

/// <summary>
/// Runs before the original method and stores the passed values on the instance first.
/// </summary>
[HarmonyPatch(typeof(AchievementManager), "InitRunBasedValues", new[] { typeof(SerializableRunBasedValues) })]
internal static class AchievementManagerInitRunBasedValuesPatch
{
    [HarmonyPrefix]
    static void Prefix(AchievementManager __instance, SerializableRunBasedValues initialValues)
    {
        __instance.runBasedValueData = initialValues;
    }
}

[HarmonyPatch(typeof(AscentUI), "Start")]
internal static class AscentUIStartPatch
{
    private static AscentUI Current;
    private static string Ascent;
    private static bool LabelApplied;
    private static ResolvedRunConfiguration ResolvedConfiguration;

    [HarmonyPostfix]
    static void Postfix(AscentUI __instance)
    {
        // Clears any earlier instance and its event subscription so the handler is never attached
        // twice.
        StopAdvertising();
        if (!FileManager.AdvertiseLayout.Value) return;
        Current = __instance;
        // Saved so the label can be restored when no suffix applies.
        Ascent = __instance.text.text;
        TerminalLayoutSelection.Changed += RefreshSelection;
        if (ResolvedConfiguration is { } Configuration)
            ApplyResolved(Configuration);
        else
            ApplyLocal();
    }

    internal static void RefreshResolved(ResolvedRunConfiguration Configuration)
    {
        ResolvedConfiguration = Configuration ??
            throw new System.ArgumentNullException(nameof(Configuration));
        ApplyResolved(Configuration);
    }

    internal static void ResetResolved()
    {
        ResolvedConfiguration = null;
        ApplyLocal();
    }

    private static void RefreshSelection()
    {
        // While a resolved configuration is held, local selection changes leave the label alone.
        if (!FileManager.AdvertiseLayout.Value) StopAdvertising();
        else if (ResolvedConfiguration is null) ApplyLocal();
    }

    private static void ApplyResolved(ResolvedRunConfiguration Configuration)
        => Refresh(Configuration.Mode, Configuration.Layout.ReplaceGenerated);

    private static void ApplyLocal()
    {
        Refresh(MapLayoutModeResolver.Resolve(TerminalLayoutSelection.SelectedId,
            TerminalLayoutSelection.IsOrderEnabled(FileManager.DoOrder.Value),
            FileManager.GenerativeMap.Value, FileManager.InfiniteMap.Value),
            FileManager.ReplaceGenerated.Value);
    }

    private static void Refresh(
        MapLayoutMode Mode, bool ReplaceGenerated)
    {
        if (!FileManager.AdvertiseLayout.Value) { StopAdvertising(); return; }
        AscentUI ui = Current;
        // The second check is Unity's destroyed-object test, so a torn-down AscentUI is skipped.
        if (ui is null || !ui || Ascent is null) return;
        string suffix = Mode switch
        {
            MapLayoutMode.Ordered => "Modified",
            MapLayoutMode.Generative => "Generative",
            MapLayoutMode.Infinite => "Infinite",
            MapLayoutMode.Base => ReplaceGenerated ? "Randomized" : null,
            _ => throw new System.InvalidOperationException(
                $"Unknown map layout mode {(int)Mode}."),
        };
        // Base mode without ReplaceGenerated shows the plain saved title.
        if (suffix is null)
        {
            RestoreLabel();
            return;
        }
        // Outside custom runs at ascent 0, the title comes from entry 2 of the ascents table
        // rather than the saved text.
        string title = !RunSettings.IsCustomRun &&
            Ascents.currentAscent == 0
            ? SingletonAsset<AscentData>.Instance.ascents[2].localizedTitle : Ascent;
        ui.text.text = title + "\n<size=75%>" + suffix + "</size>";
        LabelApplied = true;
    }

    private static void RestoreLabel()
    {
        if (!LabelApplied) return;
        if (Current is { } ui && ui && Ascent is not null) ui.text.text = Ascent;
        LabelApplied = false;
    }

    private static void StopAdvertising()
    {
        RestoreLabel();
        TerminalLayoutSelection.Changed -= RefreshSelection;
        Current = null;
        Ascent = null;
    }
}
