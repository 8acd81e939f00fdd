/*
 * Records commands on a prop, applies them to the prop's state, and serializes both as compact
 * binary blobs. PropInteractionIntent.Apply folds each break, break-policy or motion command into
 * one cumulative intent carrying a revision. PropInteractionState.ApplyIntent projects that intent
 * onto a state. On the first motion intent it captures a PropMotionBaseline so later phases are
 * measured from it. States are written plainly or as checkpoints prefixed with a clock. Restore
 * turns a checkpoint into a plain encoding whose origins are shifted into the new clock.
 */
using System;
using System.IO;
using System.Text;

namespace JALLETIX.Library;

// Clock snapshot of looping motion.
// ReSharper disable ArrangeTypeModifiers, LocalVariableHidesMember, NotAccessedField.Local
internal readonly struct PropMotionTimeline : IEquatable<PropMotionTimeline>
{
    /// <summary>
    /// Holds a motion timeline in two parts: ActiveSeconds is motion time banked before Origin,
    /// while Origin and FirstClock are clock readings.
    /// </summary>
    internal PropMotionTimeline(
        bool Running,
        double ActiveSeconds,
        double Origin,
        double FirstClock)
    {
        this.Running = Running;
        this.ActiveSeconds = ActiveSeconds;
        this.Origin = Origin;
        this.FirstClock = FirstClock;
    }

    internal bool Running { get; }
    internal double ActiveSeconds { get; }
    internal double Origin { get; }
    internal double FirstClock { get; }

    /// <summary>
    /// Adds banked time to time elapsed since Origin, but only while running; a Clock before Origin
    /// adds zero. Example: ActiveSeconds 3, Origin 10, running: Clock 14 gives 7, Clock 8 gives 3,
    /// and paused always gives 3.
    /// </summary>
    internal double ActiveAt(double Clock)
    {
        return ActiveSeconds + (Running ? Math.Max(0.0, Clock - Origin) : 0.0);
    }

    /// <summary>
    /// Shifts only the clock readings; ActiveSeconds is a duration and stays put, so ActiveAt(c +
    /// Shift) on the result equals ActiveAt(c) on this value.
    /// </summary>
    internal PropMotionTimeline Rebase(double Shift)
    {
        return new PropMotionTimeline(
            Running,
            ActiveSeconds,
            Origin + Shift,
            FirstClock + Shift);
    }

    /// <summary>
    /// Compares doubles exactly with ==, so a NaN field never makes two timelines equal.
    /// </summary>
    public bool Equals(PropMotionTimeline Other)
    {
        return Running == Other.Running
            && ActiveSeconds == Other.ActiveSeconds
            && Origin == Other.Origin
            && FirstClock == Other.FirstClock;
    }

    public override bool Equals(object Other)
    {
        return Other is PropMotionTimeline Typed && Equals(Typed);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(
            Running,
            ActiveSeconds,
            Origin,
            FirstClock);
    }
}

// Complete host command intent. It preserves first break and first motion
// timeline but performs no display, network or model I/O.
internal sealed class PropInteractionIntent : IEquatable<PropInteractionIntent>
{
    /// <summary>
    /// Private, so instances come only from Apply, Rebase and Decode.
    /// </summary>
    private PropInteractionIntent(
        long Revision,
        double? BreakClock,
        bool? BreakEnabled,
        PropMotionTimeline? Motion)
    {
        this.Revision = Revision;
        this.BreakClock = BreakClock;
        this.BreakEnabled = BreakEnabled;
        this.Motion = Motion;
    }

    /// <summary>
    /// Ordering number that ApplyIntent compares with PropInteractionState.IntentRevision; Decode
    /// requires it to be positive.
    /// </summary>
    internal long Revision { get; }
    /// <summary>
    /// Clock of the first accepted break; null means no break has been requested.
    /// </summary>
    internal double? BreakClock { get; }
    internal bool BreakRequested => BreakClock.HasValue;
    /// <summary>
    /// Null means the policy was never set, and Apply then falls back to its InitiallyEnabled
    /// argument.
    /// </summary>
    internal bool? BreakEnabled { get; }
    internal PropMotionTimeline? Motion { get; }

    /// <summary>
    /// Lifted addition keeps a null BreakClock null, and a null Motion stays null.
    /// </summary>
    internal PropInteractionIntent Rebase(double Shift)
    {
        return new PropInteractionIntent(
            Revision,
            BreakClock + Shift,
            BreakEnabled,
            Motion?.Rebase(Shift));
    }

    /// <summary>
    /// Folds one command into the prior intent, which is null before the first command. It returns
    /// null when a break is refused, so callers must handle null. Revision is stored as given and
    /// not compared with the prior one.
    /// </summary>
    internal static PropInteractionIntent Apply(
        PropInteractionIntent Prior,
        JalletixPropOperation Operation,
        bool Enabled,
        bool InitiallyEnabled,
        double Clock,
        long Revision)
    {
        var BreakClock = Prior?.BreakClock;
        var BreakEnabled = Prior?.BreakEnabled;
        var Motion = Prior?.Motion;

        switch (Operation)
        {
            case JalletixPropOperation.Break:
                // The policy comes from the last SetBreakableEnabled command, or else from
                // InitiallyEnabled. Example: InitiallyEnabled false and no prior policy refuses
                // the break.
                if (!BreakEnabled.GetValueOrDefault(InitiallyEnabled))
                    return null;
                // Keeps the first break clock. Example: breaks at clocks 5 and then 9 leave
                // BreakClock at 5.
                BreakClock ??= Clock;
                break;
            case JalletixPropOperation.SetBreakableEnabled:
                BreakEnabled = Enabled;
                break;
            case JalletixPropOperation.StartMotion:
            case JalletixPropOperation.PauseMotion:
            case JalletixPropOperation.ResumeMotion:
                // Start and Resume both produce a running timeline. Start on an existing timeline
                // keeps the banked time instead of resetting it.
                var Running = Operation != JalletixPropOperation.PauseMotion;
                // Banks the time accrued so far so Origin can move to Clock. Example: running, 2
                // banked, Origin 10; pause at 13 banks 5 with Origin 13; resume at 20 keeps 5 and
                // sets Origin 20, running.
                var Active = Motion?.ActiveAt(Clock) ?? 0.0;
                // FirstClock is taken from the first motion command and carried through every
                // later one.
                Motion = new PropMotionTimeline(
                    Running,
                    Active,
                    Clock,
                    Motion?.FirstClock ?? Clock);
                break;
            default:
                // Any enum value outside the listed cases ends here instead of producing an
                // intent.
                throw new InvalidOperationException(
                    "Prop interaction operation is unsupported.");
        }

        return new PropInteractionIntent(
            Revision,
            BreakClock,
            BreakEnabled,
            Motion);
    }

    /// <summary>
    /// Revision takes part in equality, so two intents with the same content but different
    /// revisions are unequal.
    /// </summary>
    public bool Equals(PropInteractionIntent Other)
    {
        return Other is not null
            && Revision == Other.Revision
            && BreakClock == Other.BreakClock
            && BreakEnabled == Other.BreakEnabled
            && Nullable.Equals(Motion, Other.Motion);
    }

    public override bool Equals(object Other)
    {
        return Other is PropInteractionIntent Typed && Equals(Typed);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(
            Revision,
            BreakClock,
            BreakEnabled,
            Motion);
    }

    /// <summary>
    /// Layout: format byte 1, then the Int64 revision, then each optional part as a presence flag
    /// followed by its value. The size ranges from 12 bytes with every part absent up to 46 with
    /// all present.
    /// </summary>
    internal byte[] Encode()
    {
        using var Stream = new MemoryStream();
        // The writer leaves the stream open so that ToArray after its disposal sees the flushed
        // bytes.
        using (var Writer = new BinaryWriter(Stream, Encoding.UTF8, true))
        {
            Writer.Write((byte)1);
            Writer.Write(Revision);
            Writer.Write(BreakClock.HasValue);
            if (BreakClock.HasValue)
                Writer.Write(BreakClock.Value);
            Writer.Write(BreakEnabled.HasValue);
            if (BreakEnabled.HasValue)
                Writer.Write(BreakEnabled.Value);
            Writer.Write(Motion.HasValue);
            if (Motion.HasValue)
            {
                var Value = Motion.Value;
                Writer.Write(Value.Running);
                Writer.Write(Value.ActiveSeconds);
                Writer.Write(Value.Origin);
                Writer.Write(Value.FirstClock);
            }
        }

        return Stream.ToArray();
    }

    /// <summary>
    /// Rejects wrong sizes before reading, then reads the same layout Encode writes, then validates
    /// the values.
    /// </summary>
    internal static PropInteractionIntent Decode(byte[] Bytes)
    {
        switch (Bytes.Length)
        {
            // 12 bytes is format, revision and three false flags; 46 bytes is every part present.
            case < 1 + 8 + 1 + 1 + 1:
            case > 1 + 8 + 1 + 8 + 1 + 1 + 1 + 1 + 8 + 8 + 8:
                throw new InvalidDataException(
                    "Prop intent exceeds its scalar payload shape.");
        }

        using var Stream = new MemoryStream(Bytes, false);
        using var Reader = new BinaryReader(Stream);
        if (Reader.ReadByte() != 1)
            throw new InvalidDataException("Prop intent format is unsupported.");
        var Revision = Reader.ReadInt64();
        var BreakClock = Reader.ReadBoolean()
            ? Reader.ReadDouble()
            : (double?)null;
        var BreakEnabled = Reader.ReadBoolean()
            ? Reader.ReadBoolean()
            : (bool?)null;
        var Timeline = Reader.ReadBoolean()
            ? new PropMotionTimeline(
                Reader.ReadBoolean(),
                Reader.ReadDouble(),
                Reader.ReadDouble(),
                Reader.ReadDouble())
            : (PropMotionTimeline?)null;
        // Rejects trailing bytes, a revision of zero or less, an intent with no parts, and
        // non-finite clocks. A timeline must also have FirstClock <= Origin and banked time no
        // longer than Origin - FirstClock. Example: FirstClock 10, Origin 20, ActiveSeconds 12 is
        // rejected.
        if (Stream.Position != Stream.Length ||
            Revision <= 0 ||
            (!BreakClock.HasValue && !BreakEnabled.HasValue &&
                !Timeline.HasValue) ||
            (BreakClock.HasValue &&
                !double.IsFinite(BreakClock.Value)) ||
            (Timeline.HasValue &&
                (!double.IsFinite(Timeline.Value.ActiveSeconds) ||
                    Timeline.Value.ActiveSeconds < 0.0 ||
                    !double.IsFinite(Timeline.Value.Origin) ||
                    !double.IsFinite(Timeline.Value.FirstClock) ||
                    Timeline.Value.FirstClock > Timeline.Value.Origin ||
                    !double.IsFinite(
                        Timeline.Value.Origin - Timeline.Value.FirstClock) ||
                    Timeline.Value.ActiveSeconds > Timeline.Value.Origin -
                        Timeline.Value.FirstClock)))
            throw new InvalidDataException(
                "Prop intent has invalid revision, clock or active time.");
        return new PropInteractionIntent(
            Revision,
            BreakClock,
            BreakEnabled,
            Timeline);
    }
}

/// <summary>
/// Pairs a timeline's active seconds with the motion phase at that moment; ApplyIntent measures
/// later phases from this point.
/// </summary>
internal readonly struct PropMotionBaseline : IEquatable<PropMotionBaseline>
{
    internal PropMotionBaseline(
        double ActiveSeconds,
        float Phase)
    {
        this.ActiveSeconds = ActiveSeconds;
        this.Phase = Phase;
    }

    internal double ActiveSeconds { get; }
    internal float Phase { get; }

    public bool Equals(PropMotionBaseline Other)
    {
        return ActiveSeconds == Other.ActiveSeconds && Phase == Other.Phase;
    }

    public override bool Equals(object Other)
    {
        return Other is PropMotionBaseline Typed && Equals(Typed);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ActiveSeconds, Phase);
    }
}

// Exact authored Prop coordinates. Clock-derived break/motion amounts are
// applied at playback time; stored Origin values are local/endpoint clocks.
internal readonly struct PropInteractionState : IEquatable<PropInteractionState>
{
    /// <summary>
    /// When BornAt is omitted it defaults to MotionOrigin, which is also what Read produces for the
    /// short encoding.
    /// </summary>
    internal PropInteractionState(
        bool BreakEnabled,
        PropBreakPhase BreakPhase,
        double BreakOrigin,
        float BreakDelaySeconds,
        int Capacity,
        bool MotionRunning,
        float MotionPhase,
        double MotionOrigin,
        long IntentRevision = 0,
        double? BornAt = null,
        PropMotionBaseline? MotionBaseline = null)
    {
        this.BreakEnabled = BreakEnabled;
        this.BreakPhase = BreakPhase;
        this.BreakOrigin = BreakOrigin;
        this.BreakDelaySeconds = BreakDelaySeconds;
        this.Capacity = Capacity;
        this.MotionRunning = MotionRunning;
        this.MotionPhase = MotionPhase;
        this.MotionOrigin = MotionOrigin;
        this.IntentRevision = IntentRevision;
        this.BornAt = BornAt ?? MotionOrigin;
        this.MotionBaseline = MotionBaseline;
    }

    internal bool BreakEnabled { get; }
    internal PropBreakPhase BreakPhase { get; }
    internal double BreakOrigin { get; }
    internal float BreakDelaySeconds { get; }
    internal int Capacity { get; }
    internal bool MotionRunning { get; }
    internal float MotionPhase { get; }
    internal double MotionOrigin { get; }
    /// <summary>
    /// Only Fallen counts as broken; OverloadDelay and Warning do not.
    /// </summary>
    internal bool IsBroken => BreakPhase == PropBreakPhase.Fallen;
    /// <summary>
    /// Highest intent revision applied so far; 0 means none has been applied.
    /// </summary>
    internal long IntentRevision { get; }
    internal double BornAt { get; }
    internal PropMotionBaseline? MotionBaseline { get; }

    /// <summary>
    /// Stamps BreakOrigin with Clock. Falling also stops motion, which keeps Read's rule that a
    /// Fallen state is never running; phase and origin are left as they were.
    /// </summary>
    internal PropInteractionState WithBreak(
        PropBreakPhase Phase,
        double Clock)
    {
        return new PropInteractionState(
            BreakEnabled,
            Phase,
            Clock,
            BreakDelaySeconds,
            Capacity,
            MotionRunning && Phase != PropBreakPhase.Fallen,
            MotionPhase,
            MotionOrigin,
            IntentRevision,
            BornAt,
            MotionBaseline);
    }

    /// <summary>
    /// Replaces the motion coordinates; MotionOrigin becomes Clock, so a running phase is
    /// extrapolated from there.
    /// </summary>
    private PropInteractionState WithMotion(
        bool Running,
        float Phase,
        double Clock)
    {
        return new PropInteractionState(
            BreakEnabled,
            BreakPhase,
            BreakOrigin,
            BreakDelaySeconds,
            Capacity,
            Running,
            Phase,
            Clock,
            IntentRevision,
            BornAt,
            MotionBaseline);
    }

    private PropInteractionState WithPolicy(bool Enabled)
    {
        // Disabling returns OverloadDelay or Warning to Intact, since Read rejects those phases while
        // disabled; Fallen is kept.
        return new PropInteractionState(
            Enabled,
            IsBroken || Enabled ? BreakPhase : PropBreakPhase.Intact,
            BreakOrigin,
            BreakDelaySeconds,
            Capacity,
            MotionRunning,
            MotionPhase,
            MotionOrigin,
            IntentRevision,
            BornAt,
            MotionBaseline);
    }

    /// <summary>
    /// Records the applied revision and baseline and copies every other coordinate.
    /// </summary>
    private PropInteractionState WithIntent(
        long Revision,
        PropMotionBaseline? Baseline)
    {
        return new PropInteractionState(
            BreakEnabled,
            BreakPhase,
            BreakOrigin,
            BreakDelaySeconds,
            Capacity,
            MotionRunning,
            MotionPhase,
            MotionOrigin,
            Revision,
            BornAt,
            Baseline);
    }

    // Exact command application. A command may contain break and motion;
    // motion applies first, then the break policy, then the first break.
    internal PropInteractionState ApplyIntent(
        PropInteractionIntent Intent,
        float Period,
        double Now,
        bool Birth = false)
    {
        // Stale or repeated intents return the state unchanged. Example: IntentRevision 4 with an
        // intent of revision 4 is a no-op, so reapplying an intent is harmless.
        if (IntentRevision >= Intent.Revision)
            return this;
        var Next = this;
        // The baseline is captured at most once and then reused by every later intent.
        var Baseline = MotionBaseline;
        if (Intent.Motion is { } Timeline)
        {
            if (Baseline is null)
            {
                // Zero is the clock at which the baseline phase holds. At birth it is Now;
                // otherwise it is the later of BornAt and the timeline's first clock.
                var Zero = Birth
                    ? Now
                    : Math.Max(BornAt, Timeline.FirstClock);
                // A non-birth state born strictly between FirstClock and Origin throws here. Being
                // born at FirstClock or at or after Origin passes.
                if (!Birth && BornAt > Timeline.FirstClock &&
                    BornAt < Timeline.Origin)
                    throw new InvalidOperationException(
                        $"Prop birth {BornAt:R} needs a baseline inside " +
                        $"the motion interval {Timeline.FirstClock:R} to " +
                        $"{Timeline.Origin:R}.");
                // If motion is running, advances the stored phase from MotionOrigin to Zero.
                // Example: phase 0.25, origin 10, Zero 12, Period 4 gives 0.25 + 0.5 = 0.75.
                var Elapsed = Zero - MotionOrigin;
                var ZeroPhase = MotionRunning
                    ? NormalizePhase(MotionPhase + Elapsed / Period)
                    : MotionPhase;
                // Baseline active time is the timeline's active time at Now for a birth, at BornAt
                // for a prop born after the first motion clock, and zero otherwise.
                Baseline = new PropMotionBaseline(
                    Birth
                        ? Timeline.ActiveAt(Now)
                        : BornAt > Timeline.FirstClock
                            ? Timeline.ActiveAt(BornAt)
                            : 0.0,
                    ZeroPhase);
            }
            // A fallen prop keeps its frozen motion, but the baseline computed above is still
            // recorded.
            if (!IsBroken)
            {
                var Active = Timeline.ActiveAt(Now);
                var BaselineActive = Baseline.Value.ActiveSeconds;
                // Phase is the baseline phase plus the active seconds since the baseline, in
                // periods. Example: baseline 0.75 at 2 s, Active 5, Period 4 gives 1.5, which
                // wraps to 0.5.
                var Delta = Active - BaselineActive;
                if (Delta < 0)
                    throw new InvalidOperationException(
                        $"Prop motion active time {Delta:R} is below zero " +
                        "after its instance baseline.");
                Next = Next.WithMotion(
                    Timeline.Running,
                    NormalizePhase(Baseline.Value.Phase + Delta / Period),
                    Now);
            }
        }

        // Policy runs after motion; disabling can return an OverloadDelay or Warning phase to
        // Intact.
        if (Intent.BreakEnabled is { } Enabled)
            Next = Next.WithPolicy(Enabled);
        // Checks Next, so an already fallen state keeps its first BreakOrigin. The intent's
        // BreakClock, not Now, becomes the origin.
        if (Intent.BreakClock is { } BreakClock && !Next.IsBroken)
            Next = Next.WithBreak(
                PropBreakPhase.Fallen,
                BreakClock);

        // The revision is recorded even when the motion or break parts were skipped.
        return Next.WithIntent(Intent.Revision, Baseline);
    }

    internal static float NormalizePhase(double Phase)
    {
        // Wraps any finite value into [0, 1), negatives included. Example: -0.25 gives (-0.25 + 1)
        // % 1 = 0.75.
        var Local = (Phase % 1.0 + 1.0) % 1.0;
        // Casting to float can round a value just below 1 up to 1f; the extra % 1f maps that to 0,
        // keeping the phase Read accepts.
        return (float)Local % 1f;
    }

    /// <summary>
    /// Uses Equals for most floating fields, which treats NaN as equal to NaN, while BornAt uses
    /// ==.
    /// </summary>
    public bool Equals(PropInteractionState Other)
    {
        return BreakEnabled == Other.BreakEnabled
            && BreakPhase == Other.BreakPhase
            && BreakOrigin.Equals(Other.BreakOrigin)
            && BreakDelaySeconds.Equals(Other.BreakDelaySeconds)
            && Capacity == Other.Capacity
            && MotionRunning == Other.MotionRunning
            && MotionPhase.Equals(Other.MotionPhase)
            && MotionOrigin.Equals(Other.MotionOrigin)
            && IntentRevision == Other.IntentRevision
            && BornAt == Other.BornAt
            && Nullable.Equals(MotionBaseline, Other.MotionBaseline);
    }

    public override bool Equals(object Other)
    {
        return Other is PropInteractionState Typed && Equals(Typed);
    }

    public override int GetHashCode()
    {
        // HashCode.Combine takes at most eight values, so the first eight fields are combined into
        // one nested hash.
        return HashCode.Combine(
            HashCode.Combine(
                BreakEnabled,
                BreakPhase,
                BreakOrigin,
                BreakDelaySeconds,
                Capacity,
                MotionRunning,
                MotionPhase,
                MotionOrigin),
            IntentRevision,
            BornAt,
            MotionBaseline);
    }

    /// <summary>
    /// Plain encoding with no clock prefix; Decode and Restore's output share this form.
    /// </summary>
    internal byte[] Encode()
    {
        using var Stream = new MemoryStream();
        using (var Writer = new BinaryWriter(Stream, Encoding.UTF8, true))
        {
            Write(Writer);
        }

        return Stream.ToArray();
    }

    // Explicit recreation place: only the caller's loaded context knows the
    // recipient's local clock. Never call this for a remote authoritative
    // state on the wire, whose origins already belong to the shared clock.
    internal byte[] EncodeCheckpoint(double Clock)
    {
        // Writes Clock as an 8-byte prefix before the state, which lets Restore compute the clock
        // delta.
        using var Stream = new MemoryStream();
        using (var Writer = new BinaryWriter(Stream, Encoding.UTF8, true))
        {
            WriteCheckpoint(Writer, Clock);
        }

        return Stream.ToArray();
    }

    /// <summary>
    /// Accepts any length from 31 to 60 and lets Read decide whether the extension fields are
    /// present; then it rejects trailing bytes.
    /// </summary>
    internal static PropInteractionState Decode(byte[] Bytes)
    {
        switch (Bytes.Length)
        {
            // 31 bytes is the base coordinates: 1 + 1 + 8 + 4 + 4 + 1 + 4 + 8. The maximum adds
            // revision, BornAt, the baseline flag and the baseline.
            case < 31:
            case > 31 + 8 + 8 + 1 + 8 + 4:
                throw new InvalidDataException(
                    "Prop interaction exceeds its scalar state shape.");
        }

        using var Stream = new MemoryStream(Bytes, false);
        using var Reader = new BinaryReader(Stream);
        var Value = Read(Reader);
        if (Stream.Position != Stream.Length)
            throw new InvalidDataException(
                "Prop interaction has trailing state bytes.");
        return Value;
    }

    // Convert an already serialized checkpoint from checkpoint->Clock into
    // payload->Clock. Persisted origins are checkpoint-local; reading `Now`
    // and then subtracting a second sample would receive another delta.
    internal static byte[] Restore(byte[] Bytes, double Clock)
    {
        // Same bounds as Decode, plus the 8-byte checkpoint clock.
        switch (Bytes.Length)
        {
            case < 8 + 31:
            case > 8 + 31 + 8 + 8 + 1 + 8 + 4:
                throw new InvalidDataException(
                    "Prop checkpoint exceeds its scalar state shape.");
        }

        using var Stream = new MemoryStream(Bytes, false);
        using var Reader = new BinaryReader(Stream);
        var Value = ReadCheckpoint(Reader, Clock);
        if (Stream.Position != Stream.Length)
            throw new InvalidDataException(
                "Prop checkpoint has trailing state bytes.");
        // Re-encodes as a plain state. A short checkpoint therefore comes out in the full form,
        // with revision 0 and BornAt equal to the shifted MotionOrigin.
        return Value.Encode();
    }

    /// <summary>
    /// Field order must match Read exactly; the revision, birth and baseline extension is always
    /// written.
    /// </summary>
    internal void Write(BinaryWriter Writer)
    {
        Writer.Write(BreakEnabled);
        Writer.Write((byte)BreakPhase);
        Writer.Write(BreakOrigin);
        Writer.Write(BreakDelaySeconds);
        Writer.Write(Capacity);
        Writer.Write(MotionRunning);
        Writer.Write(MotionPhase);
        Writer.Write(MotionOrigin);

        Writer.Write(IntentRevision);
        Writer.Write(BornAt);
        Writer.Write(MotionBaseline.HasValue);
        if (MotionBaseline is { } Baseline)
        {
            Writer.Write(Baseline.ActiveSeconds);
            Writer.Write(Baseline.Phase);
        }
    }

    internal static PropInteractionState Read(BinaryReader Reader)
    {
        var BreakEnabled = Reader.ReadBoolean();
        // The raw byte is cast without a check; the range test below rejects values above Fallen.
        var BreakPhase = (PropBreakPhase)Reader.ReadByte();
        var BreakOrigin = Reader.ReadDouble();
        var BreakDelaySeconds = Reader.ReadSingle();
        var Capacity = Reader.ReadInt32();
        var MotionRunning = Reader.ReadBoolean();
        var MotionPhase = Reader.ReadSingle();
        var MotionOrigin = Reader.ReadDouble();
        // Enforces the state rules: finite clocks, non-negative delay, capacity of at least 1,
        // phase in [0, 1), a Fallen state never running, and no OverloadDelay or Warning phase
        // while breaking is disabled.
        if (BreakPhase > PropBreakPhase.Fallen ||
            !double.IsFinite(BreakOrigin) ||
            !double.IsFinite(MotionOrigin) ||
            !float.IsFinite(BreakDelaySeconds) ||
            BreakDelaySeconds < 0 ||
            Capacity < 1 ||
            !float.IsFinite(MotionPhase) ||
            MotionPhase < 0 ||
            MotionPhase >= 1 ||
            (BreakPhase == PropBreakPhase.Fallen && MotionRunning) ||
            (!BreakEnabled &&
                BreakPhase is PropBreakPhase.OverloadDelay
                    or PropBreakPhase.Warning))
            throw new InvalidDataException(
                "Prop interaction state has invalid phase, timing " +
                "or capacity.");

        // Older callers encode only the coordinates above.
        if (Reader.BaseStream.Position == Reader.BaseStream.Length)
            return new PropInteractionState(
                BreakEnabled,
                BreakPhase,
                BreakOrigin,
                BreakDelaySeconds,
                Capacity,
                MotionRunning,
                MotionPhase,
                MotionOrigin);
        // Extension fields, present whenever bytes remain after the base coordinates.
        var Revision = Reader.ReadInt64();
        var BornAt = Reader.ReadDouble();
        var Baseline = Reader.ReadBoolean()
            ? new PropMotionBaseline(Reader.ReadDouble(), Reader.ReadSingle())
            : (PropMotionBaseline?)null;
        // Rejects a baseline paired with revision 0, because ApplyIntent records a baseline only
        // along with an intent's revision. The baseline is also held to finite, non-negative
        // active time and a phase in [0, 1).
        if (Revision < 0 || !double.IsFinite(BornAt) ||
            (Revision == 0 && Baseline.HasValue) ||
            (Baseline is { } ValueBaseline &&
                (!double.IsFinite(ValueBaseline.ActiveSeconds) ||
                    ValueBaseline.ActiveSeconds < 0 ||
                    !float.IsFinite(ValueBaseline.Phase) ||
                    ValueBaseline.Phase < 0 ||
                    ValueBaseline.Phase >= 1)))
            throw new InvalidDataException(
                "Prop interaction intent receipt or birth baseline is " +
                "invalid.");
        return new PropInteractionState(
            BreakEnabled,
            BreakPhase,
            BreakOrigin,
            BreakDelaySeconds,
            Capacity,
            MotionRunning,
            MotionPhase,
            MotionOrigin,
            Revision,
            BornAt,
            Baseline);
    }

    /// <summary>
    /// Prefixes the clock that the state's origins are measured against.
    /// </summary>
    internal void WriteCheckpoint(BinaryWriter Writer, double Clock)
    {
        Writer.Write(Clock);
        Write(Writer);
    }

    /// <summary>
    /// Shifts every clock field by Clock minus the checkpoint clock, while durations and phases
    /// stay unchanged. Example: checkpoint clock 100, Clock 40 and BreakOrigin 95 give 35.
    /// </summary>
    internal static PropInteractionState ReadCheckpoint(
        BinaryReader Reader,
        double Clock)
    {
        var CheckpointClock = Reader.ReadDouble();
        if (!double.IsFinite(CheckpointClock) || !double.IsFinite(Clock))
            throw new InvalidDataException(
                "Prop checkpoint clock must be finite.");
        var Checkpoint = Read(Reader);
        var Delta = Clock - CheckpointClock;
        var ConvertedBreakOrigin = Checkpoint.BreakOrigin + Delta;
        var ConvertedMotionOrigin = Checkpoint.MotionOrigin + Delta;
        var ConvertedBornAt = Checkpoint.BornAt + Delta;
        // A finite shift can still overflow to infinity, and such a result is rejected rather than
        // stored.
        if (!double.IsFinite(ConvertedBreakOrigin) ||
            !double.IsFinite(ConvertedMotionOrigin) ||
            !double.IsFinite(ConvertedBornAt))
            throw new InvalidDataException(
                "Prop checkpoint clock conversion overflowed.");
        return new PropInteractionState(
            Checkpoint.BreakEnabled,
            Checkpoint.BreakPhase,
            ConvertedBreakOrigin,
            Checkpoint.BreakDelaySeconds,
            Checkpoint.Capacity,
            Checkpoint.MotionRunning,
            Checkpoint.MotionPhase,
            ConvertedMotionOrigin,
            Checkpoint.IntentRevision,
            ConvertedBornAt,
            Checkpoint.MotionBaseline);
    }
}
// ReSharper restore ArrangeTypeModifiers, LocalVariableHidesMember, NotAccessedField.Local
