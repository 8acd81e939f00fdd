/*
 * Adds a progress line above the game's loading-screen text while a map loads. A postfix wraps
 * LoadingScreen.LoadingRoutine so the running screen is remembered, and transpilers send the
 * checked TMP_Text.text writes in both loading animations through SetLoadingText. BeginInitial
 * builds an instance on that screen and makes it the active progress. Callers then call SetPlan,
 * bracket each unit with BeginUnit and CompleteUnit, and finish with Ready. When the wrapped
 * routine ends, or StopInitial runs, the text and its rich-text flag are put back.
 */
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using System.Diagnostics;
using TMPro;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class MapLoadingProgress
{
    /// <summary>
    /// Screen whose wrapped loading routine is running; set and cleared by ObserveScreen, read by
    /// BeginInitial.
    /// </summary>
    private static LoadingScreen CapturedScreen;
    /// <summary>
    /// The one instance SetLoadingText routes writes to; both stop paths clear it before calling
    /// Stop, so the restoring write in Stop goes straight to the text.
    /// </summary>
    private static MapLoadingProgress ActiveProgress;

    [HarmonyPatch(typeof(LoadingScreen), "LoadingRoutine")]
    private static class LoadingRoutinePatch
    {
        /// <summary>
        /// When the DisplayProgress setting is off or absent, Harmony skips this patch.
        /// </summary>
        [HarmonyPrepare] private static bool Prepare() => IsEnabled();
        [HarmonyPostfix]
        private static void Postfix(LoadingScreen __instance, ref IEnumerator __result) =>
            __result = ObserveScreen(__instance, __result);
    }

    [HarmonyPatch(typeof(LoadingScreenAnimation), "Update")]
    private static class CurvedLoadingTextPatch
    {
        [HarmonyPrepare] private static bool Prepare() => IsEnabled();
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions) =>
            ReplaceTextSetters(Instructions, 1, "LoadingScreenAnimation.Update");
    }

    [HarmonyPatch]
    private static class SimpleLoadingTextPatch
    {
        [HarmonyPrepare] private static bool Prepare() => IsEnabled();
        [HarmonyTargetMethod]
        private static MethodBase TargetMethod()
        {
            // AnimateRoutine is an iterator, so its body runs in its enumerator's MoveNext, which
            // EnumeratorMoveNext locates.
            var Routine = AccessTools.DeclaredMethod(typeof(LoadingScreenAnimationSimple), "AnimateRoutine", Type.EmptyTypes)
                ?? throw new MissingMethodException(typeof(LoadingScreenAnimationSimple).FullName, "AnimateRoutine");
            return AccessTools.EnumeratorMoveNext(Routine)
                ?? throw new MissingMethodException("LoadingScreenAnimationSimple.AnimateRoutine iterator was not found.");
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions) =>
            ReplaceTextSetters(Instructions, 4, "LoadingScreenAnimationSimple.AnimateRoutine.MoveNext");
    }

    private static IEnumerable<CodeInstruction> ReplaceTextSetters(
        IEnumerable<CodeInstruction> Instructions,
        int ExpectedCount,
        string Target)
    {
        var TextSetter = AccessTools.PropertySetter(typeof(TMP_Text), "text")
            ?? throw new MissingMethodException("TMP_Text.text setter was not found.");
        MethodInfo Interceptor = ((Action<TMP_Text, string>)SetLoadingText).Method;
        int Replacements = 0;
        foreach (var Instruction in Instructions)
        {
            // The replacement is static with parameters (TMP_Text, string), so the text object and
            // value already pushed for the setter become its two arguments and the stack is
            // unchanged.
            if (Instruction.Calls(TextSetter))
            {
                Instruction.opcode = OpCodes.Call;
                Instruction.operand = Interceptor;
                Replacements++;
            }
            yield return Instruction;
        }
        // Runs only after every instruction has been yielded; a count mismatch throws and the
        // patch fails.
        if (Replacements != ExpectedCount)
        {
            throw new InvalidOperationException(
                $"{Target} contains {Replacements} TMP_Text.text writes instead of {ExpectedCount}.");
        }
    }

    private static void SetLoadingText(TMP_Text Text, string NativeText)
    {
        var Progress = ActiveProgress;
        // With no active progress, or for any other text object, the game's value is written as
        // is.
        if (Progress is null || !ReferenceEquals(Progress.LoadingText, Text))
        {
            Text.text = NativeText;
            return;
        }
        Progress.ApplyNativeText(NativeText);
    }

    internal static MapLoadingProgress BeginInitial()
    {
        var Screen = CapturedScreen;
        // Unity's bool conversion also treats a destroyed screen as absent.
        if (!Screen) return null;
        var Native = Screen.GetComponent<LoadingScreenAnimation>();
        // Prefers the full animation's text and falls back to the simple animation's text.
        TMP_Text Text = Native ? Native.loadingText : Screen.GetComponent<LoadingScreenAnimationSimple>()?.loading;
        if (!Text) return null;
        var Progress = new MapLoadingProgress(Screen, Text);
        // Activated before being published, so if Activate throws, the text is already restored
        // and ActiveProgress is left unchanged.
        Progress.Activate();
        ActiveProgress = Progress;
        return Progress;
    }

    internal static void StopInitial()
    {
        var Progress = ActiveProgress;
        ActiveProgress = null;
        Progress?.Stop();
    }

    private static bool IsEnabled() => FileManager.DisplayProgress?.Value ?? false;

    private static IEnumerator ObserveScreen(LoadingScreen Screen, IEnumerator Original)
    {
        // An iterator body is lazy, so the screen is captured on the wrapper's first MoveNext, not
        // when the postfix returns.
        CapturedScreen = Screen;
        ExceptionDispatchInfo LoadingFailure = null;
        ExceptionDispatchInfo CleanupFailure = null;
        try
        {
            while (true)
            {
                object Current = null;
                bool Continue;
                // C# forbids yield inside a try that has a catch, so each step runs in its own try
                // and the result is yielded outside it.
                try
                {
                    Continue = Original.MoveNext();
                    if (Continue) Current = Original.Current;
                }
                catch (Exception Failure)
                {
                    Continue = false;
                    // The failure is kept, not thrown, so cleanup runs first and the later rethrow
                    // keeps the original stack trace.
                    LoadingFailure = ExceptionDispatchInfo.Capture(Failure);
                }
                if (!Continue) break;
                yield return Current;
            }
        }
        finally
        {
            // Disposing runs the original routine's finally blocks, also when the wrapper is
            // disposed before finishing.
            try { (Original as IDisposable)?.Dispose(); }
            catch (Exception Failure) { CleanupFailure = ExceptionDispatchInfo.Capture(Failure); }
            finally
            {
                // Cleared only if no newer routine has replaced it.
                if (ReferenceEquals(CapturedScreen, Screen)) CapturedScreen = null;
                var Progress = ActiveProgress;
                // Only progress bound to this screen is stopped; one started on another screen is
                // left running.
                if (Progress is not null && ReferenceEquals(Progress.Screen, Screen))
                {
                    ActiveProgress = null;
                    try { Progress.Stop(); }
                    catch (Exception Failure)
                    {
                        CleanupFailure = CleanupFailure is null
                            ? ExceptionDispatchInfo.Capture(Failure)
                            : ExceptionDispatchInfo.Capture(new AggregateException(
                                "PEAK iterator and progress cleanup both failed.", CleanupFailure.SourceException, Failure));
                    }
                }
            }
            // A cleanup failure is thrown from finally; if loading also failed, both are combined
            // so neither is lost.
            if (CleanupFailure is not null)
            {
                if (LoadingFailure is not null)
                {
                    throw new AggregateException(
                        "PEAK loading and its cleanup both failed.", LoadingFailure.SourceException, CleanupFailure.SourceException);
                }
                CleanupFailure.Throw();
            }
        }
        // Reached only after a normal exit from the loop.
        LoadingFailure?.Throw();
    }

    private readonly LoadingScreen Screen;
    private readonly TMP_Text LoadingText;
    private readonly bool OriginalRichText;
    /// <summary>
    /// Stopwatch.Frequency is ticks per second, so progress redraws at most once a second.
    /// </summary>
    private readonly long RenderIntervalTicks = Stopwatch.Frequency;
    private string RawLoadingText;
    private string ProgressMarkup = string.Empty;
    private string Activity = "Preparing map";
    private int TotalUnits;
    private int CompletedUnits;
    private long CompletedTicks;
    /// <summary>
    /// Null whenever no unit is open.
    /// </summary>
    private long? CurrentUnitStartedAt;
    private long NextProgressRenderAt;
    private bool ReadyState;

    private MapLoadingProgress(LoadingScreen Screen, TMP_Text LoadingText)
    {
        this.Screen = Screen;
        this.LoadingText = LoadingText;
        OriginalRichText = LoadingText.richText;
        RawLoadingText = LoadingText.text;
    }

    internal void SetActivity(string Activity) => this.Activity = Activity;

    internal void SetPlan(int PlacementCount, int InitialGenerationOccurrences)
    {
        if (TotalUnits != 0) throw new InvalidOperationException("Loading progress already has a unit plan.");
        // Four units are added to the two counts; for example, 10 placements and 3 occurrences
        // give 17.
        TotalUnits = PlacementCount + InitialGenerationOccurrences + 4;
    }

    internal void BeginUnit(string Activity)
    {
        if (CurrentUnitStartedAt is not null) throw new InvalidOperationException("A loading progress unit is already active.");
        // Without a plan TotalUnits is 0, so this also rejects units before SetPlan.
        if (CompletedUnits >= TotalUnits) throw new InvalidOperationException("Loading progress cannot exceed its planned unit count.");
        this.Activity = Activity;
        CurrentUnitStartedAt = Stopwatch.GetTimestamp();
    }

    internal void CompleteUnit()
    {
        if (CurrentUnitStartedAt is not long StartedAt) throw new InvalidOperationException("Loading progress has no active unit to complete.");
        // Only time inside units is summed, so gaps between units do not raise the average.
        CompletedTicks += Stopwatch.GetTimestamp() - StartedAt;
        CompletedUnits++;
        CurrentUnitStartedAt = null;
    }

    internal void Ready()
    {
        if (TotalUnits == 0) throw new InvalidOperationException("Loading progress has no unit plan.");
        if (CurrentUnitStartedAt is not null || CompletedUnits != TotalUnits)
        {
            throw new InvalidOperationException(
                $"Loading progress completed {CompletedUnits} of {TotalUnits} planned units.");
        }
        // ReadyState stops RefreshProgress, so later native writes keep the Ready line.
        ReadyState = true;
        ProgressMarkup = "<size=75%><color=#59FF73>Ready</color></size>\n";
        ApplyCombinedText();
    }

    internal void Stop()
    {
        // Skips a text object that Unity has destroyed.
        if (!LoadingText) return;
        LoadingText.richText = OriginalRichText;
        LoadingText.text = RawLoadingText;
    }

    private void Activate()
    {
        try
        {
            LoadingText.richText = true;
            // Force skips the throttle so the first line appears at once.
            RefreshProgress(Stopwatch.GetTimestamp(), true);
            ApplyCombinedText();
        }
        catch
        {
            LoadingText.richText = OriginalRichText;
            LoadingText.text = RawLoadingText;
            throw;
        }
    }

    private void ApplyNativeText(string NativeText)
    {
        bool RawTextChanged = !string.Equals(RawLoadingText, NativeText, StringComparison.Ordinal);
        if (RawTextChanged) RawLoadingText = NativeText;
        bool ProgressChanged = RefreshProgress(Stopwatch.GetTimestamp(), false);
        // The text is rewritten only on change, not on every animation write.
        if (RawTextChanged || ProgressChanged) ApplyCombinedText();
    }

    private void ApplyCombinedText() => LoadingText.text = ProgressMarkup + RawLoadingText;

    private bool RefreshProgress(long Now, bool Force)
    {
        if (ReadyState || (!Force && Now < NextProgressRenderAt)) return false;
        NextProgressRenderAt = Now + RenderIntervalTicks;
        // Colour blends from cyan toward green with completion; 5 of 20 units gives 0.25 of the
        // way.
        float Completion = TotalUnits == 0 ? 0f : Mathf.Clamp01((float)CompletedUnits / TotalUnits);
        string ProgressColor = ColorUtility.ToHtmlStringRGB(
            Color.Lerp(new Color(0.25f, 0.8f, 1f), new Color(0.35f, 1f, 0.45f), Completion));
        string NewProgressMarkup =
            $"<size=75%><color=#{ProgressColor}>{Activity}  {EstimateRemaining()}</color></size>\n";
        if (string.Equals(ProgressMarkup, NewProgressMarkup, StringComparison.Ordinal)) return false;
        ProgressMarkup = NewProgressMarkup;
        return true;
    }

    private string EstimateRemaining()
    {
        if (TotalUnits == 0 || CompletedUnits == 0) return "Estimating remaining time";
        // Example: 3 units took 6 s, so the average is 2 s; with 10 planned, 7 remain, and if the
        // current unit is 0.5 s in, the estimate is 1.5 + 2 × 6 = 13.5 s, shown as 14s.
        long AverageUnitTicks = CompletedTicks / CompletedUnits;
        int RemainingUnits = Math.Max(0, TotalUnits - CompletedUnits);
        long RemainingTicks = AverageUnitTicks * RemainingUnits;
        if (CurrentUnitStartedAt is long StartedAt && RemainingUnits > 0)
        {
            long ElapsedCurrentTicks = Stopwatch.GetTimestamp() - StartedAt;
            RemainingTicks = Math.Max(0L, AverageUnitTicks - ElapsedCurrentTicks)
                + AverageUnitTicks * Math.Max(0, RemainingUnits - 1);
        }
        // Never shows below one second; 125 s reads "About 2m 5s remaining".
        int RemainingSeconds = Math.Max(1, (int)Math.Ceiling(RemainingTicks / (double)Stopwatch.Frequency));
        return RemainingSeconds < 60
            ? $"About {RemainingSeconds}s remaining"
            : $"About {RemainingSeconds / 60}m {RemainingSeconds % 60}s remaining";
    }
}
