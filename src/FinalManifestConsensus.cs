/*
 * Runs a per-room agreement that every player in a Photon room holds the same final custom-content
 * manifest revision before a run goes on. Each player writes a ready entry under a room property
 * keyed by its actor number, holding the protocol, the configuration's generation epoch and the
 * revision. Once every other actor's entry matches, the master client writes a commit that also
 * names itself and the sorted actor list. A non-master counts as confirmed when its own entry is
 * in place and the master's entry, the commit and all other entries match. The single static
 * CurrentRound holds this state: Wait creates or reuses it, and the other entry points act only
 * while it still matches the room, configuration and current revision.
 */
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Globalization;

namespace JALLETIX.Library;

// The game has a global Player too; here Player is always Photon's.
using Player = Photon.Realtime.Player;

internal static class FinalManifestConsensus
{
    /// <summary>
    /// Written as the first field of every ready and commit value. A peer's value in the same epoch
    /// with another protocol string leads to a disconnect when identity is being validated, or when
    /// it arrives in a commit.
    /// </summary>
    private const string Protocol = "1";
    private const string ReadyPrefix = "af.jalletix.library/state/final-ready/";
    private const string CommitKey = "af.jalletix.library/state/final-commit";

    /// <summary>
    /// The one active round, and null means nothing is confirmed. Methods that find it stale set it
    /// back to null, so later checks fail instead of relying on an old room.
    /// </summary>
    private static Round CurrentRound;

    internal static void Reset()
    {
        CurrentRound = null;
    }

    /// <summary>
    /// Offline play needs no agreement, so the round only records the room, which may be null, and
    /// the configuration and revision that RequireConfirmed later compares against.
    /// </summary>
    internal static void ConfirmOffline(Room Room, ResolvedRunConfiguration Configuration, string Revision)
    {
        CurrentRound = new OfflineRound(Room, Configuration, Revision);
    }

    /// <summary>
    /// Coroutine that finishes once this client is confirmed, yielding one frame between attempts.
    /// Every failure ends it by throwing a disconnect rather than by returning.
    /// </summary>
    internal static IEnumerator Wait(ResolvedRunConfiguration Configuration)
    {
        Room Room = PhotonNetwork.CurrentRoom;
        string Revision = SegmentRegistry.ManifestRevision;
        // A missing or offline room is confirmed at once, and nothing is published.
        if (Room == null || Room.IsOffline)
        {
            ConfirmOffline(Room, Configuration, Revision);
            yield break;
        }

        // Property changes must reach every client, including the one that set them, for each side
        // to see the values compared below.
        if (!Room.BroadcastPropertiesChangeToAll)
        {
            throw PhotonRoomRejection.Disconnect("The server does not confirm room settings. Custom content cannot be synchronized.");
        }
        if (PhotonNetwork.NetworkClientState != ClientState.Joined)
        {
            throw PhotonRoomRejection.Disconnect("The Photon room changed before custom content was confirmed.");
        }

        Player MasterClient = PhotonNetwork.MasterClient;
        if (MasterClient == null || MasterClient.ActorNumber <= 0 || !Room.Players.ContainsKey(MasterClient.ActorNumber))
        {
            throw PhotonRoomRejection.Disconnect("The custom content host is unavailable.");
        }

        int LocalActor = PhotonNetwork.LocalPlayer.ActorNumber;
        if (LocalActor <= 0 || !Room.Players.ContainsKey(LocalActor))
        {
            throw PhotonRoomRejection.Disconnect("The local player is unavailable for custom content synchronization.");
        }
        // Takes a sorted snapshot of the room's actor numbers. An empty room or any non-positive
        // actor number is rejected.
        if (!TryCurrentActors(Room, out int[] Actors))
        {
            throw PhotonRoomRejection.Disconnect("The room player list is invalid.");
        }

        // An existing round is kept only for the same room object, local actor, configuration
        // reference and revision, so a restarted wait keeps its publication progress. Anything
        // else starts fresh with the current master and actors.
        OnlineRound Consensus = CurrentRound is OnlineRound Existing &&
                                ReferenceEquals(Existing.Room, Room) &&
                                Existing.LocalActor == LocalActor &&
                                SameIdentity(Existing, Configuration, Revision)
            ? Existing
            : new OnlineRound(Room, Configuration, Revision, LocalActor, MasterClient.ActorNumber, Actors);
        CurrentRound = Consensus;

        while (true)
        {
            // Stops if another round replaced this one, the room or connection changed, or the
            // registry's revision moved on. CurrentRound is cleared only while it still points at
            // this round, so a newer round is not discarded.
            if (!IsCurrent(Consensus))
            {
                if (ReferenceEquals(CurrentRound, Consensus))
                {
                    CurrentRound = null;
                }
                throw PhotonRoomRejection.Disconnect("The Photon room changed before custom content was confirmed.");
            }
            // Checked again each frame because the room's setting can change after the wait began.
            if (!Consensus.Room.BroadcastPropertiesChangeToAll)
            {
                throw PhotonRoomRejection.Disconnect("The server does not confirm room settings. Custom content cannot be synchronized.");
            }
            if (TryMaintainAndConfirm(Consensus))
            {
                yield break;
            }
            // Not agreed yet, so the step runs again next frame.
            yield return null;
        }
    }

    /// <summary>
    /// Synchronous check that the round is confirmed for this configuration and the registry's
    /// present revision, and it also performs one maintenance step. Offline it throws
    /// InvalidOperationException, while online it disconnects.
    /// </summary>
    internal static void RequireConfirmed(ResolvedRunConfiguration Configuration)
    {
        Room Room = PhotonNetwork.CurrentRoom;
        string Revision = SegmentRegistry.ManifestRevision;
        if (Room == null || Room.IsOffline)
        {
            // Offline confirmation holds only for the same room reference and the identity that
            // ConfirmOffline recorded.
            if (CurrentRound is OfflineRound Offline &&
                ReferenceEquals(Offline.Room, Room) &&
                SameIdentity(Offline, Configuration, Revision))
            {
                return;
            }
            // Clearing the round means confirmation has to be reached again through Wait.
            CurrentRound = null;
            throw new InvalidOperationException("The custom content list has not been confirmed.");
        }

        if (CurrentRound is not OnlineRound Consensus ||
            !ReferenceEquals(Consensus.Room, Room) ||
            !SameIdentity(Consensus, Configuration, Revision) ||
            !IsCurrent(Consensus))
        {
            CurrentRound = null;
            throw PhotonRoomRejection.Disconnect("The custom content list has not been confirmed.");
        }
        // Confirmation is worked out again from the room's properties. For example, a round
        // confirmed earlier fails here once a new player has joined and has not yet published a
        // ready entry.
        if (!TryMaintainAndConfirm(Consensus))
        {
            throw PhotonRoomRejection.Disconnect("The confirmed custom content list changed.");
        }
    }

    /// <summary>
    /// A null result marks the offline case, since only an OnlineRound carries a room and an actor
    /// snapshot.
    /// </summary>
    internal static FinalManifestConfirmation CaptureConfirmation(ResolvedRunConfiguration Configuration)
    {
        RequireConfirmed(Configuration);
        return CurrentRound is OnlineRound Online
            ? new FinalManifestConfirmation(Online.Room, Online.Revision, Online.LocalActor, Online.Actors)
            : null;
    }

    /// <summary>
    /// Query with no side effects: it publishes nothing and reports whether the round still belongs
    /// to this room, configuration and revision, not whether it is confirmed.
    /// </summary>
    internal static bool Owns(ResolvedRunConfiguration Configuration, Room Room)
    {
        return CurrentRound is OnlineRound Online &&
               ReferenceEquals(Online.Room, Room) &&
               SameIdentity(Online, Configuration, SegmentRegistry.ManifestRevision) &&
               IsCurrent(Online);
    }

    /// <summary>
    /// Requires a current round for this configuration, then runs one maintenance step. It reports
    /// whether confirmation holds right now, so a caller can keep the agreement alive while it
    /// waits on something else.
    /// </summary>
    internal static bool TryMaintainConfirmation(ResolvedRunConfiguration Configuration)
    {
        if (CurrentRound is not OnlineRound Consensus ||
            !ReferenceEquals(Consensus.Configuration, Configuration) ||
            !IsCurrent(Consensus))
        {
            throw PhotonRoomRejection.Disconnect("The custom content list has not been confirmed for map generation.");
        }
        return TryMaintainAndConfirm(Consensus);
    }

    /// <summary>
    /// Disconnecting drops the round so it does not carry into another session. Rejoining runs a
    /// maintenance pass, which also clears a round that is no longer current.
    /// </summary>
    internal static void ConnectionStateChanged(ClientState Current)
    {
        if (Current is ClientState.Disconnecting or ClientState.Disconnected)
        {
            CurrentRound = null;
        }
        else if (Current == ClientState.Joined)
        {
            MaintainCurrent();
        }
    }

    /// <summary>
    /// Each actor has its own room property: actor 7, for example, gives ReadyPrefix followed by
    /// "7". Invariant culture keeps the digits identical on every client.
    /// </summary>
    private static string ReadyKey(int Actor)
    {
        return ReadyPrefix + Actor.ToString(CultureInfo.InvariantCulture);
    }

    private static object[] CreateReadyValue(string Epoch, string Revision)
    {
        return
        [
            Protocol,
            Epoch,
            Revision
        ];
    }

    /// <summary>
    /// Field order must match the indexes CommitMatches reads: 0 protocol, 1 epoch, 2 revision, 3
    /// master actor, 4 sorted actors.
    /// </summary>
    private static object[] CreateCommitValue(string Epoch, string Revision, int MasterActor, int[] Actors)
    {
        return
        [
            Protocol,
            Epoch,
            Revision,
            MasterActor,
            Actors
        ];
    }

    /// <summary>
    /// Configuration is compared by reference, so an equal but distinct configuration object counts
    /// as a different round. Revisions are compared ordinally.
    /// </summary>
    private static bool SameIdentity(Round Consensus, ResolvedRunConfiguration Configuration, string Revision)
    {
        return ReferenceEquals(Consensus.Configuration, Configuration) &&
               string.Equals(Consensus.Revision, Revision, StringComparison.Ordinal);
    }

    private static bool IsCurrent(OnlineRound Consensus)
    {
        return ReferenceEquals(CurrentRound, Consensus) &&
               ReferenceEquals(PhotonNetwork.CurrentRoom, Consensus.Room) &&
               PhotonNetwork.NetworkClientState == ClientState.Joined &&
               string.Equals(Consensus.Revision, SegmentRegistry.ManifestRevision, StringComparison.Ordinal);
    }

    /// <summary>
    /// The count check inside the loop stops the copy if there are more keys than Players.Count
    /// reported. Sorting lets the master's commit and each local snapshot be compared element by
    /// element; keys {5, 2, 9}, for example, give [2, 5, 9].
    /// </summary>
    private static bool TryCurrentActors(Room Room, out int[] Actors)
    {
        Actors = new int[Room.Players.Count];
        int Count = 0;
        foreach (int Actor in Room.Players.Keys)
        {
            if (Actor <= 0 || Count == Actors.Length)
            {
                return false;
            }
            Actors[Count++] = Actor;
        }
        if (Count != Actors.Length || Count == 0)
        {
            return false;
        }
        Array.Sort(Actors);
        return true;
    }

    /// <summary>
    /// Actors holds distinct numbers, so equal length plus every cached actor still being present
    /// means the same membership, with no rebuild needed.
    /// </summary>
    private static bool CurrentActorsMatch(OnlineRound Consensus)
    {
        if (Consensus.Actors.Length != Consensus.Room.Players.Count)
        {
            return false;
        }
        foreach (int Actor in Consensus.Actors)
        {
            if (!Consensus.Room.Players.ContainsKey(Actor))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Brings the cached actors and master up to date with the room, and each replacement resets
    /// the pending commit. Returns false when the actor list is unusable, no master is in the room,
    /// or the local actor has left.
    /// </summary>
    private static bool RefreshTopology(OnlineRound Consensus)
    {
        if (!CurrentActorsMatch(Consensus))
        {
            if (!TryCurrentActors(Consensus.Room, out int[] Actors))
            {
                return false;
            }
            Consensus.ReplaceActors(Actors);
        }
        int Master = PhotonNetwork.MasterClient?.ActorNumber ?? 0;
        if (Master <= 0 || !Consensus.Room.Players.ContainsKey(Master))
        {
            // Set to 0 only once, so repeated frames without a master do not keep resetting the
            // commit.
            if (Consensus.MasterActor != 0)
            {
                Consensus.ReplaceMaster(0);
            }
            return false;
        }
        if (Consensus.MasterActor != Master)
        {
            Consensus.ReplaceMaster(Master);
        }
        return Consensus.Room.Players.ContainsKey(Consensus.LocalActor);
    }

    /// <summary>
    /// Failures from either the ready or the commit publication end in a disconnect. Otherwise the
    /// result is true only when the local ready entry is in place and the checks for this client's
    /// role pass.
    /// </summary>
    private static bool TryMaintainAndConfirm(OnlineRound Consensus)
    {
        bool LocalPublished = MaintainLocal(Consensus, out bool LocalReady);
        string Failure = PublicationFailure(Consensus);
        if (Failure != null)
        {
            throw PhotonRoomRejection.Disconnect(Failure);
        }
        if (!LocalPublished || !LocalReady)
        {
            return false;
        }

        // The master is confirmed once every other actor is ready and its commit is published. A
        // commit already in the room with the same epoch, master, protocol, revision and actors
        // also counts.
        if (Consensus.MasterActor == Consensus.LocalActor)
        {
            bool CommitPublished = MaintainMaster(Consensus, true, out bool CommitEchoed);
            Failure = PublicationFailure(Consensus);
            if (Failure != null)
            {
                throw PhotonRoomRejection.Disconnect(Failure);
            }
            return CommitPublished && (CommitEchoed || CommitMatches(Consensus.Room.CustomProperties[CommitKey], Consensus));
        }

        // A null key means the master is not in the cached actor list, so confirmation cannot
        // happen this frame.
        if (Consensus.MasterReadyKey == null ||
            !ReadyMatches(Consensus.Room.CustomProperties[Consensus.MasterReadyKey],
                Consensus, Consensus.MasterActor, true))
        {
            return false;
        }
        // The master is excluded here because its entry was validated just above, and the loop
        // skips the local actor.
        return CommitMatches(Consensus.Room.CustomProperties[CommitKey], Consensus) &&
               CurrentReadySetMatches(Consensus, true, Consensus.MasterActor);
    }

    /// <summary>
    /// LocalReady is the ready publication's result for this client's own key. The return value
    /// says whether publishing was attempted, which is skipped after an earlier failure, on a stale
    /// round, or when the refreshed topology has no master or no local actor.
    /// </summary>
    private static bool MaintainLocal(OnlineRound Consensus, out bool LocalReady)
    {
        LocalReady = false;
        if (PublicationFailure(Consensus) != null || !IsCurrent(Consensus) || !RefreshTopology(Consensus))
        {
            return false;
        }
        LocalReady = Consensus.ReadyPublication.AwaitEcho(Consensus.Room, Consensus.LocalReadyKey,
            Consensus.ReadyValue, "The custom content list could not be sent.");
        return true;
    }

    /// <summary>
    /// ValidateIdentity decides whether a peer's malformed or different entry in the same epoch
    /// throws or only counts as not ready.
    /// </summary>
    private static bool MaintainMaster(OnlineRound Consensus, bool ValidateIdentity, out bool CommitEchoed)
    {
        bool AllReady = CurrentReadySetMatches(Consensus, ValidateIdentity, 0);
        CommitEchoed = MaintainCommit(Consensus, AllReady);
        return AllReady;
    }

    /// <summary>
    /// While anyone is not ready, the commit is withdrawn and forgotten. Once all are ready it is
    /// built from the current topology and kept until a topology change resets it.
    /// </summary>
    private static bool MaintainCommit(OnlineRound Consensus, bool AllReady)
    {
        if (!AllReady)
        {
            Consensus.ResetCommit();
            return false;
        }
        Consensus.DesiredCommit ??= CreateCommitValue(Consensus.Epoch, Consensus.Revision,
            Consensus.MasterActor, Consensus.Actors);
        return Consensus.CommitPublication.AwaitEcho(Consensus.Room, CommitKey,
            Consensus.DesiredCommit, "The custom content confirmation could not be sent.");
    }

    private static string PublicationFailure(OnlineRound Consensus)
    {
        return Consensus.ReadyPublication.Failure ?? Consensus.CommitPublication.Failure;
    }

    /// <summary>
    /// Background upkeep, also run on rejoining: it drops a stale round and otherwise republishes
    /// the local entry and, on the master, the commit. Identity validation is off here, so a peer's
    /// bad entry only makes the master wait.
    /// </summary>
    internal static void MaintainCurrent()
    {
        Room Room = PhotonNetwork.CurrentRoom;
        if (CurrentRound is OfflineRound Offline)
        {
            // An offline round lapses once the room changes, becomes online, or the revision
            // changes.
            if (!ReferenceEquals(Offline.Room, Room) ||
                (Room != null && !Room.IsOffline) ||
                !string.Equals(Offline.Revision, SegmentRegistry.ManifestRevision, StringComparison.Ordinal))
            {
                CurrentRound = null;
            }
            return;
        }
        if (CurrentRound is not OnlineRound Online)
        {
            return;
        }
        if (!IsCurrent(Online))
        {
            if (ReferenceEquals(CurrentRound, Online))
            {
                CurrentRound = null;
            }
            return;
        }

        bool LocalPublished = MaintainLocal(Online, out bool LocalReady);
        // Only the master keeps a commit, and only after its own entry is in place without
        // failures.
        if (!LocalPublished || !LocalReady || PublicationFailure(Online) != null || Online.MasterActor != Online.LocalActor)
        {
            return;
        }
        MaintainMaster(Online, false, out _);
    }

    /// <summary>
    /// Checks every cached actor except the local one and ExcludedActor. Passing 0 excludes no one,
    /// since cached actor numbers are positive.
    /// </summary>
    private static bool CurrentReadySetMatches(OnlineRound Consensus, bool ValidateIdentity, int ExcludedActor)
    {
        for (int Index = 0; Index < Consensus.Actors.Length; Index++)
        {
            int Actor = Consensus.Actors[Index];
            if (Actor != Consensus.LocalActor && Actor != ExcludedActor &&
                !ReadyMatches(Consensus.Room.CustomProperties[Consensus.ActorReadyKeys[Index]], Consensus, Actor, ValidateIdentity))
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Entries from another epoch, or too short to carry an epoch, are stale and simply not ready.
    /// Within the same epoch, a wrong shape, protocol or revision is a real mismatch, and it throws
    /// only when ValidateIdentity is set.
    /// </summary>
    private static bool ReadyMatches(object Value, OnlineRound Consensus, int Actor, bool ValidateIdentity)
    {
        if (Value is not object[] Fields || Fields.Length < 2 ||
            Fields[1] is not string Epoch || !string.Equals(Epoch, Consensus.Epoch, StringComparison.Ordinal))
        {
            return false;
        }
        if (Fields.Length != 3 || Fields[0] is not string ProtocolName || Fields[2] is not string Revision)
        {
            if (ValidateIdentity)
            {
                throw PhotonRoomRejection.Disconnect($"Player {Actor} published a malformed final custom-content manifest.");
            }
            return false;
        }
        if (!string.Equals(ProtocolName, Protocol, StringComparison.Ordinal))
        {
            if (ValidateIdentity)
            {
                throw PhotonRoomRejection.Disconnect($"Player {Actor} uses an incompatible final custom-content protocol.");
            }
            return false;
        }
        if (string.Equals(Revision, Consensus.Revision, StringComparison.Ordinal))
        {
            return true;
        }
        if (ValidateIdentity)
        {
            throw PhotonRoomRejection.Disconnect($"Player {Actor} has different surviving JALLETIX content.");
        }
        return false;
    }

    /// <summary>
    /// Follows the same staleness rule as ReadyMatches, but a same-epoch commit with the wrong
    /// shape always throws. A commit naming another master counts as outdated and is ignored before
    /// its protocol and revision are checked.
    /// </summary>
    private static bool CommitMatches(object Value, OnlineRound Consensus)
    {
        if (Value is not object[] Fields || Fields.Length < 2 ||
            Fields[1] is not string Epoch || !string.Equals(Epoch, Consensus.Epoch, StringComparison.Ordinal))
        {
            return false;
        }
        if (Fields.Length != 5 || Fields[0] is not string ProtocolName ||
            Fields[2] is not string Revision || Fields[3] is not int Master ||
            Fields[4] is not int[] Actors)
        {
            throw PhotonRoomRejection.Disconnect("The host sent an invalid custom content confirmation.");
        }
        if (Master != Consensus.MasterActor)
        {
            return false;
        }
        if (!string.Equals(ProtocolName, Protocol, StringComparison.Ordinal))
        {
            throw PhotonRoomRejection.Disconnect("The host uses an incompatible custom content protocol.");
        }
        if (!string.Equals(Revision, Consensus.Revision, StringComparison.Ordinal))
        {
            throw PhotonRoomRejection.Disconnect("The host has different accepted JALLETIX content.");
        }
        // Both lists are sorted, so comparing element by element decides equality. A commit of [3,
        // 5] against a local [3, 5, 9], for example, returns false and the client waits for a
        // fresh commit.
        if (Actors.Length != Consensus.Actors.Length)
        {
            return false;
        }
        for (int Index = 0; Index < Actors.Length; Index++)
        {
            if (Actors[Index] != Consensus.Actors[Index])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Identity shared by both kinds of round: the configuration reference and the manifest
    /// revision.
    /// </summary>
    private abstract class Round
    {
        protected Round(ResolvedRunConfiguration Configuration, string Revision)
        {
            this.Configuration = Configuration;
            this.Revision = Revision;
        }

        internal ResolvedRunConfiguration Configuration
        {
            get;
        }
        internal string Revision
        {
            get;
        }
        /// <summary>
        /// Read through the configuration on each access, so it follows that object's current
        /// epoch.
        /// </summary>
        internal string Epoch => Configuration.Protocol.GenerationEpoch;
    }

    private sealed class OfflineRound : Round
    {
        internal OfflineRound(Room Room, ResolvedRunConfiguration Configuration, string Revision)
            : base(Configuration, Revision)
        {
            this.Room = Room;
        }

        internal Room Room
        {
            get;
        }
    }

    /// <summary>
    /// State for one room session: the cached topology, precomputed keys and values, and the two
    /// property publications, which persist across frames while the round is reused.
    /// </summary>
    private sealed class OnlineRound : Round
    {
        internal OnlineRound(Room Room, ResolvedRunConfiguration Configuration, string Revision,
            int LocalActor, int MasterActor, int[] Actors)
            : base(Configuration, Revision)
        {
            this.Room = Room;
            this.LocalActor = LocalActor;
            LocalReadyKey = ReadyKey(LocalActor);
            this.Actors = [];
            ActorReadyKeys = [];
            // Actors are set before the master so that the master's ready key can be found among
            // them.
            ReplaceActors(Actors);
            ReplaceMaster(MasterActor);
            // Relies on Configuration having been set by the base constructor, because Epoch reads
            // it.
            ReadyValue = CreateReadyValue(Epoch, Revision);
        }

        internal Room Room
        {
            get;
        }
        internal int LocalActor
        {
            get;
        }
        internal string LocalReadyKey
        {
            get;
        }
        internal object[] ReadyValue
        {
            get;
        }
        internal int MasterActor
        {
            get; private set;
        }
        internal string MasterReadyKey
        {
            get; private set;
        }
        internal int[] Actors
        {
            get; private set;
        }
        internal string[] ActorReadyKeys
        {
            get; private set;
        }
        internal RoomPropertyPublication ReadyPublication
        {
            get;
        } = new();
        internal RoomPropertyPublication CommitPublication
        {
            get;
        } = new();
        /// <summary>
        /// Built lazily by MaintainCommit. Null means it must be built again from the current
        /// master and actors.
        /// </summary>
        internal object[] DesiredCommit
        {
            get; set;
        }

        /// <summary>
        /// The local actor reuses LocalReadyKey. Any change of actors invalidates the master's key
        /// and the pending commit.
        /// </summary>
        internal void ReplaceActors(int[] Actors)
        {
            this.Actors = Actors;
            ActorReadyKeys = new string[Actors.Length];
            for (int Index = 0; Index < Actors.Length; Index++)
            {
                ActorReadyKeys[Index] = Actors[Index] == LocalActor
                    ? LocalReadyKey
                    : ReadyKey(Actors[Index]);
            }
            RefreshMasterReadyKey();
            ResetCommit();
        }

        internal void ReplaceMaster(int Actor)
        {
            MasterActor = Actor;
            RefreshMasterReadyKey();
            ResetCommit();
        }

        /// <summary>
        /// Called on every topology change and whenever not everyone is ready, so a commit built
        /// for an older master or actor list is not kept.
        /// </summary>
        internal void ResetCommit()
        {
            DesiredCommit = null;
            CommitPublication.Reset();
        }

        /// <summary>
        /// Leaves the key null when the master is not in Actors, as when MasterActor is 0.
        /// </summary>
        private void RefreshMasterReadyKey()
        {
            MasterReadyKey = null;
            for (int Index = 0; Index < Actors.Length; Index++)
            {
                if (Actors[Index] == MasterActor)
                {
                    MasterReadyKey = ActorReadyKeys[Index];
                    return;
                }
            }
        }
    }
}
