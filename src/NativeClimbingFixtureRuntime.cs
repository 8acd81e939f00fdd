/*
 * Binds climbing fixtures declared by biome authoring contracts to feature occurrences in a map
 * run, and registers each one with the world-interaction ledger so its progress moves as encoded
 * bytes. Enroll finds fixtures under an occurrence's resolved root and passes each binding to
 * Bind, which creates the registration and a request delegate. Tick and Admit then drive the
 * bindings once the clock, the occurrence and the registration are ready, and Retire or Clear tear
 * them down by transform ownership. The nested Harmony prefixes look up the owning binding in the
 * same Fixtures map and use it to block or allow native rope, piton, anchor and handle behaviour.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class NativeClimbingFixtureRuntime
{
    /// <summary>
    /// Supplies the presentation clock, occurrence readiness, native spawn keys and the interaction
    /// ledger that every binding relies on.
    /// </summary>
    private readonly MapRun Run;
    /// <summary>
    /// Keyed by each binding's authoring component. Registration and Request are null when the
    /// binding's Initialize returned null, so Tick never drives such an entry.
    /// </summary>
    private readonly Dictionary<Component, (FeatureOccurrence Occurrence, NativeClimbingFixtureBinding Binding,
        WorldInteractionLedger.Registration? Registration, Action<NativeClimbingFixtureProgress>? Request)> Fixtures = [];
    /// <summary>
    /// Occurrences whose non-generated fixtures are already bound, so a repeated Enroll does not
    /// bind them again.
    /// </summary>
    private readonly HashSet<FeatureOccurrence> StableOccurrences = [];

    internal NativeClimbingFixtureRuntime(MapRun Run)
    {
        this.Run = Run;
    }

    /// <summary>
    /// True as soon as any binding reports work; an empty map gives false.
    /// </summary>
    internal bool HasWork
    {
        get
        {
            foreach (var (_, Binding, _, _) in Fixtures.Values)
            {
                if (Binding.HasWork) return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Only the first slot with a CustomResolved value is handled, because every path after that
    /// check returns. A contract with no fixtures returns before the occurrence is marked stable.
    /// </summary>
    internal void Enroll(FeatureOccurrence Occurrence)
    {
        foreach (var Slot in Occurrence.Slots)
        {
            if (Slot.CustomResolved is not { } Resolved) continue;
            if (!BiomeAuthoringCatalog.TryGet(Slot.Source.Id, out var Contract))
                throw new InvalidOperationException($"Slot {Slot.Index} lost its climbing fixture contract.");
            if (Contract.ClimbingFixtures.Count == 0) return;
            // Add returns false on a second enrollment, which skips the non-generated fixtures
            // while generated ones are still rescanned.
            bool FreshStable = StableOccurrences.Add(Occurrence);
            var Root = Resolved.Root.Value;
            if (FreshStable)
            {
                foreach (var Fixture in Contract.ClimbingFixtures)
                {
                    if (!Fixture.Generated)
                        Bind(Fixture.Bind(Root, Contract.Id, Run.NativeSpawns, Occurrence), Occurrence);
                }
            }
            // The true argument includes inactive children. BindGenerated ignores components
            // already in Fixtures, so rescanning is harmless.
            foreach (var Rest in Root.GetComponentsInChildren<JalletixRestPointAuthoring>(true))
                BindGenerated(Rest, Contract, Occurrence);
            foreach (var Rope in Root.GetComponentsInChildren<JalletixHangingRopeAuthoring>(true))
                BindGenerated(Rope, Contract, Occurrence);
            return;
        }
    }

    /// <summary>
    /// Entries with a null or unready registration are skipped, as are occurrences that are not
    /// ready. Each binding is admitted lazily on its first eligible tick, before its first Tick
    /// call.
    /// </summary>
    internal void Tick(float DeltaSeconds)
    {
        if (!Run.PresentationClockReady) return;
        double Clock = Run.PresentationClock;
        foreach (var (Occurrence, Binding, Registration, Request) in Fixtures.Values)
        {
            if (!Run.IsOccurrenceReady(Occurrence)) continue;
            if (Registration is not { Ready: true }) continue;
            if (!Binding.IsAdmitted) Binding.Admit();
            Binding.Tick(Clock, DeltaSeconds, Registration.CanRequest, Request);
        }
    }

    /// <summary>
    /// The writer's using scope ends before ToArray, so its output is flushed first. leaveOpen
    /// keeps the MemoryStream open for that read.
    /// </summary>
    private static byte[] Encode(NativeClimbingFixtureProgress Progress)
    {
        using var Stream = new MemoryStream();
        using (var Writer = new BinaryWriter(Stream, Encoding.UTF8, true))
            Progress.Write(Writer);
        return Stream.ToArray();
    }

    /// <summary>
    /// Checkpoint layout is an 8-byte double clock followed by the plain progress bytes written by
    /// Encode.
    /// </summary>
    private static byte[] EncodeCheckpoint(NativeClimbingFixtureProgress Progress, double Clock)
    {
        using var Stream = new MemoryStream();
        using (var Writer = new BinaryWriter(Stream, Encoding.UTF8, true))
        {
            Writer.Write(Clock);
            Progress.Write(Writer);
        }
        return Stream.ToArray();
    }

    /// <summary>
    /// Restores the checkpoint at Origin, then stamps the result with Clock. For example, a header
    /// of 10 with Origin 50 shifts the progress by +40, and the new checkpoint carries header 3
    /// when Clock is 3.
    /// </summary>
    internal static byte[] RebaseCheckpoint(byte[] Bytes, double Origin, double Clock)
    {
        var Progress = Decode(RestoreCheckpoint(Bytes, Origin));
        return EncodeCheckpoint(Progress, Clock);
    }

    /// <summary>
    /// Returns plain progress bytes with no clock header, shifted by the time elapsed since
    /// capture. For example, saved at 12.5 and restored at 20 gives ShiftOrigin(7.5). NaN, infinite
    /// or negative headers and leftover bytes raise InvalidDataException.
    /// </summary>
    private static byte[] RestoreCheckpoint(byte[] Bytes, double Clock)
    {
        using var Stream = new MemoryStream(Bytes, false);
        using var Reader = new BinaryReader(Stream);
        double OriginalClock = Reader.ReadDouble();
        if (double.IsNaN(OriginalClock) || double.IsInfinity(OriginalClock) || OriginalClock < 0)
            throw new InvalidDataException("Climbing fixture checkpoint clock is invalid.");
        var Progress = NativeClimbingFixtureProgress.Read(Reader);
        if (Stream.Position != Stream.Length)
            throw new InvalidDataException("Climbing fixture checkpoint has trailing bytes.");
        return Encode(Progress.ShiftOrigin(Clock - OriginalClock));
    }

    /// <summary>
    /// The payload must be consumed exactly; any extra byte is rejected rather than ignored.
    /// </summary>
    private static NativeClimbingFixtureProgress Decode(byte[] Bytes)
    {
        using var Stream = new MemoryStream(Bytes, false);
        using var Reader = new BinaryReader(Stream);
        var Progress = NativeClimbingFixtureProgress.Read(Reader);
        if (Stream.Position != Stream.Length)
            throw new InvalidDataException("Climbing fixture progress has trailing bytes.");
        return Progress;
    }

    /// <summary>
    /// Matches entries by reference to the occurrence. A registration that exists but is not ready
    /// is skipped, while a null registration still lets the binding be admitted.
    /// </summary>
    internal void Admit(FeatureOccurrence Occurrence, Transform? Root = null)
    {
        foreach (var (Owner, Binding, Registration, _) in Fixtures.Values)
        {
            if (!ReferenceEquals(Owner, Occurrence))
                continue;
            if (Registration is { Ready: false })
                continue;
            // With an explicit root, ownership is containment under it. Otherwise the hooked
            // generation decides whether the occurrence container owns the authoring transform.
            bool Owned = Root != null
                ? TransformOwnership.Contains(Root, Binding.Authoring.transform)
                : Run.HookedGeneration.OwnedByOuter(Occurrence.Container, Binding.Authoring.transform);
            if (Owned) Binding.Admit();
        }
    }

    /// <summary>
    /// Removes entries under Root, and also entries whose key compares equal to null under Unity's
    /// equality, which includes destroyed components.
    /// </summary>
    internal void Retire(GameObject Root)
    {
        var Removed = new List<Component>();
        List<Exception>? Failures = null;
        // Keys are collected and removed after the loop because the dictionary cannot change while
        // it is being enumerated.
        foreach (var Pair in Fixtures)
        {
            if (Pair.Key != null && !TransformOwnership.Contains(Root.transform, Pair.Key.transform))
                continue;
            if (Pair.Value.Registration is { } Registration)
                CleanupOperations.Capture(ref Failures, Registration.Dispose);
            CleanupOperations.Capture(ref Failures, Pair.Value.Binding.Retire);
            Removed.Add(Pair.Key);
        }
        foreach (var Component in Removed) Fixtures.Remove(Component);
        // Forgetting these occurrences lets a later Enroll bind their non-generated fixtures
        // again.
        StableOccurrences.RemoveWhere(Occurrence =>
            Occurrence.Container == null || TransformOwnership.Contains(Root.transform, Occurrence.Container));
        GeneratedGeometryBudget.ThrowFailures(Failures);
    }

    /// <summary>
    /// Same teardown as Retire, applied to every entry regardless of ownership.
    /// </summary>
    internal void Clear()
    {
        List<Exception>? Failures = null;
        foreach (var Entry in Fixtures.Values)
        {
            if (Entry.Registration is { } Registration)
                CleanupOperations.Capture(ref Failures, Registration.Dispose);
            CleanupOperations.Capture(ref Failures, Entry.Binding.Retire);
        }
        Fixtures.Clear();
        StableOccurrences.Clear();
        GeneratedGeometryBudget.ThrowFailures(Failures);
    }

    private static bool OwnedMountedTool(ShittyPiton Source)
    {
        // GetComponentInParent also checks the piton's own GameObject.
        var Owner = Source.GetComponentInParent<JalletixRestPointAuthoring>();
        return Owner is not null && Owner.Profile == JalletixRestPointProfile.NativeFragileMountedTool;
    }

    private static bool OwnedBreakableAnchor(BreakableRopeAnchor Source)
    {
        // Only rope authoring on the anchor's own GameObject counts; parents are not searched.
        return Source.TryGetComponent<JalletixHangingRopeAuthoring>(out var Owner) &&
            Owner.AnchorBehavior == JalletixRopeAnchorBehavior.NativeBreakableAnchor;
    }

    /// <summary>
    /// The first generated fixture in contract order whose TryBindGenerated accepts the component
    /// wins. If none accepts it, an exception is thrown.
    /// </summary>
    private void BindGenerated(Component Authoring, BiomeAuthoringContract Contract, FeatureOccurrence Occurrence)
    {
        if (Fixtures.ContainsKey(Authoring)) return;
        foreach (var Fixture in Contract.ClimbingFixtures)
        {
            if (!Fixture.Generated || !Fixture.TryBindGenerated(Authoring, Contract.Id, Run.NativeSpawns, Occurrence,
                out var Binding))
                continue;
            Bind(Binding, Occurrence);
            return;
        }
        throw new InvalidOperationException("A generated climbing fixture has no sealed candidate binding.");
    }

    private void Bind(NativeClimbingFixtureBinding Binding, FeatureOccurrence Occurrence)
    {
        // Generated placement keys already carry occurrence, biome, output, and anchor identity.
        // Do not reuse that key for another native owner; that aliases terminal principals.
        string SourceKey = Run.NativeSpawns.InteractionSourceKey(Binding.Authoring, Occurrence);
        // A clock that cannot be read yet falls back to 0.
        var Initial = Binding.Initialize(NativeSpawnAdmission.InteractionSourceSeed(Occurrence, SourceKey),
            Run.ReadPresentationClock().GetValueOrDefault());
        var Registration = Initial == null ? null : Run.WorldInteractions.Register(SourceKey, 1, Encode(Initial),
            (Bytes, Replay) =>
        {
            // Apply always updates the binding's state, but hooks are emitted only when the
            // presentation occurrence is this one.
            var (Rest, Eye, Lock) = Binding.Apply(Decode(Bytes), Replay);
            if (!ReferenceEquals(AuthoringRuntime.PresentationOccurrence?.Slot.Occurrence, Occurrence))
                return;
            Emit(Rest);
            Emit(Eye);
            Emit(Lock);
        }, Clock => EncodeCheckpoint(Binding.Capture(Clock), Clock), (Bytes, Clock) =>
            RestoreCheckpoint(Bytes, Clock), null);
        var Request = Registration == null ? null : (Action<NativeClimbingFixtureProgress>)(Progress =>
            Registration.Request(Encode(Progress)));
        // Add throws on a duplicate key. BindGenerated's ContainsKey check and StableOccurrences
        // keep each path from binding twice.
        Fixtures.Add(Binding.Authoring, (Occurrence, Binding, Registration, Request));
    }

    /// <summary>
    /// Empty hooks are ignored; any other hook goes to both the regular emit and the stinger.
    /// </summary>
    internal static void Emit(string Hook)
    {
        if (Hook.Length == 0) return;
        AuthoringRuntime.Emit(Hook);
        AuthoringRuntime.EmitStinger(Hook);
    }

    [HarmonyLib.HarmonyPatch(typeof(Rope), "OnMasterClientSwitched")]
    private static class FixedRopeMasterChange
    {
        /// <summary>
        /// A Harmony prefix that returns false skips the original method, so owned fixture ropes
        /// keep their ownership on a master-client switch.
        /// </summary>
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Rope __instance)
        {
            return !NativeSpawnAdmission.OwnsFixtureOutput(__instance.photonView);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Rope), "OnOwnershipTransfered")]
    private static class FixedRopeOwnershipChange
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Rope __instance, Photon.Pun.PhotonView targetView)
        {
            // Transfers of unrelated views, or of views this code does not own, still run
            // natively.
            return targetView != __instance.photonView ||
                !NativeSpawnAdmission.OwnsFixtureOutput(targetView);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(Rope), "Update")]
    private static class PendingRopeSimulation
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Rope __instance)
        {
            // Preserve simulation shutdown while keeping the ordinary visual update away
            // from unfinished fixture commands. This order does not depend on Rope's private layout.
            return NativeSpawnAdmission.FixtureOutputReady(__instance.photonView);
        }
    }

    /// <summary>
    /// Physics is held back under the same readiness rule as the visual Update.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Rope), "FixedUpdate")]
    private static class PendingRopePhysics
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Rope __instance)
        {
            return NativeSpawnAdmission.FixtureOutputReady(__instance.photonView);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ShittyPiton), "Start")]
    private static class OwnedMountedStart
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(ShittyPiton __instance)
        {
            // Native start, update and crack logic is suppressed only for pitons under a fragile
            // mounted-tool rest point.
            return !OwnedMountedTool(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ShittyPiton), "Update")]
    private static class OwnedMountedUpdate
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(ShittyPiton __instance)
        {
            return !OwnedMountedTool(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ShittyPiton), "RPCA_StartBreaking")]
    private static class OwnedMountedCrack
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(ShittyPiton __instance)
        {
            return !OwnedMountedTool(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ShittyPiton), "RPCA_Break")]
    private static class OwnedMountedBreak
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(ShittyPiton __instance)
        {
            // Owned pitons break only if their rest-point binding allows it. Having no run, or no
            // matching binding, blocks the break.
            if (!OwnedMountedTool(__instance)) return true;
            var Run = Map.CurrentRun;
            if (Run == null) return false;
            foreach (var Entry in Run.ClimbingFixtures.Fixtures.Values)
            {
                if (Entry.Binding is NativeClimbingFixtureBinding.RestPoint { } Rest && Rest.Owns(__instance))
                    return Rest.NativeBreakAllowed;
            }
            return false;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ClimbHandle), "RPCA_Hang")]
    private static class TerminalMountedHang
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(ClimbHandle __instance)
        {
            var Owner = __instance.GetComponentInParent<JalletixRestPointAuthoring>();
            // Handles outside a fragile mounted-tool rest point hang natively; owned ones follow
            // the binding's AcceptsHang, and anything unresolved is refused.
            if (Owner == null || Owner.Profile != JalletixRestPointProfile.NativeFragileMountedTool) return true;
            var Run = Map.CurrentRun;
            if (Run == null) return false;
            foreach (var Entry in Run.ClimbingFixtures.Fixtures.Values)
            {
                if (Entry.Binding is NativeClimbingFixtureBinding.RestPoint { } Rest && Rest.Owns(__instance))
                    return Rest.AcceptsHang;
            }
            return false;
        }
    }

    // The same shared class also drives the ordinary carry anchor. Rest it only for JALLETIX's rope.
    [HarmonyLib.HarmonyPatch(typeof(BreakableRopeAnchor), "Start")]
    private static class OwnedAnchorStart
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(BreakableRopeAnchor __instance)
        {
            return !OwnedBreakableAnchor(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(BreakableRopeAnchor), "Update")]
    private static class OwnedAnchorUpdate
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(BreakableRopeAnchor __instance)
        {
            return !OwnedBreakableAnchor(__instance);
        }
    }

    // Rope resolves attachment first and waits for its generated totem. This Hang refusal is
    // only defense in depth; it must not be the admission or planted-state boundary.
    [HarmonyLib.HarmonyPatch(typeof(Rope), "AttachToAnchor_Rpc")]
    private static class TerminalRopeAttachment
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(Rope __instance)
        {
            // Unlike the piton prefixes, unresolved cases here allow attachment. Refusal comes
            // only from a matching binding.
            if (!NativeSpawnAdmission.OwnsFixtureOutput(__instance.photonView)) return true;
            var Run = Map.CurrentRun;
            if (Run == null) return true;
            foreach (var Entry in Run.ClimbingFixtures.Fixtures.Values)
            {
                if (Entry.Binding is NativeClimbingFixtureBinding.HangingRope { } Rope && Rope.Owns(__instance))
                    return Rope.AcceptsAttachment;
            }
            return true;
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RopeAnchorWithRope), "SpawnRope")]
    private static class RestoredRopeSpooling
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix(RopeAnchorWithRope __instance)
        {
            // The native SpawnRope coroutine consumes its retained anchor before invoking this
            // method. Restore that edge before Execute inspects Rope.StartPoint or starts WaitUntil.
            var Run = Map.CurrentRun;
            // Each lookup is a linear scan of Fixtures, and only the first owning hanging-rope
            // binding gets FinishNativeSpawn.
            if (Run == null) return;
            foreach (var Entry in Run.ClimbingFixtures.Fixtures.Values)
            {
                if (Entry.Binding is NativeClimbingFixtureBinding.HangingRope { } Rope && Rope.Owns(__instance))
                {
                    Rope.FinishNativeSpawn();
                    return;
                }
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(RopeBoneVisualizer), "LateUpdate")]
    private static class PendingRopeAppearance
    {
        [HarmonyLib.HarmonyPrefix]
        private static bool Prefix(RopeBoneVisualizer __instance)
        {
            // Keep native hide/show decisions, but never let pending spool bones reach the meshes.
            return NativeSpawnAdmission.FixtureOutputReady(__instance.view);
        }
    }
}
