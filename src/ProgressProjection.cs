/*
 * Replaces the game's mountain progress points with a projected set built from the published map
 * layout: one point per map slot, plus an extra summit point right after the slot that carries the
 * Peak attachment. Harmony patches send the native handler's initialization, reach checks, biome
 * achievement tests, skip marking, rich presence, hero titles, peak tests and helicopter gate into
 * this projection while the map is active, and leave native behavior in place otherwise. The
 * current run's ProgressState keeps the native handler's original points and counters so that
 * RestoreProgress can write them back. Each transpiler must match its expected call sites exactly
 * and throws on a missing or repeated match, so a changed game method fails when patched.
 * ExpandedProgressIndex and ExpandedNavigationProgressIndex turn slot indices and segment roles
 * into projected point indices through PointIndices.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class ProgressProjection
{
    /// <summary>Releases only immutable progress-template state at run reset.</summary>
    internal void Release() => State.Clear();

    /// <summary>
    /// Segment value that ExpandedNavigationProgressIndex maps to
    /// ExpandedProgressIndex(Map.Slots.Length), which is the last projected point.
    /// </summary>
    private const Segment TerminalRole = (Segment)6;

    /// <summary>
    /// Resolved once when the type initializes. A missing SpawnDeadAtBaseCamp(bool) throws from the
    /// type initializer instead of producing a patch with no target.
    /// </summary>
    private static readonly MethodInfo CharacterSpawnProgressMoveNext = MapTransitionAdapter.BindIterator(
        AccessTools.DeclaredMethod(
            typeof(CharacterSpawner),
            "SpawnDeadAtBaseCamp",
            [typeof(bool)]) ?? throw new MissingMethodException(
            typeof(CharacterSpawner).FullName,
            "SpawnDeadAtBaseCamp"),
        typeof(CharacterSpawner),
        out _);
    /// <summary>
    /// Shared by the JumpToSegment and TriggerReached transpilers to find the native rich-presence
    /// call they swap out.
    /// </summary>
    private static readonly MethodInfo SetRichPresenceMethod = AccessTools.DeclaredMethod(
        typeof(MountainProgressHandler),
        "SetRichPresence",
        [typeof(MountainProgressHandler.ProgressPoint)]) ?? throw new MissingMethodException(
            typeof(MountainProgressHandler).FullName,
            "SetRichPresence");

    /// <summary>
    /// Static patches reach the current run's state through this. It dereferences Map.CurrentRun,
    /// so InitializeProgress tests CurrentRun for null before touching it, and most patches test
    /// Map.Active first.
    /// </summary>
    private static ProgressState Progress => Map.CurrentRun.Progress.State;

    internal ProgressState State { get; } = new();

    /// <summary>
    /// Owner, Templates, Skipped, Max and WasInitialized hold what was captured from the native
    /// handler, and RestoreProgress writes them back. Root, Slots, Titles, Peak and PointIndices
    /// describe the projection built over it.
    /// </summary>
    internal sealed class ProgressState
    {
        internal MountainProgressHandler Owner;
        internal MountainProgressHandler.ProgressPoint[] Templates =
            Array.Empty<MountainProgressHandler.ProgressPoint>();
        /// <summary>
        /// Stays null until a capture happens. RestoreProgress substitutes an empty list in that
        /// case.
        /// </summary>
        internal List<Biome.BiomeType> Skipped;
        internal int Max = 0;
        internal bool WasInitialized = false;
        internal GameObject Root;
        /// <summary>
        /// Maps each projected point to the map slot index it came from. The summit point maps to
        /// the same slot as the point of its host slot.
        /// </summary>
        internal readonly Dictionary<MountainProgressHandler.ProgressPoint, int> Slots = new();
        /// <summary>
        /// Only points with an authored display title appear here. The localizedTitle postfix reads
        /// it.
        /// </summary>
        internal readonly Dictionary<MountainProgressHandler.ProgressPoint, string> Titles = new();
        internal PeakProgress Peak;
        /// <summary>
        /// Entry i is the projected point index of slot i, and a Peak-attached slot shifts every
        /// later slot by one. Example: four slots with the Peak on slot 1 give [0, 1, 3, 4].
        /// </summary>
        internal int[] PointIndices = Array.Empty<int>();

        /// <summary>
        /// Resets every field to the same values it has at construction.
        /// </summary>
        internal void Clear()
        {
            Owner = null;
            Templates = Array.Empty<MountainProgressHandler.ProgressPoint>();
            Skipped = null;
            Max = 0;
            WasInitialized = false;
            Root = null;
            Slots.Clear();
            Titles.Clear();
            Peak = null;
            PointIndices = Array.Empty<int>();
        }
    }

    /// <summary>
    /// Records the summit point, the slot that hosts it and the forward direction used by the
    /// crossing tests in CheckReached and IsAtPeak.
    /// </summary>
    internal sealed class PeakProgress
    {
        internal PeakProgress(
            MountainProgressHandler.ProgressPoint Point,
            int SlotIndex,
            Vector3 Forward)
        {
            this.Point = Point;
            this.SlotIndex = SlotIndex;
            this.Forward = Forward;
        }

        internal MountainProgressHandler.ProgressPoint Point { get; }
        internal int SlotIndex { get; }
        internal Vector3 Forward { get; }
    }

    [HarmonyPatch]
    private static class TransitionProgressPatch
    {
        private static MethodBase TargetMethod()
        {
            return MapTransitionAdapter.Instance.TransitionTitleMoveNext;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            // Inserts a call to ExpandedProgressIndex directly before the single
            // SetSegmentComplete call. That call consumes the int on top of the stack and pushes
            // the projected point index in its place.
            var instructions = new List<CodeInstruction>(Instructions);
            var expandedIndex = ((Func<int, int>)ExpandedProgressIndex).Method;
            var changed = false;
            for (var index = 0; index < instructions.Count; index++)
            {
                if (!instructions[index].Calls(MapTransitionAdapter.Instance.SetSegmentComplete)) continue;
                // Only one completion call is allowed. A second match throws instead of converting
                // the index twice.
                if (changed)
                    throw new AmbiguousMatchException(
                        "MapHandler.GoToSegment's progress completion was ambiguous.");
                // The post-increment moves index onto the original call, which now sits one slot
                // later. Without it the loop would meet the same call again and throw the
                // ambiguity error.
                instructions.Insert(index++, new CodeInstruction(OpCodes.Call, expandedIndex));
                changed = true;
            }

            // Zero matches also throws, so a changed GoToSegment fails while patching instead of
            // completing the wrong point.
            if (!changed)
                throw new MissingMethodException(
                    "MapHandler.GoToSegment's progress completion was not found.");
            return instructions;
        }
    }

    [HarmonyPatch]
    private static class CharacterSpawnProgressPatch
    {
        private static MethodBase TargetMethod()
        {
            return CharacterSpawnProgressMoveNext;
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions)
        {
            // The base-camp query is rewritten first. The loop below then looks for the "constant
            // 1, sub" pair and the JumpToProgressSegment call in the already rewritten list.
            var instructions = new List<CodeInstruction>(Instructions);
            NavigationRoles.ReplaceBaseCampSegmentQuery(
                instructions,
                "CharacterSpawner dead-base-camp iterator");
            var previous = ((Func<Segment, Segment>)NavigationRoles.Previous).Method;
            var expandedIndex = ((Func<int, int>)ExpandedNavigationProgressIndex).Method;
            var replacedIndex = false;
            var replacedPrevious = false;

            for (var index = 0; index < instructions.Count; index++)
            {
                // An "ldc 1; sub" pair (a segment minus one) is collapsed into a single call to
                // NavigationRoles.Previous. The ldc becomes the call and the sub is removed after
                // its labels and exception blocks are moved onto the call, so branches that
                // targeted the sub still land. index-- keeps the loop position after RemoveAt.
                if (instructions[index].opcode == OpCodes.Sub && index >= 2 &&
                    MapTransitionAdapter.LoadsInt(instructions[index - 1], 1))
                {
                    if (replacedPrevious) throw new AmbiguousMatchException(
                        "CharacterSpawner's reconnect previous slot was ambiguous.");
                    instructions[index - 1].opcode = OpCodes.Call;
                    instructions[index - 1].operand = previous;
                    instructions[index - 1].labels.AddRange(instructions[index].labels);
                    instructions[index].labels.Clear();
                    instructions[index - 1].blocks.AddRange(instructions[index].blocks);
                    instructions[index].blocks.Clear();
                    instructions.RemoveAt(index--);
                    replacedPrevious = true;
                }
                else if (replacedPrevious && instructions[index].Calls(MapTransitionAdapter.Instance.JumpToProgressSegment))
                {
                    if (replacedIndex || index == 0 || instructions[index - 1].opcode != OpCodes.Ldc_R4)
                        throw new AmbiguousMatchException(
                            "CharacterSpawner's reconnect progress index was ambiguous.");
                    instructions.Insert(index - 1, new CodeInstruction(OpCodes.Call, expandedIndex));
                    index++;
                    replacedIndex = true;
                }
            }

            // Both rewrites must have happened exactly once, or patching fails.
            if (!replacedIndex || !replacedPrevious)
                throw new MissingMethodException(
                    "CharacterSpawner's reconnect progress adapters were not found.");
            return instructions;
        }
    }

    [HarmonyPatch(typeof(MapHandler), "LastSeenCampfireIsSafe", MethodType.Getter)]
    private static class CampfireSafetyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            // Returning true lets the native getter run outside an active map. Otherwise the
            // result is replaced and the original getter is skipped.
            if (!Map.Active) return true;
            __result = LastSeenCampfireIsSafe();
            return false;
        }
    }

    [HarmonyPatch(typeof(MapHandler), "PreviousSegmentIsStillBaseCamp", MethodType.Getter)]
    private static class PreviousBaseCampPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(ref bool __result)
        {
            // Same split as the campfire getter: native outside an active map, projected logic
            // inside it.
            if (!Map.Active) return true;
            __result = PreviousSegmentIsStillBaseCamp();
            return false;
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler.ProgressPoint), "localizedTitle", MethodType.Getter)]
    private static class ProgressTitlePatch
    {
        [HarmonyPostfix]
        private static void Postfix(MountainProgressHandler.ProgressPoint __instance, ref string __result)
        {
            // Only points with a recorded display title are overridden. Every other title keeps
            // the native result.
            if (Map.Active && Progress.Titles.TryGetValue(__instance, out var title))
                __result = title;
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "InitProgressPoints")]
    private static class ProgressPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MountainProgressHandler __instance)
        {
            // InitializeProgress returns false when it has installed or kept a projection, which
            // skips the native InitProgressPoints.
            return InitializeProgress(__instance);
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "CheckAreaAchievement")]
    private static class ProgressAchievementPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            // Each load of ProgressPoint.biome is handled in one of two ways. If it feeds
            // List.Contains, the load becomes a nop, leaving the point on the stack, and Contains
            // becomes SkippedBiomesContain(list, point). If it is compared with one of four int
            // constants by an equality branch, the load becomes a nop and
            // ProgressBiomeMatches(point, constant) is inserted before the branch. Any other use
            // of the field throws.
            var instructions = new List<CodeInstruction>(Instructions);
            var field = AccessTools.DeclaredField(typeof(MountainProgressHandler.ProgressPoint), "biome")
                        ?? throw new MissingFieldException(typeof(MountainProgressHandler.ProgressPoint).FullName, "biome");
            var oldContains = AccessTools.DeclaredMethod(typeof(List<Biome.BiomeType>), "Contains", [typeof(Biome.BiomeType)])
                              ?? throw new MissingMethodException(typeof(List<Biome.BiomeType>).FullName, "Contains");
            var newEquals = ((Func<MountainProgressHandler.ProgressPoint, Biome.BiomeType, bool>)ProgressBiomeMatches).Method;
            var newContains = ((Func<List<Biome.BiomeType>, MountainProgressHandler.ProgressPoint, bool>)SkippedBiomesContain).Method;
            var biomes = 0;
            var skipped = 0;

            for (var index = 0; index < instructions.Count; index++)
            {
                if (!instructions[index].LoadsField(field)) continue;
                if (index + 1 < instructions.Count && instructions[index + 1].Calls(oldContains))
                {
                    // The instruction is turned into a nop rather than removed, so any labels it
                    // carries keep a target.
                    instructions[index].opcode = OpCodes.Nop;
                    instructions[index].operand = null;
                    instructions[index + 1].opcode = OpCodes.Call;
                    instructions[index + 1].operand = newContains;
                    skipped++;
                    index++;
                    continue;
                }

                if (index + 2 >= instructions.Count ||
                    (!MapTransitionAdapter.LoadsInt(instructions[index + 1], 6) &&
                     !MapTransitionAdapter.LoadsInt(instructions[index + 1], 2) &&
                     !MapTransitionAdapter.LoadsInt(instructions[index + 1], 7) &&
                     !MapTransitionAdapter.LoadsInt(instructions[index + 1], 5)) ||
                    (!MapTransitionAdapter.IsEqualBranch(instructions[index + 2].opcode) &&
                     !MapTransitionAdapter.IsNotEqualBranch(instructions[index + 2].opcode)))
                    throw new MissingMethodException(
                        "MountainProgressHandler.CheckAreaAchievement has an unknown biome consumer.");
                instructions[index].opcode = OpCodes.Nop;
                instructions[index].operand = null;
                var consumer = instructions[index + 2];
                // The consumer reference is taken before the insert, so after it, it still names
                // the branch, now at index + 3. The call leaves a bool, so beq becomes brtrue and
                // bne becomes brfalse, keeping the short or long form. index += 2 plus the loop
                // increment resumes at the branch.
                instructions.Insert(index + 2, new CodeInstruction(OpCodes.Call, newEquals));
                if (MapTransitionAdapter.IsEqualBranch(consumer.opcode))
                    consumer.opcode = consumer.opcode == OpCodes.Beq_S ? OpCodes.Brtrue_S : OpCodes.Brtrue;
                else
                    consumer.opcode = consumer.opcode == OpCodes.Bne_Un_S ? OpCodes.Brfalse_S : OpCodes.Brfalse;
                biomes++;
                index += 2;
            }

            // Exactly four comparisons and one skipped-biome lookup must be converted. Any other
            // count means the method changed, and patching fails.
            if (biomes != 4 || skipped != 1) throw new MissingMethodException(
                $"MountainProgressHandler.CheckAreaAchievement projected {biomes} biome comparisons " +
                $"and {skipped} skipped-biome lookups; expected 4 and 1.");
            return instructions;
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "JumpToSegment")]
    private static class ProgressSkipPatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            // Two rewrites happen here. The SetRichPresence call becomes SetProgressRichPresence
            // with the same stack shape. The "ldfld biome; call MarkBiomeSkipped" pair becomes a
            // nop followed by MarkProgressBiomeSkipped(point). The loop starts at 1 because it
            // inspects the previous instruction.
            var instructions = new List<CodeInstruction>(Instructions);
            var pointBiome = AccessTools.DeclaredField(typeof(MountainProgressHandler.ProgressPoint), "biome")
                             ?? throw new MissingFieldException(typeof(MountainProgressHandler.ProgressPoint).FullName, "biome");
            var markBiomeSkipped = AccessTools.DeclaredMethod(
                typeof(MountainProgressHandler),
                "MarkBiomeSkipped",
                [typeof(Biome.BiomeType)]) ?? throw new MissingMethodException(
                    typeof(MountainProgressHandler).FullName,
                    "MarkBiomeSkipped");
            var markPointBiomeSkipped = ((Action<MountainProgressHandler.ProgressPoint>)MarkProgressBiomeSkipped).Method;
            var setProgressRichPresence = ((Action<MountainProgressHandler.ProgressPoint>)SetProgressRichPresence).Method;
            var replacedBiome = false;
            var replacedPresence = false;

            for (var index = 1; index < instructions.Count; index++)
            {
                if (instructions[index].Calls(SetRichPresenceMethod))
                {
                    if (replacedPresence) throw new AmbiguousMatchException(
                        "MountainProgressHandler.JumpToSegment rich-presence call was ambiguous.");
                    instructions[index].opcode = OpCodes.Call;
                    instructions[index].operand = setProgressRichPresence;
                    replacedPresence = true;
                }
                else if (instructions[index - 1].LoadsField(pointBiome) && instructions[index].Calls(markBiomeSkipped))
                {
                    if (replacedBiome)
                        throw new AmbiguousMatchException(
                            "MountainProgressHandler.JumpToSegment biome skip was ambiguous.");
                    instructions[index - 1].opcode = OpCodes.Nop;
                    instructions[index - 1].operand = null;
                    instructions[index].opcode = OpCodes.Call;
                    instructions[index].operand = markPointBiomeSkipped;
                    replacedBiome = true;
                }
            }

            // Each rewrite must occur exactly once, or patching fails.
            if (!replacedBiome || !replacedPresence)
                throw new MissingMethodException(
                    "MountainProgressHandler.JumpToSegment biome skip or rich-presence call was not found.");
            return instructions;
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "CheckReached")]
    private static class ProgressOrderPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MountainProgressHandler.ProgressPoint __0, ref bool __result)
        {
            // Points outside the projection fall back to the native check. A projected point
            // counts as reached when its slot is at or before the current map index, the local
            // character exists and is alive, and the character's center lies on the forward side
            // of the point. Example: point at the origin, forward (0, 0, 1); a center at (0, 0, 2)
            // gives dot 2, so the point is reached, while (0, 0, -1) is not.
            if (!Map.Active || !Progress.Slots.TryGetValue(__0, out var pointIndex)) return true;
            var slot = Map.Slots[pointIndex];
            // The summit uses the Peak exit direction. Every other point uses its slot's
            // PlacedProgressionAxis.
            var forward = Progress.Peak is PeakProgress peak && ReferenceEquals(__0, peak.Point)
                ? peak.Forward
                : slot.PlacedProgressionAxis;
            var character = Character.localCharacter;
            __result = pointIndex <= Map.Index && character && !character.data.dead &&
                       __0.transform && Vector3.Dot(character.Center - __0.transform.position, forward) > 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "TriggerReached",
        [typeof(MountainProgressHandler.ProgressPoint), typeof(bool)])]
    private static class ProgressHeroTitlePatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // The SetHeroTitle call becomes the static SetProgressHeroTitle, whose first parameter
            // receives the GUIManager that the instance call already has on the stack. Argument 1
            // is pushed just before the call as the trailing ProgressPoint parameter.
            var heroTitle = AccessTools.DeclaredMethod(
                typeof(GUIManager),
                "SetHeroTitle",
                [typeof(string), typeof(AudioClip), typeof(bool)]) ?? throw new MissingMethodException(
                    typeof(GUIManager).FullName,
                    "SetHeroTitle");
            var replacement = ((Action<GUIManager, string, AudioClip, bool, MountainProgressHandler.ProgressPoint>)
                SetProgressHeroTitle).Method;
            var richPresence = ((Action<MountainProgressHandler.ProgressPoint>)SetProgressRichPresence).Method;
            var replacedHeroTitle = false;
            var replacedPresence = false;
            foreach (var instruction in instructions)
            {
                if (instruction.Calls(heroTitle))
                {
                    if (replacedHeroTitle)
                        throw new AmbiguousMatchException(
                            "MountainProgressHandler.TriggerReached's hero-title call is ambiguous.");
                    // A label or exception block on the call would let a branch jump past the
                    // inserted argument load, so it throws instead.
                    if (instruction.labels.Count != 0 || instruction.blocks.Count != 0)
                        throw new InvalidOperationException(
                            "MountainProgressHandler.TriggerReached's hero-title call control flow changed.");
                    yield return new CodeInstruction(OpCodes.Ldarg_1);
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = replacement;
                    replacedHeroTitle = true;
                }
                else if (instruction.Calls(SetRichPresenceMethod))
                {
                    if (replacedPresence) throw new AmbiguousMatchException(
                        "MountainProgressHandler.TriggerReached's rich-presence call is ambiguous.");
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = richPresence;
                    replacedPresence = true;
                }

                yield return instruction;
            }

            // This check runs only when the rewritten sequence has been enumerated to its end.
            if (!replacedHeroTitle || !replacedPresence)
                throw new MissingMethodException(
                    "MountainProgressHandler.TriggerReached's hero-title or rich-presence call was not found.");
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "CheckProgress")]
    private static class ProgressCompletionPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            // The finish request needs four things: the terminal configuration is winnable, no
            // flare spawn is required, the summit point has been reached at the current index, and
            // that index is the run's terminal.
            if (!Map.Active)
                return;

            var currentProgressIndex = Map.Index;
            var winnable = Map.CurrentRun.Configuration.Terminal.Winnable;
            if (winnable &&
                !Ascents.shouldSpawnFlare &&
                PeakProgressReached(currentProgressIndex) &&
                ReleasedSlotRetirement.IsRunTerminal(currentProgressIndex))
                LazySlotGenerator.RequestFinishRun();
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "DisplaySegmentTitleAfterDelay")]
    private static class ProgressTitleIndexPatch
    {
        [HarmonyPrefix]
        private static void Prefix(ref int __0)
        {
            // This runs even when the map is inactive. Without a published layout the conversion
            // returns its input unchanged.
            __0 = ExpandedNavigationProgressIndex(__0);
        }
    }

    [HarmonyPatch(typeof(Flare), "TriggerHelicopter")]
    private static class HelicopterPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Outside an active map the native helicopter trigger always runs. Inside it, the
            // trigger runs only if BlocksPeakHelicopter allows it.
            return !Map.Active || !BlocksPeakHelicopter(Ascents.shouldRequireNadir);
        }
    }

    [HarmonyPatch(typeof(MountainProgressHandler), "IsAtPeak", [typeof(Vector3)])]
    private static class PeakPositionPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Vector3 __0, ref bool __result)
        {
            if (!Map.Active) return true;
            var progressPeak = Progress.Peak;
            // True only while the current map index is the summit's slot and the position lies
            // past the summit point along the Peak forward direction. Without a projected summit
            // it is always false.
            __result = progressPeak is not null && Map.Index == progressPeak.SlotIndex &&
                       Vector3.Dot(__0 - progressPeak.Point.transform.position, progressPeak.Forward) > 0f;
            return false;
        }
    }

    [HarmonyPatch(typeof(Flare), "Update")]
    private static class FlareUpdatePatch
    {
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Each instruction is yielded first. After the shouldRequireNadir getter, a call to
            // BlocksPeakHelicopter is inserted, which consumes the native bool and pushes the
            // combined blocking decision.
            var requireNadir = AccessTools.PropertyGetter(typeof(Ascents), nameof(Ascents.shouldRequireNadir))
                               ?? throw new MissingMethodException(
                                   typeof(Ascents).FullName,
                                   nameof(Ascents.shouldRequireNadir));
            var replacement = ((Func<bool, bool>)BlocksPeakHelicopter).Method;
            var replaced = false;
            foreach (var instruction in instructions)
            {
                yield return instruction;
                if (!instruction.Calls(requireNadir))
                    continue;

                if (replaced)
                    throw new AmbiguousMatchException("Flare's Nadir requirement is ambiguous.");
                yield return new CodeInstruction(OpCodes.Call, replacement);
                replaced = true;
            }

            if (!replaced)
                throw new MissingMethodException("Flare's Nadir requirement was not found.");
        }
    }

    /// <summary>
    /// Returns whether the native InitProgressPoints should run. With no run, it returns true.
    /// Before a layout is published it only captures templates. Otherwise it keeps an existing
    /// matching projection or rebuilds one from the slots.
    /// </summary>
    internal static bool InitializeProgress(MountainProgressHandler Handler)
    {
        if (Map.CurrentRun is null) return true;
        if (!Map.HasPublishedLayout)
        {
            CaptureProgressTemplates(Handler);
            return true;
        }

        var expectedLength = Map.Slots.Length;
        var pointIndices = new int[Map.Slots.Length];
        var nextIndex = 0;
        // Each slot gets the next index, and a Peak-attached slot reserves one more for its
        // summit. Example: three slots with the Peak on slot 1 give [0, 1, 3] and an expected
        // length of 4.
        for (var i = 0; i < Map.Slots.Length; i++)
        {
            pointIndices[i] = nextIndex++;
            if (!Map.Slots[i].PeakAttachment) continue;
            expectedLength++;
            nextIndex++;
        }
        var sameMap = Progress.PointIndices.Length == pointIndices.Length;
        for (var i = 0; sameMap && i < pointIndices.Length; i++)
            sameMap = Progress.PointIndices[i] == pointIndices[i];
        // Unity's bool conversion treats a destroyed root as missing, which forces a rebuild. The
        // projection is kept only when handler, root, point count and index map all match.
        if (Progress.Owner == Handler && Progress.Root && Handler.progressPoints.Length == expectedLength && sameMap)
            return false;
        // Templates are captured again for a new handler, or when none are held. A handler with no
        // points cannot supply templates, so the projection is dropped and the native
        // initialization runs.
        if (Progress.Owner != Handler || Progress.Templates.Length == 0)
        {
            if (!CaptureProgressTemplates(Handler))
            {
                Progress.Slots.Clear();
                Progress.Peak = null;
                Progress.Titles.Clear();
                Progress.PointIndices = [];
                return true;
            }
        }
        // DestroyImmediate removes the previous point objects before new ones are parented under
        // the handler.
        if (Progress.Root) UnityEngine.Object.DestroyImmediate(Progress.Root);
        Progress.Slots.Clear();
        Progress.Peak = null;
        Progress.Titles.Clear();
        Progress.PointIndices = pointIndices;

        Progress.Root = new GameObject("JALLETIX_ProgressPoints");
        Progress.Root.transform.SetParent(Handler.transform, false);
        var projected = new MountainProgressHandler.ProgressPoint[expectedLength];
        var nextPoint = 0;
        for (var i = 0; i < Map.Slots.Length; i++)
        {
            var source = Map.Slots[i].Source;
            MountainProgressHandler.ProgressPoint template;
            Biome.BiomeType biome;
            bool useLayoutRotation;
            string title;
            ACHIEVEMENTTYPE achievement;
            // Each source kind supplies the template, biome, whether to use the layout placement,
            // the title and the achievement. Any other source type throws.
            if (source is CustomLayoutSegmentSource custom)
            {
                template = custom.Registration.ProgressPoint;
                biome = LayoutSegmentBehavior.CarrierBiome(custom);
                useLayoutRotation = true;
                title = template.title;
                achievement = template.achievement;
            }
            else if (source is NativeOrdinarySegmentSource native)
            {
                template = native.NativeProgressPoint;
                biome = native.NativeBiome;
                useLayoutRotation = false;
                title = template.title;
                achievement = template.achievement;
            }
            else if (source is PeakAttachmentSource attachment)
            {
                template = attachment.NativeProgressPoint;
                biome = attachment.NativeBiome;
                useLayoutRotation = false;
                title = template.title;
                achievement = template.achievement;
            }
            else if (source is NadirLayoutSegmentSource nadir)
            {
                // The physical Nadir slot has no MountainProgressHandler point.
                // Project it from the final point so visited-biome achievements
                // still see the configured NADIR carrier.
                template = Progress.Templates[^1];
                biome = nadir.NativeBiome;
                useLayoutRotation = true;
                title = nadir.HeroTitle.textIndex;
                achievement = 0;
            }
            else
            {
                throw new InvalidOperationException(
                    $"Layout segment source type '{source.GetType().FullName}' is outside the closed source model.");
            }
            // Layout-placed sources use the slot's placed entry. Other sources map the template's
            // world position through the slot frame, falling back to the segment parent's position
            // when the template has no transform.
            var position = useLayoutRotation
                ? Map.Slots[i].PlacedEntry
                : template.transform
                    ? Map.Slots[i].Frame.Point(template.transform.position)
                    : Map.Slots[i].Segment.segmentParent.transform.position;
            var point = CreateProgressPoint(
                template,
                title,
                biome,
                achievement,
                position,
                nextPoint);
            projected[nextPoint++] = point;
            Progress.Slots.Add(point, i);
            // An authored catalog entry can override the title through Titles and pick an enter
            // sound by slot index. Example: with three sounds, slot 7 takes sound 7 % 3 = 1.
            if (BiomeAuthoringCatalog.TryGet(source.Id, out var authoring))
            {
                if (authoring.DisplayTitle.Length != 0)
                    Progress.Titles.Add(point, authoring.DisplayTitle);
                if (authoring.EnterSounds.Count != 0)
                    point.clip = authoring.EnterSounds[i % authoring.EnterSounds.Count];
            }

            // The summit point is placed directly after its host slot's point, which matches the
            // extra index reserved in pointIndices. A second Peak-attached slot throws.
            if (!Map.Slots[i].PeakAttachment) continue;
            if (Progress.Peak is not null)
                throw new InvalidOperationException(
                    "The published layout contains more than one Peak progress point.");
            var peakSource = Map.Slots[i].PeakSource ?? throw new InvalidOperationException(
                $"Segment '{source.Id}' lost its Peak attachment source.");
            if (peakSource?.NativeProgressPoint is null)
                throw new InvalidOperationException("PEAK's native summit progress template is unavailable.");
            var summitTemplate = peakSource.NativeProgressPoint;
            var peakExit = PlacementPlan.PlacedPeakExitPose(Map.Slots[i]);
            // PEAK's IsAtPeak and summit title are positional elements of
            // MountainProgressHandler rather than optional behavior compatibility.
            var summitPoint = CreateProgressPoint(
                summitTemplate,
                summitTemplate.title,
                summitTemplate.biome,
                summitTemplate.achievement,
                peakExit.position,
                nextPoint);
            projected[nextPoint++] = summitPoint;
            Progress.Slots.Add(summitPoint, i);
            // The summit's forward direction is the Peak exit rotation applied to Vector3.forward.
            // CheckReached and IsAtPeak use it for their crossing tests.
            Progress.Peak = new PeakProgress(
                summitPoint,
                i,
                peakExit.rotation * Vector3.forward);
        }

        // The handler starts fresh on the projected points: an empty skipped list, no point
        // reached (-1), and marked initialized so the native init is not needed.
        Handler.progressPoints = projected;
        Handler._skippedBiomes = new List<Biome.BiomeType>();
        Handler.maxProgressPointReached = -1;
        Handler._isInitialized = true;
        return false;
    }

    /// <summary>
    /// Returns the input unchanged before a layout is published. It throws when PointIndices was
    /// not built for the current slot count. A slot index equal to the slot count maps to the
    /// owner's last point. Example: with [0, 1, 3] and four points, slot 2 gives 3 and slot 3 gives
    /// 3.
    /// </summary>
    internal static int ExpandedProgressIndex(int SlotIndex)
    {
        if (!Map.HasPublishedLayout)
            return SlotIndex;
        if (Progress.PointIndices.Length != Map.Slots.Length)
            throw new InvalidOperationException(
                "The published map layout has no expanded progress index map.");
        if (SlotIndex >= 0 && SlotIndex < Progress.PointIndices.Length)
            return Progress.PointIndices[SlotIndex];
        if (SlotIndex == Map.Slots.Length && Progress.Owner && Progress.Owner.progressPoints.Length > 0)
            return Progress.Owner.progressPoints.Length - 1;
        throw new InvalidOperationException(
            $"Map slot {SlotIndex} has no expanded progress point.");
    }

    // Translates a native segment role into the expanded progress point index
    // once the projection exists; the role past Peak addresses the final point.
    internal static int ExpandedNavigationProgressIndex(int RoleValue)
    {
        if (!Map.HasPublishedLayout)
            return RoleValue;
        // The int is narrowed to a byte before the enum cast, so only its low eight bits select
        // the role.
        var role = (Segment)(byte)RoleValue;
        if (NavigationRoles.TryDecode(role, out var slotIndex) && slotIndex < Map.Slots.Length)
            return ExpandedProgressIndex(slotIndex);
        if (role == TerminalRole)
            return ExpandedProgressIndex(Map.Slots.Length);
        // The summit point sits right after its host slot's point, hence the + 1.
        if (role == Segment.Peak)
            return ExpandedProgressIndex(PeakLifecycle.PeakSlot()) + 1;
        throw new InvalidOperationException(
            $"Map segment role {role} has no expanded progress point.");
    }

    /// <summary>
    /// False when no summit is projected, when the index is not the summit's slot, or when the
    /// summit point has not been flagged Reached.
    /// </summary>
    internal static bool PeakProgressReached(int SlotIndex)
    {
        var progressPeak = Progress.Peak;
        return progressPeak is not null && SlotIndex == progressPeak.SlotIndex && progressPeak.Point.Reached;
    }

    private static global::Campfire RequiredSlotCampfire(int Index)
    {
        // A slot without a campfire throws here instead of being treated as unsafe.
        var campfire = SpawnTrackerTransaction.SlotCampfire(Index);
        if (!campfire)
            throw new InvalidOperationException($"Map slot {Index} has no required campfire.");
        return campfire;
    }

    /// <summary>
    /// Checks run in order. A slot with a progression boundary is safe when its segment is not
    /// fogging or the boundary has been reached. A current Nadir segment, or a slot resolving to
    /// the Kiln role, is safe until Kiln lava is active. Anything else is safe when its segment is
    /// not fogging or everyone is within the slot campfire's range.
    /// </summary>
    private static bool LastSeenCampfireIsSafe()
    {
        if (Map.Index >= 0 && Map.Index < Map.Slots.Length &&
            Map.Slots[Map.Index].ProgressionBoundary != NativeProgressionBoundaryKind.None)
        {
            return !OrbFogHandler.IsFoggingCurrentSegment ||
                   NativeProgressionBoundaryReached(Map.Slots[Map.Index]);
        }

        // A retired Nadir has no finite Mountain campfire. Its native fog
        // remains closed until the layout-owned lava boundary engages.
        var owner = Map.Owner;
        if (owner && NadirRuntime.CurrentSegmentIsNadir(owner))
            return !LavaRising.LavaActive(Segment.TheKiln);
        if (Map.Index >= 0 && Map.Index < Map.Slots.Length)
        {
            var behavior = LayoutSegmentBehavior.Resolve(Map.Slots[Map.Index].Source);
            if (behavior?.Role == Segment.TheKiln)
                return !LavaRising.LavaActive(Segment.TheKiln);
        }

        return !OrbFogHandler.IsFoggingCurrentSegment || RequiredSlotCampfire(Map.Index).EveryoneInRange();
    }

    /// <summary>
    /// Follows the same order as the campfire check. It returns false at index 0. A boundary slot
    /// still counts as base camp until its boundary is reached. A Nadir segment never does, a
    /// Kiln-role slot always does, and any other slot does while not everyone is in its campfire's
    /// range.
    /// </summary>
    internal static bool PreviousSegmentIsStillBaseCamp()
    {
        if (Map.Index == 0)
            return false;

        if (Map.Index >= 0 && Map.Index < Map.Slots.Length &&
            Map.Slots[Map.Index].ProgressionBoundary != NativeProgressionBoundaryKind.None)
        {
            return !NativeProgressionBoundaryReached(Map.Slots[Map.Index]);
        }

        // Match NADIR's retired-stack semantics; a data-only Kiln slot uses the
        // same lava boundary rather than a physical campfire.
        var owner = Map.Owner;
        if (owner && NadirRuntime.CurrentSegmentIsNadir(owner))
            return false;
        if (Map.Index >= 0 && Map.Index < Map.Slots.Length)
        {
            var behavior = LayoutSegmentBehavior.Resolve(Map.Slots[Map.Index].Source);
            if (behavior?.Role == Segment.TheKiln)
                return true;
        }

        return !RequiredSlotCampfire(Map.Index).EveryoneInRange();
    }

    /// <summary>
    /// Exposes the native all-players-near-a-point predicate to adjacent
    /// progression boundaries without duplicating MapHandler reflection.
    /// </summary>
    internal static bool EveryoneAtCheckpoint(Vector3 Position, float Radius)
    {
        // Dead characters are ignored, and the first living character farther than Radius returns
        // false. With no living players the result is true. Example: radius 10 with distances 4
        // and 12 gives false.
        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character.data.dead)
                continue;
            var distance = Vector3.Distance(Position, character.Center);
            if (distance > Radius)
                return false;
        }

        return true;
    }

    private static bool NativeProgressionBoundaryReached(MapSlot Slot)
    {
        // Only the PeakBridge and NadirGate kinds have a test. The callers check that
        // ProgressionBoundary is not None before calling, because any other value throws.
        return Slot.ProgressionBoundary switch
        {
            NativeProgressionBoundaryKind.PeakBridge =>
                Map.CurrentRun.Peak.Checkpoints.AdmissionSatisfied(Slot.Index),
            NativeProgressionBoundaryKind.NadirGate => NadirRuntime.EveryoneAtNadirGate(Slot),
            _ => throw new InvalidOperationException(
                $"Segment '{Slot.Source.Id}' has no native progression boundary."),
        };
    }

    internal static bool CanAuthorizeDirectAdvance(int Requested)
    {
        // The bridge override may not reinterpret a direct transition, rewind,
        // or write the cursor before the lazy generator has released Requested.
        if (Requested != Map.Index || !ReleasedSlotRetirement.CanDirectAdvance(Requested))
            return false;
        // A slot with a Peak checkpoint is decided by that checkpoint's admission alone. Without
        // one, a slot with no boundary is always allowed, and a slot with a boundary is allowed
        // once it is reached.
        var peak = Map.CurrentRun.Peak.Checkpoints;
        return peak.HasCheckpoint(Requested)
            ? peak.AdmissionSatisfied(Requested)
            : Map.Slots[Requested].ProgressionBoundary == NativeProgressionBoundaryKind.None ||
              NativeProgressionBoundaryReached(Map.Slots[Requested]);
    }

    /// <summary>
    /// Returns the LIGHT text when every living player is within Radius. Otherwise it returns the
    /// CANTLIGHT text, a blank line, then one line per distant player with the name and the
    /// distance rounded to meters, e.g. "Name 15m".
    /// </summary>
    internal static string CheckpointInteractionText(Vector3 Position, float Radius)
    {
        StringBuilder lines = null;
        foreach (var character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character.data.dead)
                continue;
            var distance = Vector3.Distance(Position, character.Center);
            if (distance <= Radius) continue;
            lines ??= new StringBuilder(LocalizedText.GetText("CANTLIGHT", true)).Append('\n');
            lines.Append('\n')
                .Append(character.photonView.Owner.NickName)
                .Append(' ')
                .Append(Mathf.RoundToInt(distance * CharacterStats.unitsToMeters))
                .Append('m');
        }

        return lines?.ToString() ?? LocalizedText.GetText("LIGHT", true);
    }

    /// <summary>
    /// Returns true to block. It blocks when the native Nadir rule applies, the terminal is not
    /// winnable, the index is outside 0 to terminal, or the current slot is not Peak-attached. A
    /// Peak-attached slot is allowed at the terminal, or one before it when the terminal slot is
    /// Nadir. Example: terminal 5 is Nadir and slot 4 is Peak-attached, so index 4 is allowed.
    /// </summary>
    private static bool BlocksPeakHelicopter(bool NativeNadirRequirement)
    {
        // Native outside-Mountain runs retain PEAK's unconditional Nadir rule.
        if (!Map.Active)
            return NativeNadirRequirement;

        var index = Map.Index;
        var terminal = MapTransitionCoordinator.RunTerminalIndex();
        return NativeNadirRequirement ||
               !Map.CurrentRun.Configuration.Terminal.Winnable ||
               index < 0 ||
               index > terminal ||
               !Map.Slots[index].PeakAttachment ||
               (index != terminal &&
                !(index == terminal - 1 && Map.Slots[terminal].Source is NadirLayoutSegmentSource));
    }


    /// <summary>
    /// The early return keeps a repeat call on the same handler from capturing the projected array
    /// over the originals. A handler with no points clears a capture it owns and returns false.
    /// </summary>
    private static bool CaptureProgressTemplates(MountainProgressHandler handler)
    {
        if (Progress.Owner == handler && Progress.Templates.Length > 0)
            return true;
        var snapshot = handler.progressPoints;
        if (snapshot.Length == 0)
        {
            if (Progress.Owner == handler)
            {
                Progress.Owner = null;
                Progress.Templates = Array.Empty<MountainProgressHandler.ProgressPoint>();
                Progress.Skipped = null;
            }
            return false;
        }

        {
            // The array reference, skipped list, max-reached counter and initialized flag are held
            // exactly as the handler had them. RestoreProgress writes these back.
            Progress.Owner = handler;
            Progress.Templates = snapshot;
            Progress.Skipped = handler._skippedBiomes;
            Progress.Max = handler.maxProgressPointReached;
            Progress.WasInitialized = handler._isInitialized;
            return true;
        }
    }

    /// <summary>
    /// Returns the captured native progress points of Handler, or its current
    /// progress points when none were captured for it.
    /// </summary>
    internal static IReadOnlyList<MountainProgressHandler.ProgressPoint> NativeProgressCatalog(
        MountainProgressHandler Handler)
    {
        // Reads the run's state directly instead of through Progress, so a null CurrentRun falls
        // back to the handler's points instead of throwing.
        var run = Map.CurrentRun;
        return run is not null && ReferenceEquals(run.Progress.State.Owner, Handler) && run.Progress.State.Templates.Length > 0
            ? run.Progress.State.Templates
            : Handler.progressPoints;
    }

    private static MountainProgressHandler.ProgressPoint CreateProgressPoint(
        MountainProgressHandler.ProgressPoint template,
        string title,
        Biome.BiomeType biome,
        ACHIEVEMENTTYPE achievement,
        Vector3 position,
        int index)
    {
        // The name carries a three-digit index, e.g. 7 gives JALLETIX_Progress_007. Parenting
        // under Progress.Root requires the root to exist and lets it be destroyed together with
        // every point.
        var progressObject = new GameObject($"JALLETIX_Progress_{index:D3}");
        progressObject.transform.SetParent(Progress.Root.transform, false);
        progressObject.transform.position = position;
        // Only the rotation comes from the template, and the identity rotation is used when it has
        // no transform. The clip copied below may be replaced afterwards by an authored enter
        // sound.
        progressObject.transform.rotation = template.transform
            ? template.transform.rotation
            : Quaternion.identity;
        return new MountainProgressHandler.ProgressPoint
        {
            transform = progressObject.transform,
            title = title,
            clip = template.clip,
            achievement = achievement,
            biome = biome,
            Reached = false,
        };
    }

    private static Biome.BiomeType? NativeProgressBiome(MountainProgressHandler.ProgressPoint Point)
    {
        // Foreign points and the summit keep their own biome field. Projected slot points take the
        // biome of the slot's resolved behavior, or null when it has none.
        if (!Map.Active || ReferenceEquals(Point, Progress.Peak?.Point) ||
            !Progress.Slots.TryGetValue(Point, out var slotIndex))
            return Point.biome; // Foreign progress points retain their native game-owned metadata.
        var behavior = LayoutSegmentBehavior.Resolve(Map.Slots[slotIndex].Source);
        return behavior?.Biome;
    }

    private static bool ProgressBiomeMatches(MountainProgressHandler.ProgressPoint Point, Biome.BiomeType Expected)
    {
        // A null biome never equals Expected, so a slot with no behavior fails every comparison.
        return NativeProgressBiome(Point) == Expected;
    }

    private static bool SkippedBiomesContain(List<Biome.BiomeType> Skipped, MountainProgressHandler.ProgressPoint Point)
    {
        // A null biome yields false without consulting the list.
        return NativeProgressBiome(Point) is { } biome && Skipped.Contains(biome);
    }

    private static void MarkProgressBiomeSkipped(MountainProgressHandler.ProgressPoint Point)
    {
        // Foreign points and the summit mark their own biome natively. Projected points mark their
        // behavior's biome, and mark nothing when the slot resolves no behavior.
        if (!Map.Active || ReferenceEquals(Point, Progress.Peak?.Point) ||
            !Progress.Slots.TryGetValue(Point, out var slotIndex))
        {
            MountainProgressHandler.MarkBiomeSkipped(Point.biome);
            return;
        }

        var behavior = LayoutSegmentBehavior.Resolve(Map.Slots[slotIndex].Source);
        if (behavior is not null)
            MountainProgressHandler.MarkBiomeSkipped(behavior.Value.Biome);
    }

    private static RichPresenceState RichPresenceFor(JalletixBiomeBehavior Behavior)
    {
        // One-to-one mapping to the native states. Authored and any other value throw, which is
        // why SetProgressRichPresence returns before calling it for Authored.
        return Behavior switch
        {
            JalletixBiomeBehavior.Beach => RichPresenceState.Beach,
            JalletixBiomeBehavior.Tropics => RichPresenceState.Tropics,
            JalletixBiomeBehavior.Roots => RichPresenceState.Roots,
            JalletixBiomeBehavior.Alpine => RichPresenceState.Alpine,
            JalletixBiomeBehavior.Mesa => RichPresenceState.Mesa,
            JalletixBiomeBehavior.Caldera => RichPresenceState.Caldera,
            JalletixBiomeBehavior.Gloom => RichPresenceState.Gloom,
            JalletixBiomeBehavior.Volcano => RichPresenceState.Volcano,
            JalletixBiomeBehavior.Citadel => RichPresenceState.Citadel,
            _ => throw new InvalidOperationException($"Biome behavior '{Behavior}' has no native rich-presence state."),
        };
    }

    private static void SetProgressRichPresence(MountainProgressHandler.ProgressPoint Point)
    {
        // Only projected points from custom layout sources get behavior-based presence. Native,
        // attachment and Nadir sources, the summit and foreign points use the native
        // SetRichPresence.
        if (!Map.Active || ReferenceEquals(Point, Progress.Peak?.Point) ||
            !Progress.Slots.TryGetValue(Point, out var slotIndex) ||
            Map.Slots[slotIndex].Source is not CustomLayoutSegmentSource custom)
        {
            MountainProgressHandler.SetRichPresence(Point);
            return;
        }

        // Authored behaviors leave the presence unchanged.
        if (custom.Behavior == JalletixBiomeBehavior.Authored)
            return;

        GameHandler.GetService<RichPresenceService>().SetState(RichPresenceFor(custom.Behavior));
    }

    private static void SetProgressHeroTitle(
        GUIManager manager,
        string title,
        AudioClip clip,
        bool mysteryTime,
        MountainProgressHandler.ProgressPoint point)
    {
        // Only a projected Nadir slot with a NadirHeroTitle suppresses the native call. Every
        // other point forwards its arguments unchanged.
        if (Map.Active &&
            Progress.Slots.TryGetValue(point, out var slotIndex) &&
            Map.Slots[slotIndex] is { Source: NadirLayoutSegmentSource } slot &&
            slot.NadirHeroTitle is not null)
        {
            // Nadir's runtime object already carries the gold hero title.
            return;
        }

        manager.SetHeroTitle(title, clip, mysteryTime);
    }

    internal static void RestoreProgress()
    {
        // The write-back happens only when the owner handler still exists by Unity's bool test. It
        // runs before Clear, which drops both the owner and the captured values.
        if (Progress.Owner)
        {
            Progress.Owner.progressPoints = Progress.Templates;
            Progress.Owner._skippedBiomes = Progress.Skipped ?? new List<Biome.BiomeType>();
            Progress.Owner.maxProgressPointReached = Progress.Max;
            Progress.Owner._isInitialized = Progress.WasInitialized;
        }

        if (Progress.Root) UnityEngine.Object.DestroyImmediate(Progress.Root);
        Progress.Clear();
    }
}
