/*
 * Holds each logical map slot's Peak completion state as three parallel arrays: a packed state
 * byte, the actor tied to the statue reward, and an output bit set. Instances never change after
 * construction. Each With method checks one transition against the caller's fixture and honor
 * flags, copies the arrays, edits one slot and rebuilds through the constructor, which revalidates
 * every slot. Serialize and TryRead carry the arrays, CanFollow rejects backward updates, and
 * Initial and CapturePersistent convert to and from the smaller quicksave encoding, which keeps no
 * actors or in-flight rewards.
 */
using System;

namespace JALLETIX.Library;

internal sealed class PeakCompletionProjection
{
  /// <summary>
  /// Outputs are bit sets limited to the low five bits; any value above 31 is rejected wherever an
  /// output is accepted.
  /// </summary>
  private const byte OutputMask = 31;

  /// <summary>
  /// Packed per-slot state: 0 marks a nonfixture slot, otherwise 1 + lit + 2 × honor + 4 × reward
  /// value, as built by Encode and read by TryDecode.
  /// </summary>
  private readonly byte[] States;
  /// <summary>
  /// Actor recorded when a reward is opened; it must stay 0 while the reward value is 0 and is kept
  /// unchanged through resolution and spending.
  /// </summary>
  private readonly int[] RewardActors;
  private readonly byte[] Outputs;
  /// <summary>
  /// Slot whose reward is in flight (opening, or resolved but not yet spent), or -1; the
  /// constructor guarantees there is at most one.
  /// </summary>
  private readonly int OpeningIndex;

  /// <summary>
  /// Validates every slot and throws ArgumentException on any malformed entry, which TryRead turns
  /// into a failed read. The arrays are cloned at the end, so later edits by the caller cannot
  /// reach this instance.
  /// </summary>
  private PeakCompletionProjection(bool[] FixtureSlots,
      bool[] HonorSlots,
      byte[] States,
      int[] RewardActors,
      byte[] Outputs)
  {
    if (HonorSlots.Length != FixtureSlots.Length ||
        States.Length != FixtureSlots.Length ||
        RewardActors.Length != FixtureSlots.Length ||
        Outputs.Length != FixtureSlots.Length)
      throw new ArgumentException("Peak completion arrays do not match the logical slot count.");

    var opening = -1;
    for (var index = 0; index < FixtureSlots.Length; index++)
    {
      var state = States[index];
      var actor = RewardActors[index];
      var output = Outputs[index];
      if (!FixtureSlots[index])
      {
        // Nonfixture slots must be entirely zero and may not be flagged as honor slots.
        if (state != 0 || actor != 0 || output != 0 || HonorSlots[index])
          throw new ArgumentException("A nonfixture slot carries Peak completion state.");
        continue;
      }

      // A fixture slot is rejected if its state byte falls outside 1..20, an honor flag is set on
      // a non-honor slot, an honor slot is lit before its honor is complete, the actor is
      // negative, the output exceeds the mask, or an actor is recorded while the reward value is
      // 0.
      if (!TryDecode(state, out var campfireLit, out var honorComplete, out var rewardState) ||
          (!HonorSlots[index] && honorComplete) ||
          (HonorSlots[index] && campfireLit && !honorComplete) ||
          actor < 0 ||
          output > OutputMask ||
          ((byte)rewardState == 0 && actor != 0))
        throw new ArgumentException("A Peak fixture slot carries malformed completion state.");
      // Every slot is scanned, so a second in-flight reward anywhere is caught and OpeningIndex
      // stays unambiguous.
      if (InFlight(rewardState))
      {
        if (opening >= 0)
          throw new ArgumentException("Peak completion state contains multiple opening rewards.");
        opening = index;
      }
    }

    this.States = (byte[])States.Clone();
    this.RewardActors = (int[])RewardActors.Clone();
    this.Outputs = (byte[])Outputs.Clone();
    OpeningIndex = opening;
  }

  internal int Length => States.Length;
  internal bool RewardOpening => OpeningIndex >= 0;
  internal int RewardOpeningIndex => OpeningIndex;

  /// <summary>
  /// Decoding fails on a nonfixture slot's 0 byte, so the result there is false; HonorComplete
  /// behaves the same way.
  /// </summary>
  internal bool CampfireLit(int Index)
  {
    RequireIndex(Index);
    return TryDecode(States[Index],
        out var value,
        out _,
        out _) && value;
  }

  internal bool HonorComplete(int Index)
  {
    RequireIndex(Index);
    return TryDecode(States[Index],
        out _,
        out var value,
        out _) && value;
  }

  /// <summary>
  /// A nonfixture slot reports Available because TryDecode fails on its 0 byte.
  /// </summary>
  internal PeakRewardState RewardState(int Index)
  {
    RequireIndex(Index);
    return TryDecode(States[Index],
        out _,
        out _,
        out var value)
        ? value
        : PeakRewardState.Available;
  }

  internal int RewardActor(int Index)
  {
    RequireIndex(Index);
    return RewardActors[Index];
  }

  internal byte OutputState(int Index)
  {
    RequireIndex(Index);
    return Outputs[Index];
  }

  /// <summary>
  /// Returns copies of the three arrays in the order TryRead expects, so the receiver cannot alter
  /// this instance.
  /// </summary>
  internal object[] Serialize()
  {
    return [(byte[])States.Clone(),
      (int[])RewardActors.Clone(),
      (byte[])Outputs.Clone()];
  }

  /// <summary>
  /// Requires a fixture slot, an output within the mask and, on honor slots, honor already
  /// complete. Repeating the call with the same output returns this instance. A new output must
  /// keep every bit already set. Example: stored 0b00101 with new 0b00111 passes, since 0b00101
  /// &amp; ~0b00111 is 0; new 0b00011 leaves 0b00100 and throws.
  /// </summary>
  internal PeakCompletionProjection WithCampfireLit(bool[] FixtureSlots,
      bool[] HonorSlots,
      int Index,
      byte OutputState)
  {
    if (!FixtureAt(FixtureSlots, Index) ||
        OutputState > OutputMask ||
        (HonorSlots[Index] && !HonorComplete(Index)))
      throw new InvalidOperationException(
          "Peak campfire completion targeted a nonfixture slot.");
    if (CampfireLit(Index) && OutputState == Outputs[Index])
      return this;
    if ((Outputs[Index] & ~OutputState) != 0)
      throw new InvalidOperationException(
          "Peak campfire output state regressed.");

    // Re-encoding keeps the honor flag and reward value and only sets the lit bit. Actors are
    // passed without cloning because the constructor copies them.
    var states = (byte[])States.Clone();
    var outputs = (byte[])Outputs.Clone();
    states[Index] = Encode(true,
        HonorComplete(Index),
        RewardState(Index));
    outputs[Index] = OutputState;
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        states,
        RewardActors,
        outputs);
  }

  /// <summary>
  /// Only honor slots accept this, and repeating it returns the same instance. Campfire and reward
  /// bits are carried over unchanged.
  /// </summary>
  internal PeakCompletionProjection WithHonorComplete(bool[] FixtureSlots,
      bool[] HonorSlots,
      int Index)
  {
    if (!FixtureAt(FixtureSlots, Index) || !HonorSlots[Index])
      throw new InvalidOperationException(
          "Scouts Honor completion targeted a non-honor fixture slot.");
    if (HonorComplete(Index)) return this;
    var states = (byte[])States.Clone();
    states[Index] = Encode(CampfireLit(Index),
        true,
        RewardState(Index));
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        states,
        RewardActors,
        Outputs);
  }

  /// <summary>
  /// Publishes a larger output set without touching the state byte, so the campfire need not be
  /// lit. The same no-regression rule as WithCampfireLit applies, and an unchanged value returns
  /// this instance.
  /// </summary>
  internal PeakCompletionProjection WithOutputs(bool[] FixtureSlots,
      bool[] HonorSlots,
      int Index,
      byte OutputState)
  {
    if (!FixtureAt(FixtureSlots, Index) ||
        OutputState > OutputMask ||
        (Outputs[Index] & ~OutputState) != 0)
      throw new InvalidOperationException(
          "Peak campfire output publication is invalid.");
    if (OutputState == Outputs[Index]) return this;
    var outputs = (byte[])Outputs.Clone();
    outputs[Index] = OutputState;
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        States,
        RewardActors,
        outputs);
  }

  /// <summary>
  /// Starts a reward only while no slot has one in flight and this slot's reward is Available; the
  /// actor must be non-negative. There is no early return, so a repeated call throws once the slot
  /// is Opening.
  /// </summary>
  internal PeakCompletionProjection WithRewardOpening(bool[] FixtureSlots,
      bool[] HonorSlots,
      int Index,
      int Actor)
  {
    if (!FixtureAt(FixtureSlots, Index) ||
        OpeningIndex >= 0 ||
        RewardState(Index) != PeakRewardState.Available ||
        Actor < 0)
      throw new InvalidOperationException(
          "Peak reward opening targeted an unavailable fixture slot.");
    var states = (byte[])States.Clone();
    var actors = (int[])RewardActors.Clone();
    states[Index] = Encode(CampfireLit(Index),
        HonorComplete(Index),
        PeakRewardState.Opening);
    actors[Index] = Actor;
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        states,
        actors,
        Outputs);
  }

  /// <summary>
  /// Moves an Opening reward to exactly OpeningReward or OpeningRevive and keeps the actor. The
  /// slot stays in flight, so OpeningIndex is unchanged.
  /// </summary>
  internal PeakCompletionProjection WithRewardResolution(bool[] FixtureSlots,
      bool[] HonorSlots,
      int Index,
      PeakRewardState Resolution)
  {
    if (!FixtureAt(FixtureSlots, Index) ||
        RewardState(Index) != PeakRewardState.Opening ||
        (Resolution != PeakRewardState.OpeningReward &&
                Resolution != PeakRewardState.OpeningRevive))
      throw new InvalidOperationException(
          "Peak reward resolution targeted a nonopening fixture slot.");
    var states = (byte[])States.Clone();
    states[Index] = Encode(CampfireLit(Index),
        HonorComplete(Index),
        Resolution);
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        states,
        RewardActors,
        Outputs);
  }

  /// <summary>
  /// Only a resolved reward can be spent. Spending ends the in-flight state, so the rebuilt
  /// projection has OpeningIndex -1 and a new reward may be opened. The actor stays recorded.
  /// </summary>
  internal PeakCompletionProjection WithRewardSpent(bool[] FixtureSlots,
      bool[] HonorSlots,
      int Index)
  {
    if (!FixtureAt(FixtureSlots, Index) ||
        RewardState(Index) is not
            (PeakRewardState.OpeningReward or PeakRewardState.OpeningRevive))
      throw new InvalidOperationException(
          "Peak reward completion targeted a nonopening fixture slot.");
    var states = (byte[])States.Clone();
    states[Index] = Encode(CampfireLit(Index),
        HonorComplete(Index),
        PeakRewardState.Spent);
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        states,
        RewardActors,
        Outputs);
  }

  /// <summary>
  /// Accepts this projection as a successor of Previous only if the slot counts match and every
  /// slot moves forward. A slot that was 0 must stay all zero, and a nonzero slot cannot become 0.
  /// Lit flags, honor flags and output bits cannot clear. The reward may stay put or advance one
  /// step along Available → Opening → OpeningReward or OpeningRevive → Spent. The actor must be 0
  /// while the reward stays Available and cannot change once opened.
  /// </summary>
  internal bool CanFollow(PeakCompletionProjection Previous)
  {
    if (Previous.States.Length != States.Length) return false;
    for (var index = 0; index < States.Length; index++)
    {
      if (Previous.States[index] == 0)
      {
        if (States[index] != 0 || RewardActors[index] != 0 ||
            Outputs[index] != 0)
          return false;
        continue;
      }
      if (States[index] == 0 ||
          (Previous.CampfireLit(index) && !CampfireLit(index)) ||
          (Previous.HonorComplete(index) && !HonorComplete(index)) ||
          (Previous.Outputs[index] & ~Outputs[index]) != 0)
        return false;
      var previous = Previous.RewardState(index);
      var current = RewardState(index);
      var previousActor = Previous.RewardActor(index);
      var actor = RewardActor(index);
      // Example: a slot that was OpeningReward with actor 7 may now show OpeningReward or Spent
      // with actor 7. OpeningRevive, Available or any other actor makes the result false.
      var valid = previous switch
      {
        PeakRewardState.Available => (current == PeakRewardState.Available &&
                actor == 0) ||
            current == PeakRewardState.Opening,
        PeakRewardState.Opening => (current == PeakRewardState.Opening &&
                actor == previousActor) ||
            (current is PeakRewardState.OpeningReward or
                PeakRewardState.OpeningRevive && actor == previousActor),
        PeakRewardState.OpeningReward => (current ==
                    PeakRewardState.OpeningReward &&
                actor == previousActor) ||
            (current == PeakRewardState.Spent &&
                actor == previousActor),
        PeakRewardState.OpeningRevive => (current ==
                    PeakRewardState.OpeningRevive &&
                actor == previousActor) ||
            (current == PeakRewardState.Spent &&
                actor == previousActor),
        PeakRewardState.Spent => current == PeakRewardState.Spent &&
            actor == previousActor,
        _ => throw new InvalidOperationException(
            $"Peak reward state {previous} is unsupported.")
      };
      if (!valid) return false;
    }

    return true;
  }

  /// <summary>
  /// Compares all three arrays with PhotonPropertyProtocol.SameValue; OpeningIndex is derived from
  /// States, so it needs no separate check.
  /// </summary>
  internal bool Same(PeakCompletionProjection Other)
  {
    return PhotonPropertyProtocol.SameValue(States, Other.States) &&
        PhotonPropertyProtocol.SameValue(RewardActors, Other.RewardActors) &&
        PhotonPropertyProtocol.SameValue(Outputs, Other.Outputs);
  }

  /// <summary>
  /// Refuses while a reward is in flight, so only Available and Spent remain, and they collapse to
  /// one spent bit. Actors are dropped, and honor completion is kept only on honor slots.
  /// Nonfixture slots stay 0, and outputs are copied as they are.
  /// </summary>
  internal PeakQuicksaveState CapturePersistent(bool[] FixtureSlots,
      bool[] HonorSlots)
  {
    if (OpeningIndex >= 0)
      throw new InvalidOperationException(
          "A quicksave cannot capture an opening Peak statue reward.");
    var states = new byte[States.Length];
    for (var index = 0; index < states.Length; index++)
    {
      if (!FixtureSlots[index]) continue;
      var reward = RewardState(index);
      // Example: lit, honor complete and Spent give 1 + 1 + 2 + 4 = 8, the largest persistent
      // value.
      states[index] = PersistentState(CampfireLit(index),
          HonorSlots[index] && HonorComplete(index),
          reward == PeakRewardState.Spent);
    }
    return new PeakQuicksaveState(states, (byte[])Outputs.Clone());
  }

  /// <summary>
  /// True only when no reward is in flight anywhere, this slot is lit and every bit of
  /// RequiredOutputs is set. Example: required 0b00011 with stored 0b00111 masks to 0b00011 and
  /// passes.
  /// </summary>
  internal bool CampfireCompletionReady(int Index, byte RequiredOutputs)
  {
    RequireIndex(Index);
    return OpeningIndex < 0 && CampfireLit(Index) &&
        (Outputs[Index] & RequiredOutputs) == RequiredOutputs;
  }

  /// <summary>
  /// Builds the starting projection from an optional quicksave. Without one, fixture slots start at
  /// persistent value 1 (unlit, honor incomplete, reward unspent) and nonfixture slots at 0. Errors
  /// go through MapQuicksave.RejectQuicksave rather than ArgumentException, and actors always start
  /// at 0.
  /// </summary>
  internal static PeakCompletionProjection Initial(bool[] FixtureSlots,
      bool[] HonorSlots,
      PeakQuicksaveState? Persistent)
  {
    var states = new byte[FixtureSlots.Length];
    var actors = new int[FixtureSlots.Length];
    var outputs = new byte[FixtureSlots.Length];
    if (Persistent is { } resume &&
        (resume.States.Length != FixtureSlots.Length ||
            resume.Outputs.Length != FixtureSlots.Length))
      throw MapQuicksave.RejectQuicksave(
          "the Peak checkpoint state does not match the rebuilt logical slot count.",
          true,
          MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
    for (var index = 0; index < FixtureSlots.Length; index++)
    {
      var persistentState = Persistent?.States[index] ??
          (FixtureSlots[index] ? (byte)1 : (byte)0);
      var persistentOutput = Persistent?.Outputs[index] ?? (byte)0;
      if (!FixtureSlots[index])
      {
        if (persistentState != 0 || persistentOutput != 0)
          throw MapQuicksave.RejectQuicksave(
              $"nonfixture logical slot {index} carries Peak checkpoint state.",
              true,
              MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
        continue;
      }
      // Persistent bytes share the live encoding's lit and honor bits but hold a single spent bit.
      // They are therefore decoded and re-encoded with the reward as Spent or Available rather
      // than copied.
      if (!TryReadPersistent(persistentState,
              out var lit,
              out var honorComplete,
              out var rewardSpent) ||
          (!HonorSlots[index] && honorComplete) ||
          (HonorSlots[index] && lit && !honorComplete) ||
          persistentOutput > OutputMask)
        throw MapQuicksave.RejectQuicksave(
            $"logical slot {index} carries malformed Peak checkpoint state.",
            true,
            MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
      states[index] = Encode(lit,
          honorComplete,
          rewardSpent
              ? PeakRewardState.Spent
              : PeakRewardState.Available);
      outputs[index] = persistentOutput;
    }
    return new PeakCompletionProjection(FixtureSlots,
        HonorSlots,
        states,
        actors,
        outputs);
  }

  /// <summary>
  /// Accepts only an array of exactly three elements typed byte[], int[] and byte[]. A wrong shape,
  /// or a constructor validation failure reported as ArgumentException, yields false with
  /// Projection null.
  /// </summary>
  internal static bool TryRead(object?[]? Value,
      bool[] FixtureSlots,
      bool[] HonorSlots,
      out PeakCompletionProjection? Projection)
  {
    Projection = null;
    if (Value is not { Length: 3 } ||
        Value[0] is not byte[] states ||
        Value[1] is not int[] actors ||
        Value[2] is not byte[] outputs) return false;
    try
    {
      Projection = new PeakCompletionProjection(FixtureSlots,
          HonorSlots,
          states,
          actors,
          outputs);
      return true;
    }
    catch (ArgumentException)
    {
      return false;
    }
  }

  /// <summary>
  /// Range check only; 0 passes because nonfixture slots store 0 in the persistent form.
  /// </summary>
  internal static bool ValidPersistentState(byte State)
  {
    return State <= 8;
  }

  internal static bool ValidPersistentOutputs(byte Outputs)
  {
    return Outputs <= OutputMask;
  }

  /// <summary>
  /// Reads the lit bit of a persistent byte; 0 and values above 8 report unlit.
  /// </summary>
  internal static bool PersistentCampfireLit(byte State)
  {
    return State >= 1 && State <= 8 && ((State - 1) & 1) != 0;
  }

  /// <summary>
  /// Example: lit, honor incomplete and reward value 1 encode as 1 + 1 + 0 + 4 = 6. The leading 1
  /// keeps every fixture slot distinct from the nonfixture 0.
  /// </summary>
  private static byte Encode(bool CampfireLit,
      bool HonorComplete,
      PeakRewardState RewardState)
  {
    return (byte)(1 + (CampfireLit ? 1 : 0) + (HonorComplete ? 2 : 0) +
        ((byte)RewardState * 4));
  }

  /// <summary>
  /// Inverse of Encode. The outputs are reset first, so a failed decode leaves them unlit,
  /// incomplete and Available. Example: 6 becomes 5, giving bit 0 set (lit), bit 1 clear and reward
  /// value 5 &gt;&gt; 2 = 1. Values above 20 fail, which caps the reward value at 4.
  /// </summary>
  private static bool TryDecode(byte State,
      out bool CampfireLit,
      out bool HonorComplete,
      out PeakRewardState RewardState)
  {
    CampfireLit = false;
    HonorComplete = false;
    RewardState = PeakRewardState.Available;
    if (State < 1 || State > 20) return false;
    var value = State - 1;
    CampfireLit = (value & 1) != 0;
    HonorComplete = (value & 2) != 0;
    RewardState = (PeakRewardState)(value >> 2);
    return true;
  }

  /// <summary>
  /// Persistent form of Encode with the spent flag in the weight-4 bit, giving values 1 to 8.
  /// </summary>
  private static byte PersistentState(bool CampfireLit,
      bool HonorComplete,
      bool RewardSpent)
  {
    return (byte)(1 + (CampfireLit ? 1 : 0) + (HonorComplete ? 2 : 0) +
        (RewardSpent ? 4 : 0));
  }

  private static bool TryReadPersistent(byte State,
      out bool CampfireLit,
      out bool HonorComplete,
      out bool RewardSpent)
  {
    CampfireLit = false;
    HonorComplete = false;
    RewardSpent = false;
    if (State < 1 || State > 8) return false;
    var value = State - 1;
    CampfireLit = (value & 1) != 0;
    HonorComplete = (value & 2) != 0;
    RewardSpent = (value & 4) != 0;
    return true;
  }

  /// <summary>
  /// In-flight states lie between opening and spending; they block new openings, quicksave capture
  /// and CampfireCompletionReady.
  /// </summary>
  private static bool InFlight(PeakRewardState State)
  {
    return State is PeakRewardState.Opening or
        PeakRewardState.OpeningReward or
        PeakRewardState.OpeningRevive;
  }

  /// <summary>
  /// Bounds-checked fixture test, so the With methods reject out-of-range indexes with
  /// InvalidOperationException instead of an index exception.
  /// </summary>
  private static bool FixtureAt(bool[] FixtureSlots,
      int Index)
  {
    return Index >= 0 && Index < FixtureSlots.Length &&
        FixtureSlots[Index];
  }

  /// <summary>
  /// Used by the per-slot accessors, which index only arrays of the projection's own length.
  /// </summary>
  private void RequireIndex(int Index)
  {
    if (Index < 0 || Index >= States.Length)
      throw new ArgumentOutOfRangeException(nameof(Index));
  }
}
