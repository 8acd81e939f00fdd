/*
 * Rewrites the ascent label shown by AscentUI to add a smaller second line naming the active map
 * layout mode. It puts back the captured original text when advertising is switched off or the
 * mode is plain Base. Start's postfix captures the instance and its text and subscribes to layout
 * selection changes. A resolved run configuration, once supplied, takes precedence over the
 * locally configured settings until ResetResolved clears it.
 */
using HarmonyLib;
using TMPro;

namespace JALLETIX.Library;

[HarmonyPatch(typeof(AscentUI), "Start")]
internal static class AscentUIStartPatch
{
    private static AscentUI? Current;
    private static string? Ascent;
    /// <summary>
    /// Set only after Refresh writes a label, so RestoreLabel leaves the text alone when nothing
    /// was changed.
    /// </summary>
    private static bool LabelApplied;
    private static ResolvedRunConfiguration? ResolvedConfiguration;

    [HarmonyPostfix]
    private static void Postfix(AscentUI __instance)
    {
        // Parse once; scene refreshes must not append to the final label.
        StopAdvertising();
        if (!FileManager.AdvertiseLayout.Value) return;
        Current = __instance;
        Ascent = __instance.text.text;
        TerminalLayoutSelection.Changed += RefreshSelection;
        if (ResolvedConfiguration is { } configuration)
            ApplyResolved(configuration);
        else
            ApplyLocal();
    }

    internal static void RefreshResolved(ResolvedRunConfiguration Configuration)
    {
        ResolvedConfiguration = Configuration ?? throw new System.ArgumentNullException(nameof(Configuration));
        ApplyResolved(Configuration);
    }

    internal static void ResetResolved()
    {
        ResolvedConfiguration = null;
        ApplyLocal();
    }

    private static void RefreshSelection()
    {
        if (!FileManager.AdvertiseLayout.Value)
        {
            StopAdvertising();
            return;
        }
        // While a resolved configuration is held, local selection changes are ignored so the label
        // keeps the resolved mode.
        if (ResolvedConfiguration is null)
            ApplyLocal();
    }

    private static void ApplyResolved(ResolvedRunConfiguration Configuration) =>
        Refresh(Configuration.Mode, Configuration.Layout.ReplaceGenerated);

    private static void ApplyLocal() =>
        Refresh(MapLayoutModeResolver.Resolve(
            TerminalLayoutSelection.SelectedId,
            TerminalLayoutSelection.IsOrderEnabled(FileManager.DoOrder.Value),
            FileManager.GenerativeMap.Value,
            FileManager.InfiniteMap.Value),
            FileManager.ReplaceGenerated.Value);

    private static void Refresh(MapLayoutMode Mode, bool ReplaceGenerated)
    {
        if (!FileManager.AdvertiseLayout.Value)
        {
            StopAdvertising();
            return;
        }
        // The Unity bool check also rejects a destroyed AscentUI; a stored resolved configuration
        // is then applied on the next Start instead.
        if (Current is not { } current || !current || Ascent is null)
        {
            return;
        }

        // For example Base with ReplaceGenerated false yields null and restores the original
        // label, while Base with it true yields Randomized.
        string? advertisement = Mode switch
        {
            MapLayoutMode.Ordered => "Modified",
            MapLayoutMode.Generative => "Generative",
            MapLayoutMode.Infinite => "Infinite",
            MapLayoutMode.Base when ReplaceGenerated => "Randomized",
            MapLayoutMode.Base => null,
            _ => throw new System.InvalidOperationException(
                $"Unknown map layout mode {(int)Mode}.")
        };
        if (advertisement is null)
        {
            RestoreLabel();
            return;
        }

        // Outside custom runs at ascent 0 the title comes from the third ascent entry's localized
        // title instead of the captured text.
        var title = !RunSettings.IsCustomRun && Ascents.currentAscent == 0
            ? Zorro.Core.SingletonAsset<AscentData>.Instance.ascents[2].localizedTitle
            : Ascent;
        current.text.text = string.Concat(
            title, "\n<size=75%>", advertisement, "</size>");
        LabelApplied = true;
    }

    private static void RestoreLabel()
    {
        if (!LabelApplied) return;
        if (Current != null && Ascent != null)
            Current.text.text = Ascent;
        LabelApplied = false;
    }

    private static void StopAdvertising()
    {
        // RestoreLabel runs before Current and Ascent are cleared because it needs both to write
        // the original text back.
        RestoreLabel();
        TerminalLayoutSelection.Changed -= RefreshSelection;
        Current = null;
        Ascent = null;
    }
}
