/*
 * Keeps per-source interaction state in step across clients: each registration publishes a
 * versioned seven-element record into a Photon room property named by a hash of its key. Clients
 * apply a record only once they see it confirmed in the room. Only the authority publishes, by
 * compare-and-swap against the last confirmed record, and Tick and MasterChanged retry unconfirmed
 * entries. Checkpoints from a loaded quicksave or from disposed registrations wait in Restored for
 * a matching registration. Saving rebases these checkpoints to the save clock, and the bytes held
 * are reported to the run's replay budget.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Every interaction change is published by the current authority through Photon
/// room properties and applied by every client once it is confirmed. Saved
/// checkpoints are retained until their occurrence registers again.
/// </summary>
internal sealed class WorldInteractionLedger {
    /// <summary>
    /// Register rejects any kind above FixtureKind, and CaptureQuicksave uses the kind to pick how
    /// a retained payload is rebased.
    /// </summary>
    internal const byte PropKind = 0, FixtureKind = 1;
    /// <summary>
    /// First element of every published record; Adopt rejects records with any other tag.
    /// </summary>
    private const string Protocol = "JALLETIX/WorldInteraction/v1";
    private readonly MapRun Run;
    /// <summary>
    /// Entries is indexed by source key and Properties by the hashed room property name, so
    /// PropertiesChanged can map incoming room keys back to registrations.
    /// </summary>
    private readonly Dictionary<string, Registration> Entries = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Registration> Properties = new(StringComparer.Ordinal);
    /// <summary>
    /// Pending holds registrations whose submitted record is not yet confirmed; Waiting holds those
    /// with no confirmed value that still need an initial publication. If either is non-empty,
    /// saving is refused.
    /// </summary>
    private readonly HashSet<Registration> Pending = new(), Waiting = new();
    /// <summary>
    /// Checkpoints waiting for their key to register again, either imported from the loaded
    /// quicksave or left behind by a disposed registration.
    /// </summary>
    private readonly Dictionary<string, RetainedCheckpoint> Restored = new(StringComparer.Ordinal);
    private bool Released;
    /// <summary>
    /// Master client id recorded when publishing or at the last master change; Tick compares it
    /// with the room to notice a switch it was not told about.
    /// </summary>
    private int Authority;
    /// <summary>
    /// Sum of bytes held by retained checkpoints and by each registration's last record, mirrored
    /// into the run's replay budget.
    /// </summary>
    private int RetainedBytes;

    internal WorldInteractionLedger(MapRun Run) {
        this.Run = Run;
        foreach (MapQuicksave.WorldInteractionSave save
            in Peak.Quicksave.ShouldUseSaveData
                ? Run.Ingress.LoadedQuicksaveLayout?.worldInteractions
                  ?? Array.Empty<MapQuicksave.WorldInteractionSave>()
                : Array.Empty<MapQuicksave.WorldInteractionSave>()) {
            // Dictionary.Add throws on a repeated key, so a save with duplicate keys fails
            // construction; the checked sum throws on overflow.
            Restored.Add(save.key, new ImportedCheckpoint(save));
            RetainedBytes = checked(RetainedBytes + save.ReservedBytes);
        }
        Run.ReplayBudget.Reserve(this, RetainedBytes);
    }
    internal bool HasPending => Pending.Count != 0 || Waiting.Count != 0;
    /// <summary>
    /// Without a room or offline, the run owner is the authority; online, only the master client
    /// publishes.
    /// </summary>
    internal bool IsAuthority =>
        !Released && Run.Network.OwnsCurrentRun &&
        (PhotonNetwork.CurrentRoom == null || PhotonNetwork.CurrentRoom.IsOffline ||
         PhotonNetwork.IsMasterClient);

    internal Registration Register(
        string Key, byte Kind, byte[] Initial, Action<byte[], bool> ApplyConfirmed,
        Func<double, byte[]> CaptureForSave,
        Func<byte[], double, byte[]>? RestoreForPublication = null,
        Func<byte[]?>? PrepareInitialForPublication = null) {
        // Kind must be 0 or 1, and each key may be live only once.
        if (Released || Kind > FixtureKind || Entries.ContainsKey(Key))
            throw new InvalidOperationException("World interaction registration is duplicated or outside its lifetime.");
        var entry = new Registration(
            this, Key, Kind, Initial, ApplyConfirmed, CaptureForSave);
        entry.PrepareInitialForPublication = PrepareInitialForPublication;
        Entries.Add(Key, entry);
        Properties.Add(entry.PropertyKey, entry);
        try {
            // A retained checkpoint takes over: its payload becomes the initial value and is
            // applied as a replay on first adoption. It must be translated to the current clock
            // before publishing, so RestoreForPublication is required here, and its bytes leave
            // the retained total.
            if (Restored.Remove(Key, out RetainedCheckpoint retained)) {
                MapQuicksave.WorldInteractionSave save = retained.Saved;
                if (save.kind != Kind)
                    throw new InvalidOperationException("Saved world interaction has a different behavior.");
                entry.Initial = (byte[])save.payload.Clone();
                entry.InitialReplay = true;
                entry.Checkpoint = retained;
                entry.PrepareInitialForPublication = null;
                entry.RestoreForPublication = RestoreForPublication
                    ?? throw new InvalidOperationException(
                        "Saved world interaction has no checkpoint time translation.");
                RetainedBytes -= save.ReservedBytes;
            }
            // A value already in the room wins over the local initial one; a missing property
            // reads as null and is ignored.
            entry.Observe(PhotonNetwork.CurrentRoom?.CustomProperties[entry.PropertyKey]);
            // Still unconfirmed, so it is queued and Tick keeps retrying PublishInitial until this
            // client can publish.
            if (!entry.Ready) {
                Waiting.Add(entry);
                entry.PublishInitial();
            }
            return entry;
        } catch {
            entry.Dispose();
            throw;
        }
    }
    internal void PropertiesChanged(Hashtable Changed) {
        if (Released) return;
        // Room keys that are not strings or belong to no live registration are ignored.
        foreach (System.Collections.DictionaryEntry changed in Changed)
            if (changed.Key is string key &&
                Properties.TryGetValue(key, out Registration? registration))
                registration.Observe(changed.Value);
    }
    internal void MasterChanged() {
        if (Released) return;
        Authority = PhotonNetwork.CurrentRoom?.MasterClientId ?? 0;
        // Publications that were in flight under the old master are dropped; each entry instead
        // adopts whatever the room now holds and, if still empty, is published again.
        Pending.Clear();
        // A copy is iterated because confirmation callbacks may dispose registrations, which
        // removes them from Entries.
        foreach (Registration entry in new List<Registration>(Entries.Values)) {
            entry.PendingValue = null;
            entry.Observe(PhotonNetwork.CurrentRoom?.CustomProperties[entry.PropertyKey]);
            if (!entry.Ready) entry.PublishInitial();
        }
    }
    internal void Tick() {
        if (Released || !HasPending) return;
        Room? room = PhotonNetwork.CurrentRoom;
        // Catches an online master switch that MasterChanged was not called for, including the
        // first tick while Authority is still 0.
        if (room != null && !room.IsOffline && Authority != room.MasterClientId) {
            MasterChanged();
            return;
        }
        foreach (Registration entry in new List<Registration>(Pending)) {
            // The room is read again in case the confirming property update was missed; a
            // publication still unconfirmed after the peer's disconnect timeout is fatal.
            entry.Observe(PhotonNetwork.CurrentRoom?.CustomProperties[entry.PropertyKey]);
            if (entry.PendingValue != null &&
                Time.realtimeSinceStartupAsDouble >= entry.PendingDeadline)
                throw new InvalidOperationException(
                    "World interaction confirmation exceeded the Photon transport deadline.");
        }
        // Retries entries that were blocked on authority, the presentation clock or a restore
        // anchor.
        foreach (Registration entry in new List<Registration>(Waiting))
            entry.PublishInitial();
    }
    internal MapQuicksave.WorldInteractionSave[] CaptureQuicksave(double Clock) {
        // A save may only contain records the room has confirmed.
        if (HasPending)
            throw new InvalidOperationException("World interaction state is not confirmed for saving.");
        List<MapQuicksave.WorldInteractionSave> saves =
            new(Entries.Count + Restored.Count);
        foreach (Registration entry in Entries.Values)
            saves.Add(new MapQuicksave.WorldInteractionSave {
                key = entry.Key,
                kind = entry.Kind,
                payload = entry.CaptureForSave(Clock)
            });
        foreach (RetainedCheckpoint retained in Restored.Values) {
            MapQuicksave.WorldInteractionSave save = retained.Saved;
            // A live checkpoint carries the clock it was captured at; an imported one is rebased
            // from the run's checkpoint restore clock, which must exist.
            double originClock = retained is LiveCheckpoint live
                ? live.Clock
                : Run.HookedGeneration.CheckpointRestoreClock
                  ?? throw new InvalidOperationException(
                      "Saved world checkpoint has no confirmed restoration anchor.");
            // Payload times move from the origin clock to the save clock; for example, a prop
            // checkpoint is restored at its origin and re-encoded at Clock.
            byte[] payload = save.kind switch {
                PropKind => PropInteractionState.Decode(
                    PropInteractionState.Restore(save.payload, originClock))
                    .EncodeCheckpoint(Clock),
                FixtureKind => NativeClimbingFixtureRuntime.RebaseCheckpoint(
                    save.payload, originClock, Clock),
                _ => throw new InvalidOperationException(
                    "Retained world checkpoint has an unsupported behavior.")
            };
            saves.Add(new MapQuicksave.WorldInteractionSave {
                key = save.key, kind = save.kind, payload = payload
            });
        }
        // Sorting by ordinal key gives an order that does not depend on dictionary order.
        saves.Sort((Left, Right) => StringComparer.Ordinal.Compare(Left.key, Right.key));
        return saves.ToArray();
    }
    internal void PruneReleased() {
        foreach (string key in new List<string>(Restored.Keys)) {
            // Keys must start with eight hex digits and a colon that name the occurrence slot,
            // e.g. "0000000A:..." gives slot 10; any other form is an error.
            int separator = key.IndexOf(':');
            if (separator != 8 || !int.TryParse(
                    key[..separator], NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out int slot))
                throw new InvalidOperationException(
                    "World interaction source has an invalid occurrence key.");
            // Only checkpoints of released slots are dropped; slots beyond the current array are
            // kept.
            if (slot < Run.Slots.Length && Run.Slots[slot].Released) {
                RetainedBytes -= Restored[key].Saved.ReservedBytes;
                Restored.Remove(key);
            }
        }
        Run.ReplayBudget.Reserve(this, RetainedBytes);
    }
    internal void EndSourceLifetime(HookedPropTarget Target, int Revision) {
        string prefix = NativeSpawnAdmission.HookedSourcePrefix(Target, Revision);
        // Disposing live entries can retain them into Restored, so the purge that follows also
        // removes those new checkpoints; with the loops swapped they would remain.
        foreach (Registration entry in new List<Registration>(Entries.Values))
            if (entry.Key.StartsWith(prefix, StringComparison.Ordinal))
                entry.Dispose();
        foreach (string key in new List<string>(Restored.Keys))
            if (key.StartsWith(prefix, StringComparison.Ordinal)) {
                RetainedBytes -= Restored[key].Saved.ReservedBytes;
                Restored.Remove(key);
            }
        Run.ReplayBudget.Reserve(this, RetainedBytes);
    }
    internal void Clear() {
        // Set first, so Observe, publication and any later Dispose stop acting on this ledger.
        Released = true;
        Room? room = PhotonNetwork.CurrentRoom;
        try {
            if (room != null && !room.IsOffline && PhotonNetwork.IsMasterClient) {
                Hashtable properties = new();
                foreach (Registration entry in Entries.Values) {
                    // Only properties that still hold this client's confirmed record are deleted;
                    // a differing value is left in place.
                    object[]? proof = entry.CurrentValue;
                    if (proof != null && PhotonPropertyProtocol.SameValue(
                            room.CustomProperties[entry.PropertyKey], proof))
                        properties[entry.PropertyKey] = null;
                }
                if (properties.Count != 0 && !room.SetCustomProperties(properties))
                    throw new InvalidOperationException("World interaction room cleanup was rejected.");
            }
        } finally {
            // Local state and the budget reservation are reset even if the room cleanup throws.
            Entries.Clear();
            Properties.Clear();
            Pending.Clear();
            Waiting.Clear();
            Restored.Clear();
            Run.ReplayBudget.Reserve(this, 0);
            RetainedBytes = 0;
        }
    }
    internal sealed class Registration : IDisposable {
        private readonly WorldInteractionLedger Owner;
        private readonly Action<byte[], bool> ApplyConfirmed;
        internal readonly Func<double, byte[]> CaptureForSave;
        internal readonly string Key, PropertyKey;
        internal readonly byte Kind;
        internal byte[] Initial;
        /// <summary>
        /// CurrentValue is the last confirmed record; PendingValue is the record this client
        /// submitted and has not yet seen confirmed.
        /// </summary>
        internal object[]? CurrentValue, PendingValue;
        internal double PendingDeadline;
        /// <summary>
        /// Revision belongs to CurrentValue; Bytes is the serialized size counted for it in the
        /// owner's RetainedBytes.
        /// </summary>
        private long Revision;
        private int Bytes;
        private bool Disposed;
        /// <summary>
        /// Set for a restored checkpoint so that its first adopted value is applied with the replay
        /// flag.
        /// </summary>
        internal bool InitialReplay;
        internal Func<byte[], double, byte[]>? RestoreForPublication;
        internal Func<byte[]?>? PrepareInitialForPublication;
        internal RetainedCheckpoint? Checkpoint;
        internal Registration(
            WorldInteractionLedger Owner, string Key, byte Kind, byte[] Initial,
            Action<byte[], bool> ApplyConfirmed, Func<double, byte[]> CaptureForSave) {
            this.Owner = Owner;
            this.Key = Key;
            this.Kind = Kind;
            this.Initial = (byte[])Initial.Clone();
            this.ApplyConfirmed = ApplyConfirmed;
            this.CaptureForSave = CaptureForSave;
            using var hash = SHA256.Create();
            // The property name is the prefix plus the 64 uppercase hex digits of the key's
            // SHA-256, so its length does not depend on the key.
            PropertyKey = "af.jalletix.library/state/interaction/" +
                BitConverter.ToString(
                    hash.ComputeHash(System.Text.Encoding.UTF8.GetBytes(Key)))
                    .Replace("-", "");
        }
        internal bool Ready => CurrentValue != null && !Disposed;
        internal bool CanRequest => Ready && Owner.IsAuthority && PendingValue == null;
        internal void PublishInitial() {
            // Each early return leaves the entry in Waiting for Tick to try again.
            if (!Owner.IsAuthority || !Owner.Run.PresentationClockReady || PendingValue != null) return;
            // A restored payload is translated once to the current clock, from the live
            // checkpoint's clock or else the run's restore clock; with no clock yet, publication
            // waits.
            if (RestoreForPublication is { } restore) {
                double? originClock = Checkpoint is LiveCheckpoint live
                    ? live.Clock
                    : Owner.Run.HookedGeneration.CheckpointRestoreClock;
                if (originClock is not double clock) return;
                Initial = restore(Initial, clock);
                RestoreForPublication = null;
                Checkpoint = null;
            } else if (PrepareInitialForPublication is { } prepare) {
                // A null result means the preparer is not ready; the callback stays set for the
                // next attempt.
                byte[]? prepared = prepare();
                if (prepared == null) return;
                Initial = prepared;
                PrepareInitialForPublication = null;
            }
            Request(Initial);
        }
        internal bool Request(byte[] Payload) {
            if (Disposed || !Owner.IsAuthority || PendingValue != null) return false;
            // Record layout checked by Adopt: protocol, generation epoch, layout revision, key,
            // kind, next revision, payload copy.
            var value = new object[] {
                Protocol, Owner.Run.GenerationEpoch, Owner.Run.LayoutRevision,
                Key, Kind, checked(Revision + 1L), (byte[])Payload.Clone()
            };
            int bytes = GeneratedRpcDeferral.SerializePhotonValue(value).Length;
            if (bytes > 32767)
                throw new InvalidOperationException(
                    "World interaction exceeds the synchronized property capacity.");
            // The budget is asked for the total with this entry's old size swapped for the new one
            // before RetainedBytes and Bytes are updated.
            Owner.Run.ReplayBudget.Reserve(
                Owner, checked(Owner.RetainedBytes - Bytes + bytes));
            Owner.RetainedBytes += bytes - Bytes;
            Bytes = bytes;
            Room? room = PhotonNetwork.CurrentRoom;
            // With no online room there is nothing to confirm, so the record is adopted at once.
            if (room == null || room.IsOffline) {
                Adopt(value, InitialReplay && !Ready);
                return true;
            }
            Owner.Authority = room.MasterClientId;
            PendingValue = value;
            Owner.Pending.Add(this);
            // The deadline is the peer's DisconnectTimeout, in milliseconds, from now; for
            // example, 10000 gives 10 seconds.
            PendingDeadline = Time.realtimeSinceStartupAsDouble +
                PhotonNetwork.NetworkingClient.LoadBalancingPeer.DisconnectTimeout / 1000d;
            // Compare-and-swap: the write needs the room to still hold the last confirmed record,
            // and a first publication sends no expectation.
            Hashtable? expected = CurrentValue == null
                ? null : new Hashtable { [PropertyKey] = CurrentValue };
            if (!room.SetCustomProperties(
                    new Hashtable { [PropertyKey] = value }, expected))
                throw new InvalidOperationException(
                    "World interaction publication was rejected.");
            // The local cache may already show the outcome; otherwise PropertiesChanged or Tick
            // confirms it later.
            Observe(room.CustomProperties[PropertyKey]);
            return true;
        }
        internal void Observe(object? Value) {
            // Null, an empty array and the very object already adopted are ignored.
            if (Disposed || Value == null || Value is object[] { Length: 0 } ||
                Value == CurrentValue) return;
            object[]? proposed = PendingValue;
            if (proposed != null) {
                // While a publication is pending, only the proposed record confirms it. The old
                // confirmed value means it is still waiting, and any third value means another
                // write got in first, which is fatal.
                if (PhotonPropertyProtocol.SameValue(Value, proposed)) {
                    PendingValue = null;
                    Owner.Pending.Remove(this);
                    Adopt(proposed, InitialReplay && !Ready);
                } else if (!PhotonPropertyProtocol.SameValue(Value, CurrentValue))
                    throw new InvalidOperationException(
                        "World interaction publication lost its expected revision.");
                return;
            }
            // The first value a client adopts is applied as a replay.
            Adopt(Value, !Ready);
        }
        private void Adopt(object Value, bool Replay) {
            // Every slot must match this run, source and kind, and revisions may not go backwards.
            // A repeat of the current revision must be the identical record: with Revision 3,
            // revision 2 throws, an identical 3 is a no-op and 4 is applied.
            if (Value is not object[] value || value.Length != 7 ||
                value[0] is not string protocol || protocol != Protocol ||
                value[1] is not string epoch || epoch != Owner.Run.GenerationEpoch ||
                value[2] is not int layout || layout != Owner.Run.LayoutRevision ||
                value[3] is not string key || key != Key ||
                value[4] is not byte kind || kind != Kind ||
                value[5] is not long revision || revision <= 0 || revision < Revision ||
                value[6] is not byte[] bytes || bytes.Length > 32767 ||
                (revision == Revision && !PhotonPropertyProtocol.SameValue(Value, CurrentValue)))
                throw new InvalidOperationException(
                    "World interaction state violates its source, behavior or revision contract.");
            if (revision == Revision) return;
            int proofBytes = GeneratedRpcDeferral.SerializePhotonValue(value).Length;
            Owner.Run.ReplayBudget.Reserve(
                Owner, checked(Owner.RetainedBytes - Bytes + proofBytes));
            // The callback runs before the entry's state changes, so if it throws, the entry keeps
            // its old revision, value and byte count.
            ApplyConfirmed(bytes, Replay);
            Owner.RetainedBytes += proofBytes - Bytes;
            Bytes = proofBytes;
            CurrentValue = (object[])PhotonPropertyProtocol.Snapshot(value);
            Revision = revision;
            // Once a value is adopted, the one-shot preparation and restore steps no longer apply
            // and the entry leaves Waiting.
            PrepareInitialForPublication = null;
            RestoreForPublication = null;
            Checkpoint = null;
            Owner.Waiting.Remove(this);
        }
        public void Dispose() {
            if (Disposed) return;
            if (Owner.Released) {
                Disposed = true;
                return;
            }
            // Unless the run is ending, a confirmed value outlives the registration as a
            // LiveCheckpoint captured at the presentation clock, and its bytes stay counted under
            // that checkpoint.
            bool retain = !Owner.Run.Releasing && !Owner.Run.Released &&
                CurrentValue != null;
            if (retain) {
                double clock = Owner.Run.PresentationClock;
                Owner.Restored[Key] = new LiveCheckpoint(new MapQuicksave.WorldInteractionSave {
                    key = Key, kind = Kind,
                    payload = CaptureForSave(clock), ReservedBytes = Bytes
                }, clock);
            }
            Disposed = true;
            Owner.Pending.Remove(this);
            Owner.Waiting.Remove(this);
            Owner.Entries.Remove(Key);
            Owner.Properties.Remove(PropertyKey);
            // Only a discarded entry gives its bytes back.
            if (!retain) Owner.RetainedBytes -= Bytes;
            Owner.Run.ReplayBudget.Reserve(Owner, Owner.RetainedBytes);
            // The authority deletes the room property only while it still holds this entry's
            // confirmed record.
            if (Owner.IsAuthority && PhotonNetwork.CurrentRoom is { IsOffline:false } room &&
                CurrentValue is { } proof &&
                !room.SetCustomProperties(
                    new Hashtable { [PropertyKey] = null },
                    new Hashtable { [PropertyKey] = proof }))
                throw new InvalidOperationException("World interaction retirement was rejected.");
        }
    }
    /// <summary>
    /// Saved record held until its key registers again; its ReservedBytes count against the budget
    /// meanwhile.
    /// </summary>
    internal abstract class RetainedCheckpoint {
        internal readonly MapQuicksave.WorldInteractionSave Saved;
        protected RetainedCheckpoint(MapQuicksave.WorldInteractionSave Saved) {
            this.Saved = Saved;
        }
    }
    /// <summary>
    /// Comes from the loaded quicksave and has no clock of its own, so the run's checkpoint restore
    /// clock serves as its origin.
    /// </summary>
    private sealed class ImportedCheckpoint : RetainedCheckpoint {
        public ImportedCheckpoint(MapQuicksave.WorldInteractionSave Saved) : base(Saved) { }
    }
    /// <summary>
    /// Left by a disposed registration, together with the presentation clock its payload was
    /// captured at.
    /// </summary>
    private sealed class LiveCheckpoint : RetainedCheckpoint {
        internal readonly double Clock;
        public LiveCheckpoint(MapQuicksave.WorldInteractionSave Saved, double Clock)
            : base(Saved) {
            this.Clock = Clock;
        }
    }
}
