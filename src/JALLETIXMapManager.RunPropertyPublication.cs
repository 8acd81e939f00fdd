/*
 * Publishes room custom properties wrapped with the current run's generation epoch and layout
 * revision, then tracks each key until the room echoes that envelope back. Publish snapshots and
 * wraps the value, records it as pending and asks its RoomPropertyPublication to await the echo.
 * Confirm clears keys whose changed value matches, and Maintain retries the rest and reports a
 * failure. Cancel and CancelAll drop pending keys and reset their publications.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace JALLETIX.Library
{
    internal sealed class RunPropertyPublication
    {
        private readonly MapRun Run;
        /// <summary>
        /// Keyed by property name with ordinal comparison, holding at most one in-flight
        /// publication per key.
        /// </summary>
        private readonly Dictionary<string, PendingRunProperty> Pending = new Dictionary<string, PendingRunProperty>(StringComparer.Ordinal);

        internal RunPropertyPublication(MapRun Run) => this.Run = Run ?? throw new ArgumentNullException(nameof(Run));

        internal bool HasPending => Pending.Count != 0;

        internal bool IsPending(string Key) => Pending.ContainsKey(Key);

        internal bool Publish(string Key, object Value)
        {
            Room Room = PhotonNetwork.CurrentRoom;
            if (Room is null) return false;
            // A repeat publish for a key still in flight sends nothing new. It returns true only
            // if the value equals the pending one, so a different value returns false instead of
            // replacing it.
            if (Pending.TryGetValue(Key, out PendingRunProperty Existing))
                return PhotonPropertyProtocol.SameValue(Existing.Value, Value);

            // The envelope carries the snapshot, not the caller's value, and later comparisons use
            // it too.
            object Snapshot = PhotonPropertyProtocol.Snapshot(Value);
            object[] Envelope = PhotonPropertyProtocol.RunValue(Run.GenerationEpoch, Run.LayoutRevision, Snapshot);
            PendingRunProperty Publication = new PendingRunProperty(Snapshot, Envelope);
            Pending.Add(Key, Publication);
            bool Acknowledged = Publication.Publication.AwaitEcho(
                Room,
                Key,
                Envelope,
                "The synchronized map property could not be published.");
            if (Publication.Publication.Failure != null)
            {
                Pending.Remove(Key);
                return false;
            }
            // Returns true even without an echo yet; the key then stays pending for Confirm or
            // Maintain to clear.
            if (Acknowledged) Pending.Remove(Key);
            return true;
        }

        internal void Confirm(Hashtable Changed)
        {
            if (Pending.Count == 0) return;
            // Loops over a copy of the keys because entries are removed inside the loop.
            foreach (string Key in new List<string>(Pending.Keys))
            {
                if (!Changed.TryGetValue(Key, out object Confirmed)) continue;
                // Matches against the whole envelope, so an echo with another epoch or revision
                // does not confirm.
                if (Pending.TryGetValue(Key, out PendingRunProperty Publication) && PhotonPropertyProtocol.SameValue(Confirmed, Publication.Envelope))
                    Pending.Remove(Key);
            }
        }

        internal bool Maintain(Room Room, out string Failure)
        {
            Failure = null;
            foreach (KeyValuePair<string, PendingRunProperty> Entry in new List<KeyValuePair<string, PendingRunProperty>>(Pending))
            {
                string Key = Entry.Key;
                PendingRunProperty Publication = Entry.Value;
                // Skips an entry that is no longer the same instance stored under its key.
                if (!Pending.TryGetValue(Key, out PendingRunProperty Current) || !ReferenceEquals(Current, Publication)) continue;
                if (Publication.Publication.AwaitEcho(Room, Key, Publication.Envelope, "The synchronized map property could not be published."))
                    Pending.Remove(Key);
                else if (Publication.Publication.Failure is string ResultingFailure)
                {
                    Failure = ResultingFailure;
                    return false;
                }
            }

            return true;
        }

        internal bool MatchesRoomValue(string Key, object Expected)
        {
            Room Room = PhotonNetwork.CurrentRoom;
            // True only when the room value has this run's epoch and revision along with the
            // expected payload.
            return Room is not null && PhotonPropertyProtocol.SameRunValue(Room.CustomProperties[Key], Run.GenerationEpoch, Run.LayoutRevision, Expected);
        }

        internal void Cancel(string Key)
        {
            // Unknown keys are ignored; a publication is reset only once it has been removed.
            if (!Pending.Remove(Key, out PendingRunProperty Publication)) return;
            Publication.Publication.Reset();
        }

        internal void CancelAll()
        {
            foreach (PendingRunProperty Publication in Pending.Values) Publication.Publication.Reset();
            Pending.Clear();
        }

        private sealed class PendingRunProperty
        {
            internal PendingRunProperty(object Value, object[] Envelope)
            {
                this.Value = Value;
                this.Envelope = Envelope;
            }

            internal object Value { get; }

            internal object[] Envelope { get; }

            internal RoomPropertyPublication Publication { get; } = new RoomPropertyPublication();
        }
    }
}
