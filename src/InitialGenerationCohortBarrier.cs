/*
 * After the final manifest is confirmed, fixes the exact set of actors taking part in initial map
 * generation and holds each member until the members still present agree on it. The master client
 * publishes one cohort room property with the protocol, generation epoch, manifest revision and an
 * actor snapshot, and each listed client writes the same value under its own ready key. Wait
 * passes the agreed cohort to a callback, and RequireCurrent later checks that the property has
 * not changed. Offline play passes null.
 */
using Photon.Realtime;
using System;
using System.Collections;
using System.Globalization;

namespace JALLETIX.Library;

internal static class InitialGenerationCohortBarrier
{
    private const string Protocol = "1";
    private const string CohortKey = "af.jalletix.library/state/generation/cohort";
    private const string ReadyPrefix = "af.jalletix.library/state/generation/cohort-ready/";

    /// <summary>
    /// Throws InvalidOperationException rather than disconnecting. An identical value passes
    /// without parsing; any other value must decode for this epoch and match the cohort.
    /// </summary>
    internal static void RequireCurrent(MapRun.GenerationCohort Cohort, object[] Expected, Room Room)
    {
        if (!ReferenceEquals(Photon.Pun.PhotonNetwork.CurrentRoom, Room))
        {
            throw new InvalidOperationException("Initial generation synchronization lost its Photon room.");
        }

        object ActualValue = Room.CustomProperties[CohortKey];
        if (PhotonPropertyProtocol.SameValue(ActualValue, Expected))
        {
            return;
        }

        PropertyState State = Read(ActualValue, Cohort.GenerationEpoch, Cohort.FinalManifestRevision,
            out MapRun.GenerationCohort Actual, out string Failure);
        if (State != PropertyState.Valid)
        {
            throw new InvalidOperationException(Failure ?? "The initial generation cohort is unavailable.");
        }
        if (!Cohort.Matches(Actual))
        {
            throw new InvalidOperationException("The initial generation cohort changed after map preparation.");
        }
    }

    private static string ReadyKey(int Actor)
    {
        return ReadyPrefix + Actor.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Field order sets what Read expects: protocol, epoch, revision, actor array. The same array
    /// serves as the cohort property and as each actor's ready echo.
    /// </summary>
    internal static object[] Encode(MapRun.GenerationCohort Cohort)
    {
        return
        [
            Protocol,
            Cohort.GenerationEpoch,
            Cohort.FinalManifestRevision,
            Cohort.SnapshotActors()
        ];
    }

    /// <summary>
    /// Absent means nothing usable for this epoch yet: no value, an empty array, or a value tagged
    /// with another epoch, which is ignored as stale. A value for this epoch with the wrong shape,
    /// protocol or revision is Invalid, as is an actor list the cohort constructor rejects.
    /// </summary>
    private static PropertyState Read(object Value, string Epoch, string Revision,
        out MapRun.GenerationCohort Cohort, out string Failure)
    {
        Cohort = null;
        Failure = null;
        if (Value == null || (Value is object[] Empty && Empty.Length == 0))
        {
            return PropertyState.Absent;
        }
        // Checked before the shape, so a leftover value from another generation does not cause a
        // failure whatever its layout.
        if (Value is object[] Epochs && Epochs.Length > 1 &&
            Epochs[1] is string CandidateEpoch &&
            !string.Equals(CandidateEpoch, Epoch, StringComparison.Ordinal))
        {
            return PropertyState.Absent;
        }
        if (Value is not object[] Fields || Fields.Length != 4 ||
            Fields[0] is not string ProtocolName ||
            Fields[1] is not string GenerationEpoch ||
            Fields[2] is not string FinalManifestRevision ||
            Fields[3] is not int[] Actors)
        {
            Failure = "The initial generation cohort property is malformed.";
            return PropertyState.Invalid;
        }
        if (!string.Equals(ProtocolName, Protocol, StringComparison.Ordinal))
        {
            Failure = "The initial generation cohort protocol is incompatible.";
            return PropertyState.Invalid;
        }
        if (!string.Equals(GenerationEpoch, Epoch, StringComparison.Ordinal))
        {
            return PropertyState.Absent;
        }
        if (!string.Equals(FinalManifestRevision, Revision, StringComparison.Ordinal))
        {
            Failure = "The initial generation cohort has a different final manifest revision.";
            return PropertyState.Invalid;
        }
        // An ArgumentException from the constructor becomes a failure message instead of escaping.
        try
        {
            Cohort = new MapRun.GenerationCohort(GenerationEpoch, FinalManifestRevision, Actors);
            return PropertyState.Valid;
        }
        catch (ArgumentException)
        {
            Failure = Actors.Length == 0
                ? "The initial generation cohort has no actors."
                : "The initial generation cohort actor list is invalid.";
            return PropertyState.Invalid;
        }
    }

    /// <summary>
    /// Actors who have left the room are skipped, so a departure does not block the rest. A missing
    /// or other-epoch echo means waiting, while a same-epoch echo that is malformed or names a
    /// different cohort disconnects.
    /// </summary>
    private static bool AllActorsReady(Room Room, MapRun.GenerationCohort Cohort, object[] Expected, string[] ReadyKeys)
    {
        for (int Index = 0; Index < Cohort.Count; Index++)
        {
            int Actor = Cohort.ActorAt(Index);
            if (!Room.Players.ContainsKey(Actor))
            {
                continue;
            }
            object Actual = Room.CustomProperties[ReadyKeys[Index]];
            if (PhotonPropertyProtocol.SameValue(Actual, Expected))
            {
                continue;
            }
            PropertyState State = Read(Actual, Cohort.GenerationEpoch, Cohort.FinalManifestRevision, out MapRun.GenerationCohort Echoed, out _);
            if (State == PropertyState.Absent)
            {
                return false;
            }
            if (State == PropertyState.Invalid)
            {
                throw PhotonRoomRejection.Disconnect($"Player {Actor} published an invalid initial generation cohort echo.");
            }
            if (!Cohort.Matches(Echoed))
            {
                throw PhotonRoomRejection.Disconnect($"Player {Actor} published a different initial generation cohort echo.");
            }
        }
        return true;
    }

    /// <summary>
    /// Coroutine that ends by calling Capture once, with null offline or with the agreed cohort
    /// online. Any failure throws a disconnect instead.
    /// </summary>
    internal static IEnumerator Wait(ResolvedRunConfiguration Configuration,
        Action<MapRun.GenerationCohort> Capture)
    {
        // Because this is an iterator, these checks run on the first MoveNext, not when Wait is
        // called.
        _ = Configuration ?? throw new ArgumentNullException(nameof(Configuration));
        _ = Capture ?? throw new ArgumentNullException(nameof(Capture));
        // Also requires the manifest round to be confirmed now; a null confirmation marks offline
        // play.
        FinalManifestConfirmation Confirmation = FinalManifestConsensus.CaptureConfirmation(Configuration);
        if (Confirmation == null)
        {
            Capture(null);
            yield break;
        }
        Room Room = Confirmation.Room;
        RoomPropertyPublication CohortPublication = new();
        RoomPropertyPublication ReadyPublication = new();
        // State kept across frames: the master's encoded cohort, the cohort this client adopted
        // with its keys, and a cache of the last parsed property.
        object[] CohortValue = null;
        MapRun.GenerationCohort DesiredCohort = null;
        object[] DesiredExpected = null;
        string[] DesiredReadyKeys = null;
        string DesiredReadyKey = null;
        object PreviousActual = null;
        MapRun.GenerationCohort PreviousCohort = null;
        string PreviousFailure = null;
        PropertyState? PreviousState = null;
        bool PreviousStateValid = false;
        while (true)
        {
            // The manifest round must still own this room and configuration on every frame.
            if (!ReferenceEquals(Photon.Pun.PhotonNetwork.CurrentRoom, Room) ||
                Photon.Pun.PhotonNetwork.NetworkClientState != ClientState.Joined ||
                !FinalManifestConsensus.Owns(Configuration, Room))
            {
                throw PhotonRoomRejection.Disconnect("The Photon room changed before initial map generation was confirmed.");
            }
            if (!Room.BroadcastPropertiesChangeToAll)
            {
                throw PhotonRoomRejection.Disconnect("The server does not confirm room settings. Initial map generation cannot start.");
            }

            // Keeps the manifest agreement maintained. Its result gates creating and releasing the
            // cohort, but not reading it.
            bool ConfirmationCurrent = FinalManifestConsensus.TryMaintainConfirmation(Configuration);
            object ActualValue = Room.CustomProperties[CohortKey];
            PropertyState State;
            MapRun.GenerationCohort Cohort;
            string Failure;
            // Reference comparison: when the room still holds the same object as last frame, the
            // earlier parse is reused, a stored failure included.
            if (PreviousStateValid && ActualValue == PreviousActual)
            {
                State = PreviousState.Value;
                Cohort = PreviousCohort;
                Failure = PreviousFailure;
            }
            else
            {
                // A value equal to the adopted cohort skips parsing.
                if (DesiredCohort != null && PhotonPropertyProtocol.SameValue(ActualValue, DesiredExpected))
                {
                    State = PropertyState.Valid;
                    Cohort = DesiredCohort;
                    Failure = null;
                }
                else
                {
                    State = Read(ActualValue, Configuration.Protocol.GenerationEpoch,
                        Confirmation.Revision, out Cohort, out Failure);
                }
                PreviousActual = ActualValue;
                PreviousState = State;
                PreviousCohort = Cohort;
                PreviousFailure = Failure;
                PreviousStateValid = true;
            }
            if (State == PropertyState.Invalid)
            {
                throw PhotonRoomRejection.Disconnect(Failure);
            }
            if (State == PropertyState.Absent)
            {
                // Once a cohort has been adopted, its loss is fatal rather than a reason to wait
                // again.
                if (DesiredCohort != null)
                {
                    throw PhotonRoomRejection.Disconnect("The initial generation cohort disappeared before release.");
                }
                // Only the master creates the cohort; other clients wait for it to appear.
                if (Photon.Pun.PhotonNetwork.IsMasterClient)
                {
                    if (CohortValue == null)
                    {
                        // The cohort comes from the confirmed actor snapshot, so the master waits
                        // for a frame in which confirmation holds.
                        if (!ConfirmationCurrent)
                        {
                            yield return null;
                            continue;
                        }
                        FinalManifestConfirmation CommittedConfirmation =
                            FinalManifestConsensus.CaptureConfirmation(Configuration);
                        // Built once, then handed to the publication on each frame while the
                        // property reads as absent.
                        CohortValue = Encode(new MapRun.GenerationCohort(
                            Configuration.Protocol.GenerationEpoch,
                            CommittedConfirmation.Revision,
                            CommittedConfirmation.SnapshotActors()));
                    }
                    _ = CohortPublication.AwaitEcho(Room, CohortKey, CohortValue,
                        "The initial generation player list could not be sent.");
                    string Failed = CohortPublication.Failure;
                    if (Failed != null)
                    {
                        throw PhotonRoomRejection.Disconnect(Failed);
                    }
                }
                yield return null;
                continue;
            }

            // The first valid cohort seen is adopted and its ready keys are built. DesiredReadyKey
            // stays null when this client is not a member.
            if (DesiredCohort == null)
            {
                DesiredCohort = Cohort;
                DesiredExpected = Encode(DesiredCohort);
                DesiredReadyKeys = new string[DesiredCohort.Count];
                for (int Index = 0; Index < DesiredReadyKeys.Length; Index++)
                {
                    int Actor = DesiredCohort.ActorAt(Index);
                    string Key = ReadyKey(Actor);
                    DesiredReadyKeys[Index] = Key;
                    if (Actor == Confirmation.LocalActor)
                    {
                        DesiredReadyKey = Key;
                    }
                }
            }
            else if (!DesiredCohort.Matches(Cohort))
            {
                throw PhotonRoomRejection.Disconnect("The initial generation cohort changed before release.");
            }
            // A client outside the cohort has nothing to echo and is released once its manifest
            // confirmation holds.
            if (DesiredReadyKey == null)
            {
                if (!ConfirmationCurrent)
                {
                    yield return null;
                    continue;
                }
                Capture(DesiredCohort);
                yield break;
            }
            // Echoes the cohort under this client's key. Release needs that publication, a current
            // manifest confirmation and echoes from every member still present.
            bool Published = ReadyPublication.AwaitEcho(Room, DesiredReadyKey, DesiredExpected,
                "The initial generation player list could not be confirmed.");
            string ReadyFailure = ReadyPublication.Failure;
            if (ReadyFailure != null)
            {
                throw PhotonRoomRejection.Disconnect(ReadyFailure);
            }
            if (Published && ConfirmationCurrent && AllActorsReady(Room, DesiredCohort, DesiredExpected, DesiredReadyKeys))
            {
                Capture(DesiredCohort);
                yield break;
            }
            yield return null;
        }
    }

    /// <summary>
    /// Absent is retried, Invalid is fatal, and Valid comes with a decoded cohort.
    /// </summary>
    private enum PropertyState
    {
        Absent,
        Valid,
        Invalid
    }
}
