/*
 * Holds break progress for two kinds of climbing fixture, a fragile mounted tool and a breakable
 * hanging rope, as validated immutable snapshots that round-trip through a byte stream. It also
 * binds each snapshot to the live game components. A binding's Initialize must run before Apply or
 * Tick, because it seeds the intact snapshot from a seed and a clock. Capture projects the stored
 * snapshot forward to a clock. Tick lets the PhotonView owner detect load changes and break steps
 * and pass new snapshots to Request, and Apply writes an accepted snapshot into the native
 * components and returns effect hook names. Timers are kept as remaining amounts plus an Origin
 * clock, so readers subtract Origin from the current clock instead of updating every frame.
 */
using System;
using System.IO;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

namespace JALLETIX.Library;

/// <summary>
/// The base constructor checks the shared fields and each subclass checks its own, so every
/// instance satisfies its rules whether it is built in code or read from bytes. Invalid input
/// throws InvalidDataException.
/// </summary>
internal abstract class NativeClimbingFixtureProgress
{
    /// <summary>
    /// Phases are ordered by value, and both Apply methods use that order to reject a snapshot
    /// whose phase is lower than the current one.
    /// </summary>
    internal enum Phase : byte { Intact, Breaking, Broken }

    /// <summary>
    /// Emits the kind byte, then the phase byte, then the subclass fields in the exact order Read
    /// consumes them.
    /// </summary>
    internal abstract void Write(BinaryWriter Writer);
    /// <summary>
    /// Returns a copy with Origin moved by Offset, for example 100 shifted by -90 gives 10. The
    /// copy is validated again, so a non-finite result throws.
    /// </summary>
    internal abstract NativeClimbingFixtureProgress ShiftOrigin(double Offset);

    /// <summary>
    /// Read casts the raw phase byte without checking it, so an unknown value such as 3 is rejected
    /// here. Also rejected are a NaN or infinite Origin and a Broken snapshot still marked Loaded.
    /// </summary>
    private protected NativeClimbingFixtureProgress(Phase State, double Origin, bool Loaded)
    { if (State is not Phase.Intact and not Phase.Breaking and not Phase.Broken) throw new InvalidDataException("Climbing fixture phase is unsupported."); if (double.IsNaN(Origin) || double.IsInfinity(Origin) || (State == Phase.Broken && Loaded)) throw new InvalidDataException("Climbing fixture clock or terminal load is invalid."); this.State = State; this.Origin = Origin; this.Loaded = Loaded; }
    internal Phase State { get; }
    /// <summary>
    /// Clock at which the remaining timers were last measured; elapsed time is a later clock minus
    /// this value.
    /// </summary>
    internal double Origin { get; }
    /// <summary>
    /// Whether a climber held the fixture at Origin. Hang and break countdowns only advance while
    /// this is set.
    /// </summary>
    internal bool Loaded { get; }
    /// <summary>
    /// Reads the kind byte, then the phase byte, then the fields. C# evaluates constructor
    /// arguments left to right, so the reads follow the order Write used.
    /// </summary>
    internal static NativeClimbingFixtureProgress Read(BinaryReader Reader)
    { var Kind = Reader.ReadByte(); var State = (Phase)Reader.ReadByte();
      // Kind 0 is a mounted tool and kind 1 a rope anchor; any other kind throws.
      return Kind switch
      { 0 => new MountedTool(State, Reader.ReadSingle(), Reader.ReadSingle(), Reader.ReadInt32(), Reader.ReadSingle(), Reader.ReadDouble(), Reader.ReadBoolean()), 1 => new RopeAnchor(State, Reader.ReadSingle(), Reader.ReadSingle(), Reader.ReadSingle(), Reader.ReadDouble(), Reader.ReadBoolean()), _ => throw new InvalidDataException("Climbing fixture progress kind is unsupported.") }; }
    /// <summary>
    /// Range checks alone would let NaN through, because NaN compares false both below and above a
    /// limit.
    /// </summary>
    private static bool Finite(float Value) => !float.IsNaN(Value) && !float.IsInfinity(Value);

    /// <summary>
    /// Rules: HangRemaining is 0 to 5, CrackScale 0 to 3, CracksRemaining 0 to 4, and SinceCrack is
    /// non-negative. Intact means scale 0 with 4 cracks left, and any later phase has no hang time.
    /// Breaking keeps at least one crack, while Broken has zero cracks and zero SinceCrack.
    /// CrackScale must equal (4 - CracksRemaining) * 0.75 exactly, so 2 cracks left requires 1.5;
    /// multiples of 0.75 are exact in float, which makes the equality test workable.
    /// </summary>
    internal sealed class MountedTool : NativeClimbingFixtureProgress
    { internal MountedTool(Phase State, float HangRemaining, float CrackScale, int CracksRemaining, float SinceCrack, double Origin = 0d, bool Loaded = false) : base(State, Origin, Loaded) { if (!Finite(HangRemaining) || HangRemaining is < 0f or > 5f || !Finite(CrackScale) || CrackScale is < 0f or > 3f || CracksRemaining is < 0 or > 4 || !Finite(SinceCrack) || SinceCrack < 0f || (State == Phase.Intact && (CrackScale != 0f || CracksRemaining != 4)) || (State != Phase.Intact && (HangRemaining != 0f || (State == Phase.Breaking && CracksRemaining == 0) || (State == Phase.Broken && (CracksRemaining != 0 || SinceCrack != 0f))) ) || CrackScale != (4 - CracksRemaining) * 0.75f) throw new InvalidDataException("Mounted tool progress is outside its native timing or crack range."); this.HangRemaining = HangRemaining; this.CrackScale = CrackScale; this.CracksRemaining = CracksRemaining; this.SinceCrack = SinceCrack; }
        /// <summary>
        /// Load time left before an intact tool starts breaking, measured at Origin.
        /// </summary>
        internal float HangRemaining { get; }
        internal float CrackScale { get; }
        /// <summary>
        /// Counts down from 4; reaching 0 is the Broken step.
        /// </summary>
        internal int CracksRemaining { get; }
        /// <summary>
        /// Time since the last crack, measured at Origin; the owner requests the next crack once it
        /// exceeds 1.5.
        /// </summary>
        internal float SinceCrack { get; }
        /// <summary>
        /// Layout for kind 0: phase, three floats with the int between them as listed, double
        /// Origin, bool Loaded.
        /// </summary>
        internal override void Write(BinaryWriter Writer) { Writer.Write((byte)0); Writer.Write((byte)State); Writer.Write(HangRemaining); Writer.Write(CrackScale); Writer.Write(CracksRemaining); Writer.Write(SinceCrack); Writer.Write(Origin); Writer.Write(Loaded); }
        internal override NativeClimbingFixtureProgress ShiftOrigin(double Offset) => new MountedTool(State, HangRemaining, CrackScale, CracksRemaining, SinceCrack, Origin + Offset, Loaded);
    }

    /// <summary>
    /// Rules: all floats are finite and non-negative, and StartSegments is below 40. Intact has no
    /// animation time and no start segments. Once breaking or broken, StartSegments is at least 1
    /// and BreakRemaining is 0.
    /// </summary>
    internal sealed class RopeAnchor : NativeClimbingFixtureProgress
    { internal RopeAnchor(Phase State, float BreakRemaining, float Elapsed, float StartSegments, double Origin = 0d, bool Loaded = false) : base(State, Origin, Loaded) { if (!Finite(BreakRemaining) || BreakRemaining < 0f || !Finite(Elapsed) || Elapsed < 0f || !Finite(StartSegments) || StartSegments < 0f || StartSegments >= 40f || (State == Phase.Intact && (Elapsed != 0f || StartSegments != 0f)) || (State != Phase.Intact && (StartSegments < 1f || BreakRemaining != 0f))) throw new InvalidDataException("Breakable Rope progress is outside its native timing or segment range."); this.BreakRemaining = BreakRemaining; this.Elapsed = Elapsed; this.StartSegments = StartSegments; }
        /// <summary>
        /// Loaded time left before the rope starts breaking, measured at Origin.
        /// </summary>
        internal float BreakRemaining { get; }
        /// <summary>
        /// Break animation time already played at Origin; bindings cap it at the marker's
        /// BreakAnimationSeconds.
        /// </summary>
        internal float Elapsed { get; }
        /// <summary>
        /// Segment count at which the break animation starts, fixed when breaking begins.
        /// </summary>
        internal float StartSegments { get; }
        /// <summary>
        /// Layout for kind 1: phase, three floats, double Origin, bool Loaded.
        /// </summary>
        internal override void Write(BinaryWriter Writer) { Writer.Write((byte)1); Writer.Write((byte)State); Writer.Write(BreakRemaining); Writer.Write(Elapsed); Writer.Write(StartSegments); Writer.Write(Origin); Writer.Write(Loaded); }
        internal override NativeClimbingFixtureProgress ShiftOrigin(double Offset) => new RopeAnchor(State, BreakRemaining, Elapsed, StartSegments, Origin + Offset, Loaded);
    }
}

/// <summary>
/// Couples one authored component and its PhotonView to native objects. Each subclass keeps the
/// current snapshot and translates between it and those objects.
/// </summary>
internal abstract class NativeClimbingFixtureBinding
{
    /// <summary>
    /// Set by Admit and cleared by Retire. While false, Tick returns at once and Apply returns no
    /// hook names.
    /// </summary>
    protected bool Admitted;
    protected NativeClimbingFixtureBinding(Component Authoring, PhotonView View)
    { this.Authoring = Authoring; this.View = View; }
    internal Component Authoring { get; }
    protected PhotonView View { get; }
    internal bool IsAdmitted => Admitted;
    /// <summary>
    /// True while a snapshot exists that has not reached Broken.
    /// </summary>
    internal abstract bool HasWork { get; }
    /// <summary>
    /// Returns null when the fixture has no breakable part.
    /// </summary>
    internal abstract NativeClimbingFixtureProgress Initialize(int Seed, double Clock);
    /// <summary>
    /// Projects the stored snapshot to Clock without changing it; returns null when there is none.
    /// </summary>
    internal abstract NativeClimbingFixtureProgress Capture(double Clock);
    internal abstract (string Effect, string Warning, string Break) Apply(NativeClimbingFixtureProgress Progress, bool Replay);
    /// <summary>
    /// Tick never changes the stored snapshot. It only hands proposals to Request, and those take
    /// effect once they are passed to Apply.
    /// </summary>
    internal abstract void Tick(double Clock, float DeltaSeconds, bool CanRequest, Action<NativeClimbingFixtureProgress> Request);
    internal abstract void Admit(); internal abstract void Retire();

    /// <summary>
    /// Binds a climb handle and an optional fragile piton. The constructor gives both the shared
    /// PhotonView and forwards the handle's hang start and stop events to the piton.
    /// </summary>
    internal sealed class RestPoint : NativeClimbingFixtureBinding
    {
        /// <summary>
        /// Without Fragile, Initialize returns null, Tick returns at once and Apply throws.
        /// </summary>
        private readonly ClimbHandle Handle; private readonly BoxCollider Interaction; private readonly ShittyPiton Fragile;
        private readonly GameObject NativeModel; private NativeClimbingFixtureProgress.MountedTool Progress;
        /// <summary>
        /// True only while Apply runs the piton's RPCA_Break; exposed through NativeBreakAllowed.
        /// </summary>
        private bool PresentingBreak;
        internal RestPoint(JalletixRestPointAuthoring Authoring, ClimbHandle Handle, PhotonView View, BoxCollider Interaction, ShittyPiton Fragile = null, GameObject NativeModel = null) : base(Authoring, View)
        { this.Handle = Handle; this.Interaction = Interaction; this.Fragile = Fragile; this.NativeModel = NativeModel; Handle.view = View; if (Fragile) { Fragile.handle = Handle; Fragile.view = View; Handle.onHangStart += Fragile.OnHang; Handle.onHangStop += Fragile.OnHangStop; } }
        internal override NativeClimbingFixtureProgress Initialize(int Seed, double Clock)
        {
            if (!Fragile) return null;
            // Saves Unity's global random state and reseeds it, so every peer using the same Seed
            // draws the same hang time between 1 and 5. The finally block restores the saved
            // state.
            var Random = UnityEngine.Random.state;
            // SinceCrack starts at 10, above the 1.5 interval, and Breaking inherits it. As a
            // result, the first crack is requested on the first owner tick after breaking begins,
            // provided the load does not change.
            try { UnityEngine.Random.InitState(Seed); Progress = new(NativeClimbingFixtureProgress.Phase.Intact, UnityEngine.Random.Range(1f, 5f), 0f, 4, 10f, Clock); }
            finally { UnityEngine.Random.state = Random; }
            return Progress;
        }
        internal override NativeClimbingFixtureProgress Capture(double Clock)
        {
            var Current = Progress; if (Current == null) return null;
            // Load time only counts while Loaded. Example: HangRemaining 3, Origin 10, loaded,
            // Clock 11.2 gives 1.8 with Origin 11.2; when unloaded, 3 is kept and only Origin
            // moves.
            var Elapsed = Current.Loaded ? (float)Math.Max(0, Clock - Current.Origin) : 0f;
            // SinceCrack grows only in Breaking, and only under load because Elapsed is otherwise
            // 0.
            return new NativeClimbingFixtureProgress.MountedTool(Current.State, Mathf.Max(0, Current.HangRemaining - Elapsed), Current.CrackScale,
                Current.CracksRemaining, Current.State == NativeClimbingFixtureProgress.Phase.Breaking ? Current.SinceCrack + Elapsed : Current.SinceCrack, Clock, Current.Loaded);
        }
        internal override (string Effect, string Warning, string Break) Apply(NativeClimbingFixtureProgress State, bool Replay)
        {
            // Progress must already be set by Initialize. Equal phases are accepted for load and
            // timer updates.
            if (!Fragile || State is not NativeClimbingFixtureProgress.MountedTool Target || Target.State < Progress.State)
                throw new InvalidDataException("Mounted tool progress does not match its live recipe or terminal state.");
            var Old = Progress;
            var Marker = (JalletixRestPointAuthoring)Authoring;
            // Hook names are edge-triggered against Old: Effect when load starts, Warning on
            // Intact to Breaking, Break on first entry to Broken.
            var Result = Replay || !Admitted ? (string.Empty, string.Empty, string.Empty)
                : (!Old.Loaded && Target.Loaded ? Marker.HangHook : string.Empty,
                    Old.State == NativeClimbingFixtureProgress.Phase.Intact && Target.State == NativeClimbingFixtureProgress.Phase.Breaking ? Marker.WarningHook : string.Empty,
                    Old.State != NativeClimbingFixtureProgress.Phase.Broken && Target.State == NativeClimbingFixtureProgress.Phase.Broken ? Marker.BreakHook : string.Empty);
            // The piton's own fields are overwritten from the snapshot so its native logic agrees
            // with it.
            Progress = Target;
            Fragile.totalSecondsOfHang = Target.HangRemaining;
            Fragile.sinceCrack = Target.SinceCrack;
            Fragile.crackScale = Target.CrackScale;
            Fragile.cracksToBreak = Target.CracksRemaining;
            // isBreaking stays true once Broken, and disabled is set only for Broken.
            Fragile.isBreaking = Target.State != NativeClimbingFixtureProgress.Phase.Intact;
            Fragile.disabled = Target.State == NativeClimbingFixtureProgress.Phase.Broken;
            if (Target.State == NativeClimbingFixtureProgress.Phase.Intact) return Result;
            if (Target.State == NativeClimbingFixtureProgress.Phase.Breaking)
            {
                Fragile.crack.SetActive(true);
                // A replay has no earlier frames to animate, so it jumps straight to the target
                // scale. A live first Breaking step starts at zero so Tick can grow it. A later
                // live step that lost a crack plays the crack sounds.
                if (Replay) Fragile.crack.transform.localScale = Vector3.one * Target.CrackScale;
                else if (Old.State == NativeClimbingFixtureProgress.Phase.Intact) Fragile.crack.transform.localScale = Vector3.zero;
                else if (Target.CracksRemaining < Old.CracksRemaining) foreach (var Sound in Fragile.cracKSFX) Sound.Play(Handle.transform.position);
                return Result;
            }
            // Disables interaction and detaches any climber on every Broken apply, repeats
            // included.
            Interaction.enabled = false; Detach();
            // Hiding the model and presenting the break happen only on entry to Broken.
            if (Old.State == NativeClimbingFixtureProgress.Phase.Broken) return Result;
            Marker.ModelRoot.SetActive(false);
            // Live: plays the sounds, then runs the piton's break with PresentingBreak set, and
            // resets the flag in finally. Replay only deactivates the handle's children.
            if (!Replay)
            { foreach (var Sound in Fragile.cracKSFX) Sound.Play(Handle.transform.position); PresentingBreak = true; try { Fragile.RPCA_Break(); } finally { PresentingBreak = false; } }
            else foreach (Transform Child in Handle.transform) Child.gameObject.SetActive(false);
            return Result;
        }
        internal override void Tick(double Clock, float DeltaSeconds, bool CanRequest, Action<NativeClimbingFixtureProgress> Request)
        {
            // Non-owner peers still animate the crack; only the owner proposes changes.
            if (!Fragile || !Admitted || Progress.State == NativeClimbingFixtureProgress.Phase.Broken) return;
            // Eases toward the target scale; with DeltaSeconds 0.02 each call covers 30% of the
            // remaining gap.
            if (Progress.State == NativeClimbingFixtureProgress.Phase.Breaking) Fragile.crack.transform.localScale = Vector3.Lerp(Fragile.crack.transform.localScale, Vector3.one * Progress.CrackScale, DeltaSeconds * 15);
            if (!CanRequest || !View.IsMine) return;
            var Old = Progress;
            // Same projection Capture uses.
            var Elapsed = Old.Loaded ? (float)Math.Max(0, Clock - Old.Origin) : 0f;
            var RemainingHang = Mathf.Max(0f, Old.HangRemaining - Elapsed);
            var SinceCrack = Old.SinceCrack + (Old.State == NativeClimbingFixtureProgress.Phase.Breaking ? Elapsed : 0f);
            // Loaded only when the hanger's current handle is this one, so a stale hanger
            // reference reads as unloaded.
            var Climber = Handle.hanger && Handle.hanger.data.currentClimbHandle == Handle;
            // A load change wins and only rebases timers. Otherwise an intact tool whose hang time
            // has run out under load becomes Breaking with 4 cracks. A breaking tool more than 1.5
            // past its last crack loses one crack.
            if (Climber != Old.Loaded) Request(new NativeClimbingFixtureProgress.MountedTool(Old.State, RemainingHang, Old.CrackScale, Old.CracksRemaining, SinceCrack, Clock, Climber));
            else if (Old.State == NativeClimbingFixtureProgress.Phase.Intact)
            { if (Climber && RemainingHang == 0) Request(new NativeClimbingFixtureProgress.MountedTool(NativeClimbingFixtureProgress.Phase.Breaking, 0f, 0f, 4, SinceCrack, Clock, true)); }
            else if (SinceCrack > 1.5f)
            { var Remaining = Old.CracksRemaining - 1;
              // Example: 1 crack left at scale 2.25 becomes 0 at 3.0, which is Broken. Broken may
              // not be Loaded, so Loaded is false on that step.
              Request(new NativeClimbingFixtureProgress.MountedTool(Remaining == 0 ? NativeClimbingFixtureProgress.Phase.Broken : NativeClimbingFixtureProgress.Phase.Breaking, 0f, Old.CrackScale + 0.75f, Remaining, 0f, Clock, Remaining != 0 && Climber)); }
        }
        /// <summary>
        /// A handle without piton has no snapshot and so no work.
        /// </summary>
        internal override bool HasWork => Progress != null && Progress.State != NativeClimbingFixtureProgress.Phase.Broken;
        /// <summary>
        /// Needs a non-zero ViewID; interaction stays off for a broken tool.
        /// </summary>
        internal override void Admit()
        { if (View.ViewID == 0) throw new InvalidOperationException("Rest Point interaction needs its admitted PhotonView."); Admitted = true; Interaction.enabled = Progress == null || Progress.State != NativeClimbingFixtureProgress.Phase.Broken; }
        /// <summary>
        /// Each Unity object is tested before use, so retiring after some of them were destroyed
        /// does not touch them.
        /// </summary>
        internal override void Retire()
        { Admitted = false; if (Fragile is not null) { if (Handle) { Handle.onHangStart -= Fragile.OnHang; Handle.onHangStop -= Fragile.OnHangStop; } if (Fragile.crack) Object.Destroy(Fragile.crack); if (Fragile.vfx) Object.Destroy(Fragile.vfx); } if (NativeModel) Object.Destroy(NativeModel); if (!Handle) return; if (Interaction) Interaction.enabled = false; Detach(); }
        /// <summary>
        /// If the hanger now holds another handle, only the stale reference is cleared. Otherwise a
        /// local climber cancels its hold, and if the handle still names that climber, RPCA_UnHang
        /// releases it.
        /// </summary>
        private void Detach()
        { var Climber = Handle.hanger; if (!Climber) return;
          if (Climber.data.currentClimbHandle != Handle) { Handle.hanger = null; return; }
          if (Climber.IsLocal) Climber.refs.climbing.CancelHandle(false); if (Handle.hanger == Climber) Handle.RPCA_UnHang(Climber.photonView); }
        internal bool Owns(ShittyPiton Source) => Source == Fragile;
        internal bool Owns(ClimbHandle Source) => Source == Handle;
        /// <summary>
        /// Only Broken refuses; a missing snapshot accepts once admitted.
        /// </summary>
        internal bool AcceptsHang => Admitted && Progress is not { State: NativeClimbingFixtureProgress.Phase.Broken };
        internal bool NativeBreakAllowed => PresentingBreak;
    }

    /// <summary>
    /// Binds a rope anchor and an optional breakable part. The constructor enrolls the anchor with
    /// the spawn admission, passing BindPeer and ReleaseLocal as its callbacks.
    /// </summary>
    internal sealed class HangingRope : NativeClimbingFixtureBinding
    {
        /// <summary>
        /// Spawned by Admit on the owner and retired by Retire.
        /// </summary>
        private readonly RopeAnchorWithRope Provider; private readonly NativeSpawnAdmission.NativeFixtureSource Output;
        private readonly JalletixHangingRopeAuthoring Marker; private readonly BreakableRopeAnchor Breakable; private readonly NativeRopeAppearance Appearance;
        private NativeClimbingFixtureProgress.RopeAnchor Progress;
        internal HangingRope(JalletixHangingRopeAuthoring Authoring, RopeAnchorWithRope Provider, PhotonView View, GameObject NativePrefab, NativeSpawnAdmission Admission, FeatureOccurrence Occurrence, BreakableRopeAnchor Breakable = null, NativeRopeAppearance Appearance = null) : base(Authoring, View)
        { this.Provider = Provider; Marker = Authoring; this.Breakable = Breakable; this.Appearance = Appearance; Output = Admission.EnrollFixture(Occurrence, Provider, Authoring.Id, NativePrefab, BindPeer, ReleaseLocal); }
        internal override NativeClimbingFixtureProgress Initialize(int Seed, double Clock)
        {
            if (!Breakable) return null;
            var Random = UnityEngine.Random.state;
            // Break time is drawn between the marker's minimum and maximum under the same seeded,
            // restored random state.
            try { UnityEngine.Random.InitState(Seed); Progress = new(NativeClimbingFixtureProgress.Phase.Intact, UnityEngine.Random.Range(Marker.BreakTimeMinimum, Marker.BreakTimeMaximum), 0, 0, Clock); }
            finally { UnityEngine.Random.state = Random; }
            Breakable.anchor = Provider; Breakable.photonView = View;
            return Progress;
        }
        internal override NativeClimbingFixtureProgress Capture(double Clock)
        { var Current = Progress; if (Current == null) return null; var Elapsed = (float)Math.Max(0, Clock - Current.Origin);
          return new NativeClimbingFixtureProgress.RopeAnchor(Current.State, Mathf.Max(0, Current.BreakRemaining - (Current.Loaded ? Elapsed : 0f)),
              Current.State == NativeClimbingFixtureProgress.Phase.Breaking ? Mathf.Min(Marker.BreakAnimationSeconds, Current.Elapsed + Elapsed) : Current.Elapsed, Current.StartSegments, Clock, Current.Loaded); }
        internal override (string Effect, string Warning, string Break) Apply(NativeClimbingFixtureProgress State, bool Replay)
        {
            // Also checks the snapshot against the marker: break time above the maximum, animation
            // time above its length, and start segments above Segments + DropSegments are
            // rejected.
            if (!Breakable || State is not NativeClimbingFixtureProgress.RopeAnchor Target || Target.BreakRemaining > Marker.BreakTimeMaximum || Target.Elapsed > Marker.BreakAnimationSeconds || (Target.State != NativeClimbingFixtureProgress.Phase.Intact && Target.StartSegments > Marker.Segments + Marker.DropSegments) || Target.State < Progress.State)
                throw new InvalidDataException("Breakable Rope progress does not match its live timing, segment or terminal recipe.");
            var Old = Progress;
            // Stops every coroutine on the anchor the first time the rope leaves Intact.
            if (Progress.State == NativeClimbingFixtureProgress.Phase.Intact && Target.State != NativeClimbingFixtureProgress.Phase.Intact) Provider.StopAllCoroutines();
            Progress = Target; Breakable.willBreakInTime = Target.BreakRemaining; Breakable.isBreaking = Target.State != NativeClimbingFixtureProgress.Phase.Intact;
            ApplyRopeProgress(Target);
            // Ropes have no Effect hook; Warning and Break follow the same edges as the tool.
            return Replay || !Admitted ? (string.Empty, string.Empty, string.Empty)
                : (string.Empty, Old.State == NativeClimbingFixtureProgress.Phase.Intact && Target.State == NativeClimbingFixtureProgress.Phase.Breaking ? Marker.WarningHook : string.Empty,
                    Old.State != NativeClimbingFixtureProgress.Phase.Broken && Target.State == NativeClimbingFixtureProgress.Phase.Broken ? Marker.BreakHook : string.Empty);
        }
        /// <summary>
        /// Elapsed overrides the snapshot's animation time for per-frame playback. Nothing happens
        /// while Intact or before a rope exists.
        /// </summary>
        private void ApplyRopeProgress(NativeClimbingFixtureProgress.RopeAnchor State, float? Elapsed = null)
        {
            if (State == null || State.State == NativeClimbingFixtureProgress.Phase.Intact || !Provider.rope)
                return;
            var Rope = Provider.rope;
            // Adds one segment over the first 0.5 of animation time, and Mathf.Lerp clamps.
            // StartSegments 12 gives 12.5 at 0.25 and 13 from 0.5 onward.
            Rope.Segments = Mathf.Lerp(State.StartSegments, State.StartSegments + 1, (Elapsed ?? State.Elapsed) / 0.5f);
            if (State.State != NativeClimbingFixtureProgress.Phase.Broken)
                return;
            // Climbers are released first. The rope's owner then detaches it via Detach_Rpc if it
            // has segments, while other peers mark it unattached and clear the visualizer's start
            // transform.
            DetachClimbers(Rope);
            if (Rope.photonView.IsMine && Rope.GetRopeSegments().Count > 0)
                Rope.Detach_Rpc(Rope.Segments);
            else
            {
                Rope.attachmenState = Rope.ATTACHMENT.None;
                Rope.GetComponent<RopeBoneVisualizer>().StartTransform = null;
            }
        }
        internal override void Tick(double Clock, float DeltaSeconds, bool CanRequest, Action<NativeClimbingFixtureProgress> Request)
        {
            if (!Breakable || !Admitted || !Provider.rope || Progress.State == NativeClimbingFixtureProgress.Phase.Broken) return;
            var Rope = Provider.rope; var Old = Progress;
            var Elapsed = (float)Math.Max(0, Clock - Old.Origin);
            var Remaining = Mathf.Max(0f, Old.BreakRemaining - (Old.Loaded ? Elapsed : 0f));
            // Breaking plays on every admitted peer. Only the rope's owner requests Broken, once
            // the animation reaches full length, and Loaded defaults to false as Broken requires.
            if (Old.State == NativeClimbingFixtureProgress.Phase.Breaking)
            { var Value = Mathf.Min(Marker.BreakAnimationSeconds, Old.Elapsed + Elapsed); ApplyRopeProgress(Old, Value); if (CanRequest && Rope.photonView.IsMine && Value == Marker.BreakAnimationSeconds) Request(new NativeClimbingFixtureProgress.RopeAnchor(NativeClimbingFixtureProgress.Phase.Broken, 0f, Value, Old.StartSegments, Clock)); return; }
            // Ownership here is checked on the rope's view, not the anchor's.
            if (!CanRequest || !Rope.photonView.IsMine) return;
            var Climber = false;
            // A climber counts only while rope climbing and holding this rope.
            foreach (var Climbing in Rope.charactersClimbing) if (Climbing && Climbing.data.isRopeClimbing && Climbing.data.heldRope == Rope) { Climber = true; break; }
            // A load change wins. Otherwise an exhausted break time on a rope of at least one
            // segment starts Breaking with StartSegments = Segments + DropSegments, so 10 and 2
            // give 12, which must stay below 40.
            if (Climber != Old.Loaded) Request(new NativeClimbingFixtureProgress.RopeAnchor(Old.State, Remaining, Old.Elapsed, Old.StartSegments, Clock, Climber));
            else if (Remaining == 0 && Rope.Segments >= 1) Request(new NativeClimbingFixtureProgress.RopeAnchor(
                NativeClimbingFixtureProgress.Phase.Breaking, 0f, 0f, Rope.Segments + Marker.DropSegments, Clock));
        }
        internal override bool HasWork => Progress != null && Progress.State != NativeClimbingFixtureProgress.Phase.Broken;
        /// <summary>
        /// Needs a non-zero ViewID, and only the owner spawns the rope.
        /// </summary>
        internal override void Admit()
        { if (View.ViewID == 0) throw new InvalidOperationException("Hanging Rope creation needs its admitted anchor PhotonView."); Admitted = true; if (View.IsMine) Output.Spawn(); }
        /// <summary>
        /// Reapplies progress so a rope that appears while breaking or broken shows that state at
        /// once.
        /// </summary>
        private void BindPeer(GameObject Root) { Provider.ropeInstance = Root; Provider.rope = Root.GetComponent<Rope>(); Appearance?.Apply(Root); ApplyRopeProgress(Progress); }
        private void ReleaseLocal(GameObject Root)
        { if (Provider) Provider.StopAllCoroutines();
          // Anchor references are dropped only if they still point at this root, so a newer rope
          // stays bound.
          var Rope = Root ? Root.GetComponent<Rope>() : null; if (!Rope) return; DetachClimbers(Rope); Rope.Clear(true); if (Provider && Provider.ropeInstance == Root) { Provider.ropeInstance = null; Provider.rope = null; } }
        private static void DetachClimbers(Rope Rope)
        {
            // Walks backward, which keeps the loop valid if stopping a climber removes it from the
            // list.
            for (var Index = Rope.charactersClimbing.Count - 1; Index >= 0; Index--)
            { var Climber = Rope.charactersClimbing[Index]; if (!Climber || Climber.data.heldRope != Rope) continue;
              // Local climbers stop directly; remote ones are stopped through StopRopeClimbingRpc.
              if (Climber.IsLocal) Climber.refs.ropeHandling.Stop(); else Climber.refs.ropeHandling.StopRopeClimbingRpc(false); }
        }
        internal override void Retire() { if (Provider) Provider.StopAllCoroutines(); Admitted = false; Output.Retire(); }
        internal bool Owns(Rope Rope) => Provider && Provider.rope == Rope;
        internal bool Owns(RopeAnchorWithRope Source) => Source == Provider;
        /// <summary>
        /// Unlike AcceptsHang, this does not check Admitted.
        /// </summary>
        internal bool AcceptsAttachment => Progress is not { State: NativeClimbingFixtureProgress.Phase.Broken };
        /// <summary>
        /// After the native spawn finishes for a breaking or broken rope, stops the anchor's
        /// coroutines and reapplies progress so the rope matches the snapshot.
        /// </summary>
        internal void FinishNativeSpawn() { if (Progress == null || Progress.State == NativeClimbingFixtureProgress.Phase.Intact) return; Provider.StopAllCoroutines(); ApplyRopeProgress(Progress); }
    }
}
