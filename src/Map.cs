/*
 * Holds the one current MapRun, plus a preflight ingress that gathers data before a run exists,
 * and exposes null-safe views of its slots, segment index and layout publication that fall back to
 * neutral defaults when no run is set. At scene startup, SealLiveCompatibility may run first, then
 * BeginPreparation checks the handler and resolves the configuration. It seals a native segment
 * catalog, releases any previous run and feature operation, and then either leaves the native map
 * alone, activates NativeBaseMap, or builds a new MapRun with its MapPreparation. ReleaseRun,
 * ReleaseScene and OnRunReleased pick the release path and decide when CurrentRun goes back to
 * null. Two Harmony transpilers rewrite Item.Update's 4000 height constant and the two rope-spool
 * rotation calls in RopeBoneVisualizer.RenderInSpool.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using pworld.Scripts.Extensions;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.UI;

namespace JALLETIX.Library {
    /// <summary>
    /// All members are static, so every caller shares the same CurrentRun and Preflight.
    /// </summary>
    internal static class Map {
        internal const string LayoutQuicksaveMode = "layout";
        internal const string GenerativeQuicksaveMode = "generative";
        internal const string InfiniteQuicksaveMode = "infinite";
        internal const string InactiveQuicksaveMode = "inactive";
        /// <summary>
        /// Assigned at the end of BeginPreparation and set back to null by OnRunReleased or
        /// ReleaseScene; every property below reads it through a null-conditional.
        /// </summary>
        internal static MapRun CurrentRun;
        internal const string AdvanceRequestKey = "af.jalletix.library/state/advance/request";
        internal const string PeakBestowKey = "af.jalletix.library/state/peak/bestow";
        internal const string PeakCompletionKey = "af.jalletix.library/state/peak/completion/v3";
        internal const string WinRequestKey = "af.jalletix.library/state/win/request";
        internal const string ReleasedKey = "af.jalletix.library/state/released";
        /// <summary>
        /// Ends in a slash so that a per-participant suffix can be appended to form a full key.
        /// </summary>
        internal const string GenerationReadyPrefix = "af.jalletix.library/state/generation/ready/";
        internal const string GenerationGoKey = "af.jalletix.library/state/generation/go";
        /// <summary>
        /// Collects data before a run exists; BeginPreparation passes this instance into the new
        /// MapRun and then replaces it, so anything gathered beforehand belongs to that run.
        /// </summary>
        private static MapRunIngress Preflight = new();
        internal static MapRunIngress Ingress => CurrentRun?.Ingress ?? Preflight;

        /// <summary>
        /// With no run these read 0, an empty string, null, an empty array and false, so callers
        /// never need to test CurrentRun themselves.
        /// </summary>
        internal static int LayoutRevision => CurrentRun?.LayoutRevision ?? 0;
        internal static string GenerationEpoch => CurrentRun?.GenerationEpoch ?? string.Empty;
        internal static PreparedMap Pending => CurrentRun?.RollbackOwner;
        internal static MapHandler Owner => CurrentRun?.Handler;
        internal static MapSlot[] Slots => CurrentRun?.Slots ?? Array.Empty<MapSlot>();
        internal static bool Active => CurrentRun?.Active ?? false;

        internal static bool HasPublishedLayout => CurrentRun?.HasPublishedLayout ?? false;

        internal static bool TryGetPublishedRun(out MapRun Run) {
            // Reads the static field once, so the test and the value handed out refer to the same
            // run even if CurrentRun is reassigned between them.
            MapRun CurrentRun = Map.CurrentRun;
            if (CurrentRun?.HasPublishedLayout == true) {
                Run = CurrentRun;
                return true;
            }
            Run = null;
            return false;
        }

        /// <summary>
        /// Uses Unity's object truth test, so a destroyed or missing handler yields 0; otherwise
        /// the handler's raw currentSegment is returned unchanged.
        /// </summary>
        internal static int Index => Owner && Owner.currentSegment is var Current ? Current : 0;
        internal static LayoutSegmentSource CurrentSource {
            get {
                int Index = Map.Index;
                // Returns null when inactive, when the index is out of range or when the slot is
                // released; for example, with three slots and index 3 the range check fails and
                // null is returned.
                return Active && Index >= 0 && Index < Slots.Length && !Slots[Index].Released ? Slots[Index].Source : null;
            }
        }

        /// <summary>
        /// Turns the handler's raw index into a navigation role; callers must be ready for an
        /// exception when the index fits neither the layout nor the VOID controller.
        /// </summary>
        internal static Segment LogicalSegment(MapHandler Handler) {
            int Index = Handler.currentSegment;
            // Before publication the raw index is read directly as a native Segment value, so
            // index 2 becomes the Segment numbered 2.
            if (!HasPublishedLayout) return (Segment)(byte)Index;
            if (Index >= 0 && Index < Slots.Length) return Slots[Index].NavigationRole;
            // An index past the published slots is accepted only when it is the VOID controller's
            // segment, which is reported as ENDOFDEMO.
            if (NadirRuntime.IsVoidControllerIndex(Handler, Index)) return Segment.ENDOFDEMO;
            throw new InvalidOperationException($"Map segment index {Index} is outside the published layout and its VOID controller segment.");
        }

        // The limit stays at PEAK's original 1300 m VOID floor until this run's layout is published,
        // and is unbounded afterwards.
        internal static float ReconnectHeightLimit() =>
            HasPublishedLayout ? float.PositiveInfinity : 1300f;

        /// <summary>
        /// Called in place of the 4000 constant that ItemHeightPatch removes from Item.Update, so
        /// the cleanup height is unbounded once the layout is published.
        /// </summary>
        private static float ItemHeightLimit() =>
            HasPublishedLayout ? float.PositiveInfinity : 4000f;

        /// <summary>
        /// Feature generation and sounds are released for whichever run is passed in, but the
        /// shared state changes only when that run is still the current one.
        /// </summary>
        internal static void OnRunReleased(MapRun Released) {
            NativeFeatureGeneration.ReleaseOwnership();
            Sounds.Release(Released);
            if (!ReferenceEquals(CurrentRun, Released)) return;
            // A run that retired its original sources stays current while its scene lives, so
            // RequireReinitializable can keep refusing to reinitialize that scene.
            if (!Released.OriginalMapSourcesRetired || Released.SceneGone) CurrentRun = null;
            AscentUIStartPatch.ResetResolved();
        }

        /// <summary>
        /// Throws only when the current run retired its original sources and the handler lives in
        /// that run's scene.
        /// </summary>
        private static void RequireReinitializable(MapHandler Handler) {
            MapRun CurrentRun = Map.CurrentRun;
            if (CurrentRun?.OriginalMapSourcesRetired == true && (SceneHandle)CurrentRun.SceneHandle ==
                Handler.gameObject.scene.handle)
                throw new InvalidOperationException("This scene cannot reinitialize after its original native map sources were retired.");
        }

        internal static void ReleaseCurrentRun() {
            MapRun Run = CurrentRun;
            if (Run != null) ReleaseRun(Run);
            // Runs even with no current run, so a base map activated without a MapRun is also
            // released.
            NativeBaseMap.ReleaseCurrent();
        }
        internal static bool OwnsScene(int SceneHandle) =>
            CurrentRun?.SceneHandle == SceneHandle || NativeBaseMap.OwnsScene(SceneHandle);
        /// <summary>
        /// The nested finally blocks make the height meshes, sounds and preflight data for the
        /// scene get cleared even when releasing the run or the base map throws.
        /// </summary>
        internal static void ReleaseScene(int SceneHandle) {
            try {
                MapRun Run = CurrentRun;
                if (Run != null && Run.SceneHandle == SceneHandle) {
                    // Marked before release so the release path can already see that the scene is
                    // gone.
                    Run.MarkSceneGone();
                    ReleaseRun(Run);
                }
                if (NativeBaseMap.OwnsScene(SceneHandle)) NativeBaseMap.ReleaseCurrent();
            } finally {
                try { OccurrenceHeightmapMeshes.ReleaseScene(SceneHandle); } finally {
                    Sounds.ReleaseScene(SceneHandle);
                    Preflight.ClearScene(SceneHandle);
                    MapRun Run = CurrentRun;
                    // Clears the run that OnRunReleased kept alive, now that it is both released
                    // and without a scene.
                    if (Run?.Released == true && Run.SceneGone) CurrentRun = null;
                }
            }
        }
        internal static void ClearTransientPreflight() => Preflight.ClearTransient();
        internal static void ReleaseRun(MapRun Run) {
            // Calling this again on a released run does nothing.
            if (Run.Released) return;
            // A pending rollback takes priority over a published layout, and sounds are cleared
            // only on the published path.
            if (Run.RollbackOwner != null) {
                MapPublication.RollbackPending(Run);
            } else if (Run.PublicationOwner != null) {
                Sounds.Clear(Run);
                MapPublication.ReleasePublished(Run);
            } else MapPublication.ReleaseUnpublished(Run);
        }

        /// <summary>
        /// Carries one handler, catalog and configuration from SealLiveCompatibility to
        /// BeginPreparation, so both use the same resolution.
        /// </summary>
        internal sealed class LiveCompatibility {
            internal LiveCompatibility(MapHandler Handler, NativeSegmentCatalog Catalog,
                ResolvedRunConfiguration Configuration) {
                // The catalog must be present exactly when runtime map processing is required; a
                // mismatch fails at construction rather than later.
                if (MapQuicksave.RuntimeMapProcessingRequired(Configuration) != (Catalog != null))
                    throw new InvalidOperationException("Live map compatibility catalog presence does not match runtime map processing.");
                this.Handler = Handler;
                this.Catalog = Catalog;
                this.Configuration = Configuration;
            }
            internal MapHandler Handler { get; }
            private NativeSegmentCatalog Catalog { get; }
            internal ResolvedRunConfiguration Configuration { get; }
            /// <summary>
            /// Once set through RecordSuspension, BeginPreparation clears and reseals the live
            /// catalogs instead of reusing the sealed state.
            /// </summary>
            internal bool SuspendedAfterSeal { get; private set; }
            internal void RecordSuspension() => SuspendedAfterSeal = true;
            internal NativeSegmentCatalog RequireCatalog() =>
                Catalog ?? throw new InvalidOperationException("Live map compatibility is missing its required native segment catalog.");
        }

        // This seals the live catalog and resolves the startup configuration
        // unless the current run already owns the handler.
        internal static LiveCompatibility SealLiveCompatibility() {
            MapHandler Handler = Zorro.Core.Singleton<MapHandler>.Instance;
            // Null means there is nothing to seal: either no handler exists, or a run that is not
            // releasing already owns it.
            if (!Handler) return null;
            MapRun CurrentRun = Map.CurrentRun;
            if (CurrentRun?.Owns(Handler) == true && !CurrentRun.Releasing) return null;
            RequireReinitializable(Handler);
            ResolvedRunConfiguration Configuration = RunConfigurationResolution.ResolveStartup();
            if (!MapQuicksave.RuntimeMapProcessingRequired(Configuration))
                return new LiveCompatibility(Handler, null, Configuration);
            try {
                NativeSegmentCatalog Catalog = NativeSegmentCatalog.Create(Handler);
                BiomeRegistration.SealLive(Handler, Catalog);
                return new LiveCompatibility(Handler, Catalog, Configuration);
            } catch {
                BiomeRegistration.ClearLiveCatalogs();
                throw;
            }
        }

        // This prepares the owned map during scene startup. When the live listener never ran,
        // the map still receives the same native catalog pass.
        internal static MapPreparation BeginPreparation(LiveCompatibility Compatibility = null,
            MapRun.GenerationCohort InitialGenerationCohort = null,
            OriginalMapSources.StartupSuppression Suppression = null) {
            MapHandler Handler = Compatibility?.Handler ?? Zorro.Core.Singleton<MapHandler>.Instance;
            // A missing handler is fatal during quicksave restoration or after sealing; otherwise
            // null just means there is no map to prepare.
            if (!Handler) {
                if (MapQuicksave.RestoringJalletixQuicksave())
                    throw MapQuicksave.RejectQuicksave("PEAK's map handler is unavailable during restoration.", true,
                        MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
                if (Compatibility != null)
                    throw new InvalidOperationException("PEAK's map handler was destroyed after live compatibility sealing.");
                return null;
            }
            if (Compatibility != null) {
                MapHandler CurrentHandler = Zorro.Core.Singleton<MapHandler>.Instance;
                // Instance IDs are compared so that a different handler created after sealing is
                // refused.
                if (!CurrentHandler || CurrentHandler.GetInstanceID() != Handler.GetInstanceID())
                    throw new InvalidOperationException("PEAK's map handler changed after live compatibility sealing.");
            }
            MapRun CurrentRun = Map.CurrentRun;
            // Checked before the ownership return, so a retired scene is refused even when the
            // current run still owns its handler.
            RequireReinitializable(Handler);
            if (CurrentRun?.Owns(Handler) == true && !CurrentRun.Releasing) return null;
            // A handler already owned by the native base map is simply reapplied; no new run is
            // created.
            if (NativeBaseMap.Owns(Handler)) {
                NativeBaseMap.ApplyCurrent();
                return null;
            }
            ResolvedRunConfiguration Configuration =
                Compatibility?.Configuration ?? RunConfigurationResolution.ResolveStartup();
            bool RuntimeLayoutRequired = MapQuicksave.RuntimeLayoutPublicationRequired(Configuration);
            bool RuntimeMapProcessingRequired =
                MapQuicksave.RuntimeMapProcessingRequired(Configuration);
            // When restoring a quicksave, the need for layout publication must equal whether the
            // save was active; for example, a generative configuration restoring an inactive save
            // is rejected.
            if (MapQuicksave.RestoringJalletixQuicksave() &&
                RuntimeLayoutRequired != MapQuicksave.RestoringActiveJalletixQuicksave())
                throw MapQuicksave.RejectQuicksave("the resolved layout publication state differs from the saved state.", true,
                    MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
            NativeSegmentCatalog RuntimeCatalog = null;
            if (RuntimeMapProcessingRequired) {
                // The sealed catalog is reused as it is only when sealing was not suspended;
                // otherwise the live catalogs are cleared and sealed again, with a fresh catalog
                // when there was no compatibility step.
                if (Compatibility != null && !Compatibility.SuspendedAfterSeal)
                    RuntimeCatalog = Compatibility.RequireCatalog();
                else {
                    try {
                        BiomeRegistration.ClearLiveCatalogs();
                        RuntimeCatalog = Compatibility == null
                            ? NativeSegmentCatalog.Create(Handler)
                            : Compatibility.RequireCatalog();
                        BiomeRegistration.SealLive(Handler, RuntimeCatalog);
                    } catch {
                        BiomeRegistration.ClearLiveCatalogs();
                        throw;
                    }
                }
                if (Compatibility == null) {
                    Room CurrentRoom = PhotonNetwork.CurrentRoom;
                    // The pattern matches a null room or an offline room; only then is the
                    // manifest confirmed locally, and every path still requires confirmation next.
                    if (CurrentRoom is not { IsOffline: false })
                        FinalManifestConsensus.ConfirmOffline(
                            CurrentRoom, Configuration, SegmentRegistry.ManifestRevision);
                }
                FinalManifestConsensus.RequireConfirmed(Configuration);
            }
            // Spawn history belonging to a destroyed or different handler is dropped, so it never
            // carries over to this handler.
            if (!Preflight.SpawnHistoryOwner ||
                Preflight.SpawnHistoryOwner.GetInstanceID() != Handler.GetInstanceID())
                Preflight.ClearSpawnHistory();
            if (CurrentRun != null) {
                ReleaseRun(CurrentRun);
                // The new run is refused while the old one still holds feature generation.
                if (!CurrentRun.Released) throw new InvalidOperationException("The previous map run still owns live feature generation.");
            }
            NativeBaseMap.ReleaseCurrent();
            NativeFeatureGeneration.Reset();
            // Reset may leave an operation still finishing; preparing on top of it is refused.
            if (NativeFeatureGeneration.HasLiveOperation)
                throw new InvalidOperationException("The previous native feature operation is still completing.");
            AuthoringRuntime.Clear();
            // Without runtime processing the native map stays as it is; only the quicksave slot
            // count is checked against its segments.
            if (!RuntimeMapProcessingRequired) {
                MapQuicksave.ValidateQuicksaveSlotCount(Handler.segments.Length);
                return null;
            }
            NativeSegmentCatalog Catalog = RuntimeCatalog ?? throw new InvalidOperationException(
                "Runtime map processing is missing its native segment catalog.");
            // Processing without a layout hands the catalog's sources to the native base map, and
            // no MapRun is built.
            if (!RuntimeLayoutRequired) {
                MapQuicksave.ValidateQuicksaveSlotCount(Handler.segments.Length);
                NativeBaseMap.Activate(Handler, Catalog.Sources, Configuration);
                return null;
            }
            LevelGeneration Generation = Handler.GetComponent<LevelGeneration>() ??
                throw new InvalidOperationException("PEAK's active map has no LevelGeneration component.");
            OriginalMapSources OriginalSources;
            // A failed capture also clears the live catalogs sealed above.
            try { OriginalSources = OriginalMapSources.Capture(Handler, Catalog.Sources); } catch {
                BiomeRegistration.ClearLiveCatalogs();
                throw;
            }
            // The run takes the current Preflight as its ingress before a fresh one is created,
            // and CurrentRun is assigned last, so a throw above leaves the previous state without
            // a half-built current run.
            MapRun Run = new(Handler, Configuration, Preflight, InitialGenerationCohort);
            MapPreparation Preparation = new(Run, Handler, Generation, Catalog,
                OriginalSources, MapQuicksave.RestoringJalletixQuicksave(), Suppression);
            Run.AttachPreparation(Preparation);
            Preflight = new MapRunIngress();
            Map.CurrentRun = Run;
            return Preparation;
        }

        /// <summary>
        /// Resolved when Map is initialized; a missing field fails type initialization, not a later
        /// access.
        /// </summary>
        internal static readonly FieldInfo CurrentSegmentField =
            AccessTools.DeclaredField(typeof(MapHandler), nameof(MapHandler.currentSegment))
            ?? throw new MissingFieldException(typeof(MapHandler).FullName, nameof(MapHandler.currentSegment));

        /// <summary>
        /// Each ldc.r4 4000 becomes a call to ItemHeightLimit, which takes no arguments and pushes
        /// a float, so the stack shape is unchanged; finding no such constant throws, so the patch
        /// cannot silently do nothing.
        /// </summary>
        [HarmonyPatch(typeof(Item), "Update")] private static class ItemHeightPatch {
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) {
                MethodInfo Limit = new Func<float>(ItemHeightLimit).Method;
                bool replaced = false;
                foreach (CodeInstruction instruction in instructions) {
                    if (instruction.opcode == OpCodes.Ldc_R4 &&
                        instruction.operand is float limit && limit == 4000f) {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = Limit;
                        replaced = true;
                    }
                    yield return instruction;
                }
                if (!replaced) throw new MissingMethodException("Item's upper map-height cleanup guard was not found.");
            }
        }
    }

    /// <summary>
    /// Replaces both LookRotationPrioUp calls in RenderInSpool with rotations that fall back when
    /// the forward direction projects to zero.
    /// </summary>
    [HarmonyPatch(typeof(RopeBoneVisualizer), nameof(RopeBoneVisualizer.RenderInSpool))]
    internal static class RopeSpoolFrame {
        /// <summary>
        /// These handles both identify the native IL operands and supply the replacement call
        /// targets.
        /// </summary>
        private static readonly MethodInfo NativeRotation =
            new Func<Vector3, Vector3, Quaternion>(ExtQuaternion.LookRotationPrioUp).Method;
        private static readonly MethodInfo SegmentUp =
            new Func<Quaternion, Vector3>(ExtQuaternion.GetUp).Method;
        private static readonly MethodInfo WorldUp = AccessTools.PropertyGetter(typeof(Vector3), nameof(Vector3.up));
        private static readonly MethodInfo Negate = AccessTools.DeclaredMethod(
            typeof(Vector3), "op_UnaryNegation", new[] { typeof(Vector3) });
        private static readonly MethodInfo SegmentAt = AccessTools.PropertyGetter(
            typeof(List<RopeSyncData.SegmentData>), "Item");
        private static readonly MethodInfo Terminal =
            new Func<Vector3, Vector3, RopeBoneVisualizer, int, Quaternion>(TerminalRotation).Method;
        private static readonly MethodInfo Visible =
            new Func<Vector3, Vector3, RopeBoneVisualizer, int, Quaternion>(VisibleRotation).Method;

        /// <summary>
        /// Receives the native two arguments plus the visualizer and bone index that the transpiler
        /// adds; because the fallback reads bones[Index - 1], Index must be at least 1.
        /// </summary>
        private static Quaternion TerminalRotation(Vector3 DesiredForward, Vector3 Up,
            RopeBoneVisualizer Visual, int Index) {
            // For example, a desired forward of (0,1,0) with an up of (0,1,0) projects to zero,
            // which leads to the fallback.
            Vector3 Forward = Vector3.ProjectOnPlane(DesiredForward, Up).normalized;
            if (Forward != Vector3.zero) return Quaternion.LookRotation(Forward, Up);

            // With no usable forward direction, keep the previous bone's rotation aligned to the new up.
            Quaternion Current = Visual.bones[Index - 1].rotation;
            return Quaternion.FromToRotation(Current * Vector3.up, Up) * Current;
        }

        /// <summary>
        /// Falls back to the sampled segment's own forward axis, so the bone keeps facing along its
        /// rope data.
        /// </summary>
        private static Quaternion VisibleRotation(Vector3 DesiredForward, Vector3 Up,
            RopeBoneVisualizer Visual, int Index) {
            Vector3 Forward = Vector3.ProjectOnPlane(DesiredForward, Up).normalized;
            return Quaternion.LookRotation(Forward != Vector3.zero ? Forward :
                Visual.fullPositionData[Index].rotation * Vector3.forward, Up);
        }

        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> Instructions, MethodBase Original) {
            // Local indices are checked because the inserted ldloc.1 must load the int bone index.
            var Locals = Original.GetMethodBody().LocalVariables;
            // Require the exact native local order before replacing any IL: index, bone, and Y.
            if (Locals.Count < 4 || Locals[1].LocalType != typeof(int) ||
                Locals[2].LocalType != typeof(Transform) ||
                Locals[3].LocalType != typeof(Vector3))
                throw new MissingMethodException("RopeBoneVisualizer.RenderInSpool has a different native bone-index layout.");

            List<CodeInstruction> Codes = new(Instructions);
            void Replace(int Index, MethodInfo Rotate) {
                // Move labels/exception boundaries to the inserted bone argument, then retarget native rotation.
                CodeInstruction Bone = new(OpCodes.Ldarg_0);
                Bone.labels.AddRange(Codes[Index].labels);
                Codes[Index].labels.Clear();
                Bone.blocks.AddRange(Codes[Index].blocks);
                Codes[Index].blocks.Clear();
                // Example: a call at position 50 becomes ldarg.0 at 50 and ldloc.1 at 51, with the
                // retargeted call at 52, so this and the index become the third and fourth
                // arguments.
                Codes.InsertRange(Index, new[] { Bone, new CodeInstruction(OpCodes.Ldloc_1) });
                Codes[Index + 2].opcode = OpCodes.Call;
                Codes[Index + 2].operand = Rotate;
            }

            // Every LookRotationPrioUp call must match exactly one of the two patterns; any
            // further call, or a second match of either pattern, reaches the else branch and
            // throws.
            int EndTerminal = -1, EndVisible = -1;
            for (int Index = 0; Index < Codes.Count; Index++) {
                if (!Codes[Index].Calls(NativeRotation)) continue;
                // These exact native operand sequences distinguish the two rotations before editing.
                if (Index >= 4 && Codes[Index - 1].Calls(Negate) &&
                    Codes[Index - 2].opcode == OpCodes.Ldloc_3 &&
                    Codes[Index - 3].Calls(WorldUp) &&
                    Codes[Index - 4].opcode == OpCodes.Ldloc_2 && EndTerminal < 0) EndTerminal = Index;
                else if (Index >= 7 && Codes[Index - 1].Calls(Negate) &&
                         Codes[Index - 2].Calls(SegmentUp) &&
                         Codes[Index - 3].opcode == OpCodes.Ldfld &&
                         Codes[Index - 3].operand is FieldInfo Field &&
                         Field.DeclaringType == typeof(RopeSyncData.SegmentData) &&
                         Field.Name == nameof(RopeSyncData.SegmentData.rotation) &&
                         Codes[Index - 4].Calls(SegmentAt) &&
                         Codes[Index - 5].opcode == OpCodes.Ldloc_1 &&
                         Codes[Index - 6].opcode == OpCodes.Ldfld &&
                         Codes[Index - 6].operand is FieldInfo Data &&
                         Data.DeclaringType == typeof(RopeBoneVisualizer) &&
                         Data.Name == nameof(RopeBoneVisualizer.fullPositionData) &&
                         Codes[Index - 7].opcode == OpCodes.Ldarg_0 && EndVisible < 0) EndVisible = Index;
                else throw new MissingMethodException("RopeBoneVisualizer.RenderInSpool has a different native rotation callsite.");
            }
            // Both sites are required, and the visible site must come after the terminal one in
            // the IL.
            if (EndTerminal < 0 || EndVisible <= EndTerminal)
                throw new MissingMethodException("RopeBoneVisualizer.RenderInSpool needs its native terminal and visible rotation callsites.");
            // The later site is edited first, so inserting two instructions there does not shift
            // EndTerminal's position.
            Replace(EndVisible, Visible);
            Replace(EndTerminal, Terminal);
            return Codes;
        }
    }
}
