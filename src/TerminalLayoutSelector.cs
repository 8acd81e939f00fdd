/*
 * Harmony postfixes on BoardingPass attach a BoardingPassLayoutSelector when the pass initializes
 * and ask it to relayout after each ascent update. A static set tracks the controls whose
 * initialization succeeded so that Shutdown can dispose them together.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Attaches the layout selector control to the boarding pass and keeps it laid out
/// whenever the ascent changes.
/// </summary>
internal static class TerminalLayoutSelector {
    /// <summary>
    /// Holds only controls whose TryInitialize returned true; Unregister and Shutdown take them
    /// out.
    /// </summary>
    private static readonly HashSet<BoardingPassLayoutSelector> Controls = new();

    internal static void Attach(BoardingPass boardingPass) {
        if (!boardingPass) throw new System.ArgumentNullException(nameof(boardingPass));
        BoardingPassLayoutSelector? control =
            boardingPass.GetComponent<BoardingPassLayoutSelector>();
        // An existing component is reused and initialized again, so if that attempt fails the
        // finally block disposes and destroys it too.
        if (!control)
            control = boardingPass.gameObject.AddComponent<BoardingPassLayoutSelector>();
        bool initialized = false;
        try {
            initialized = control.TryInitialize(boardingPass, out string message);
            if (!initialized) {
                Plugin.JALLETIXLog.LogError(message);
                return;
            }
            Controls.Add(control);
        } finally {
            // Runs both when TryInitialize returns false and when it throws, so a half-set-up
            // component is not left on the pass; a thrown exception still propagates.
            if (!initialized) {
                Controls.Remove(control);
                control.Dispose();
                Object.Destroy(control);
            }
        }
    }

    internal static void Unregister(BoardingPassLayoutSelector control) {
        Controls.Remove(control);
    }

    internal static void Shutdown() {
        // The loop runs over a copy taken before clearing, so changes to Controls during Dispose
        // cannot break the enumeration; the Unity null check skips destroyed controls.
        List<BoardingPassLayoutSelector> controls =
            new(Controls);
        Controls.Clear();
        foreach (BoardingPassLayoutSelector control in controls)
            if (control) control.Dispose();
    }

    [HarmonyPatch(typeof(BoardingPass), "Initialize")]
    private static class InitializePatch {
        [HarmonyPostfix]
        private static void Postfix(BoardingPass __instance) =>
            TerminalLayoutSelector.Attach(__instance);
    }

    [HarmonyPatch(typeof(BoardingPass), "UpdateAscent")]
    private static class UpdateAscentPatch {
        [HarmonyPostfix]
        private static void Postfix(BoardingPass __instance) {
            BoardingPassLayoutSelector? control =
                __instance.GetComponent<BoardingPassLayoutSelector>();
            if (control) control.Relayout(__instance);
        }
    }
}
