/*
 * Builds, transmits and checks the run settings a host shares with clients through Photon room
 * properties, and holds networked quicksave loads until the matching layout selection is
 * confirmed. RunConfigurationCodec.CaptureLocal gathers the settings into immutable records
 * grouped under ResolvedRunConfiguration. Serialize writes them as a fixed sequence of
 * length-prefixed fields, and TryParse reads the same sequence back, checking each field and the
 * host's revisions against local ones. QuicksaveRoomGate wraps the game's scene-load coroutine
 * through a Harmony postfix. It waits for the host to join its room, publishes the quicksave
 * selection, waits for confirmation, and only then runs the wrapped load, with shared static state
 * fed by connection callbacks. RoomPropertyPublication sends one room property and reports success
 * once the room's own properties show the value.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using ExitGames.Client.Photon;
using HarmonyLib;
using Peak.Network;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace JALLETIX.Library {
    /// <summary>
    /// Remembers one in-flight SetCustomProperties request so that a caller polling AwaitEcho every
    /// frame with the same room, key and value sends it only once. Callers tell "still waiting"
    /// from "failed" by whether Failure is non-null after a false result.
    /// </summary>
    internal sealed class RoomPropertyPublication {
        private Room PendingRoom;
        private string PendingKey;
        private object[] PendingValue;
        internal string Failure { get; private set; }

        /// <summary>
        /// Returns true only when the room's current value for Key equals Value, and clears all
        /// pending state when it does. Trace: the first call sends and returns false. Later calls
        /// with the same arguments stop at the pending check and return false without resending.
        /// Once the value appears in Room.CustomProperties, the first check returns true.
        /// </summary>
        internal bool AwaitEcho(Room Room, string Key, object[] Value, string FailureMessage) {
            // Checked first so that a value already present succeeds without sending anything and
            // without looking at connection state.
            if (PhotonPropertyProtocol.SameValue(Room.CustomProperties[Key], Value)) {
                Reset();
                return true;
            }
            // Offline rooms are exempt from the Joined requirement. An online room must still be
            // the current room and fully joined. The pending request is left recorded here, and
            // only Failure reports the change.
            if (PhotonNetwork.CurrentRoom != Room || (!Room.IsOffline && PhotonNetwork.NetworkClientState != ClientState.Joined)) {
                Failure = "The Photon room changed before the synchronized property was confirmed.";
                return false;
            }
            // This is the same request already sent, so nothing is resent. Failure is not touched,
            // so whatever an earlier call stored stays visible.
            if (PendingRoom == Room && string.Equals(PendingKey, Key, StringComparison.Ordinal) && PendingValue != null && PhotonPropertyProtocol.SameValue(PendingValue, Value))
                return false;
            // The request is recorded before sending, so the next poll recognizes it even if the
            // send below fails.
            PendingRoom = Room;
            PendingKey = Key;
            PendingValue = Value;
            Failure = null;
            // On a refused send, the caller's message becomes Failure. The pending fields stay
            // set, so repeating the same call returns false at the pending check rather than
            // sending again.
            if (!Room.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { [Key] = Value })) {
                Failure = FailureMessage;
                return false;
            }
            // Covers a send that has already applied the value locally by the time it returns, so
            // success is reported in the same call.
            if (PhotonPropertyProtocol.SameValue(Room.CustomProperties[Key], Value)) {
                Reset();
                return true;
            }
            return false;
        }
        /// <summary>
        /// Clears the pending request and Failure so that the next AwaitEcho sends afresh, even
        /// with an identical room, key and value.
        /// </summary>
        internal void Reset() {
            PendingRoom = null;
            PendingKey = null;
            PendingValue = null;
            Failure = null;
        }
    }

    /// <summary>
    /// Active is true while a gated quicksave load is running, from the start of waiting until the
    /// wrapped load ends. Failure holds a message from the Photon callbacks below, which record
    /// only while Active. Gate polls it each frame and stops when it is set.
    /// </summary>
    internal static class QuicksaveRoomGate {
        static bool Active;
        static string Failure;

        /// <summary>
        /// Keeps an earlier message, so a disconnect that follows a matchmaking rejection does not
        /// hide the rejection text.
        /// </summary>
        internal static void ConnectionStateChanged(ClientState Current) {
            if (Active && Failure == null && (Current == ClientState.Disconnecting || Current == ClientState.Disconnected))
                Failure = "The room connection failed. Quicksave restoration stopped.";
        }

        /// <summary>
        /// Unlike the other two callbacks, this one overwrites any earlier Failure. The message
        /// carries the operation name, Photon's return code and its text.
        /// </summary>
        internal static void MatchmakingFailed(string Operation, short ReturnCode, string Message) {
            if (Active) Failure = string.Format("Photon rejected quicksave {0} ({1}): {2}", Operation, ReturnCode, Message);
        }

        /// <summary>
        /// Recorded only if no other failure is already held.
        /// </summary>
        internal static void RoomLeft() {
            if (Active && Failure == null) Failure = "The host left the room. Quicksave restoration stopped.";
        }

        /// <summary>
        /// Disposes the wrapped iterator when it implements IDisposable, which runs its pending
        /// finally blocks. It returns FailureValue unchanged when disposal succeeds. If disposal
        /// throws, it returns that exception alone when FailureValue is null, or an
        /// AggregateException holding both. Callers compare the returned reference with what they
        /// passed in to know whether something new must be thrown.
        /// </summary>
        static Exception DisposeLoad(IEnumerator Load, Exception FailureValue) {
            try {
                (Load as IDisposable)?.Dispose();
                return FailureValue;
            } catch (Exception Cleanup) {
                return FailureValue == null ? Cleanup : new AggregateException("Quicksave load and iterator cleanup both failed.", FailureValue, Cleanup);
            }
        }

        /// <summary>
        /// Captures the quicksave layout selection and hands it to IslandLoadPublication. On a
        /// rejected capture it logs the reason and returns false with a null Request, so Gate stops
        /// without anything to cancel.
        /// </summary>
        static bool TryPublish(out IslandLoadPublication.Publication Request) {
            CapturedLayoutSelection Selection;
            string Rejection;
            if (!MapQuicksave.TryCaptureQuicksaveLayoutSelection(out Selection, out Rejection)) {
                Request = null;
                Plugin.JALLETIXLog.LogError("JALLETIX Library cancelled quicksave restoration because " + Rejection);
                return false;
            }
            Request = IslandLoadPublication.PublishQuicksave(Selection);
            return true;
        }

        /// <summary>
        /// Runs once per frame from Gate's join loop. Started belongs to the caller, so CreateRoom
        /// is issued at most once per gate. It returns true for "keep waiting", both when there is
        /// nothing to do and after starting creation. False means creation cannot proceed, and Gate
        /// stops.
        /// </summary>
        static bool TryStartRoom(ref bool Started) {
            if (Started || PhotonNetwork.NetworkClientState != ClientState.ConnectedToMasterServer)
                return true;
            // The room name comes from the host connection state. Any other connection state, or
            // an empty name, stops the gate before contacting Photon.
            var Connection = NetworkConnector.CurrentConnectionState as HostState;
            if (Connection == null || string.IsNullOrEmpty(Connection.RoomName)) {
                Plugin.JALLETIXLog.LogError("The quicksave host room is unavailable.");
                return false;
            }
            if (!PhotonNetwork.CreateRoom(Connection.RoomName, NetworkingUtilities.HostRoomOptions(), null)) {
                Plugin.JALLETIXLog.LogError("The quicksave room could not be created.");
                return false;
            }
            Started = true;
            return true;
        }

        /// <summary>
        /// Wraps the game's load coroutine in two phases. In the first, Load is not advanced while
        /// the host joins the room and the quicksave selection is published and confirmed. In the
        /// second, Load's items are forwarded unchanged. If the first phase ends without a handoff,
        /// Load is disposed without running; otherwise the second phase disposes it when it ends.
        /// </summary>
        static IEnumerator Gate(IEnumerator Load) {
            // Only one gate runs at a time. A second networked quicksave load is refused: its
            // iterator is disposed unrun, and only a disposal exception escapes.
            if (Active) {
                Plugin.JALLETIXLog.LogError("Quicksave restoration is already running.");
                Exception CleanupFailure = DisposeLoad(Load, null);
                if (CleanupFailure != null) ExceptionPropagation.Throw(CleanupFailure);
                yield break;
            }
            IslandLoadPublication.Publication Request = null;
            bool HandedOff = false;
            Exception StagingFailure = null;
            // Active is set before any waiting so that the callbacks can record disconnects or
            // rejections during the join.
            Active = true;
            Failure = null;
            try {
                // Lets Photon dispatch incoming messages, so state changes and callbacks keep
                // arriving while this loop waits.
                PhotonNetwork.IsMessageQueueRunning = true;
                bool EnteredGameServer = false;
                bool RoomCreationStarted = false;
                // Polls once per frame until the client has a current room and is in the Joined
                // state.
                while (PhotonNetwork.CurrentRoom == null || PhotonNetwork.NetworkClientState != ClientState.Joined) {
                    var State = PhotonNetwork.NetworkClientState;
                    // Latches once the client has started moving to the game server. Before that,
                    // master-server states are the normal start. After it, falling back to them
                    // means the join failed. Example: ConnectedToMasterServer on the first frame
                    // lets TryStartRoom create the room; the same state after Joining stops the
                    // gate.
                    if (State == ClientState.ConnectingToGameServer || State == ClientState.ConnectedToGameServer || State == ClientState.Joining)
                        EnteredGameServer = true;
                    if (Failure != null) {
                        Plugin.JALLETIXLog.LogError(Failure);
                        yield break;
                    }
                    // Also stops if save data is no longer in use, or if Photon is in offline
                    // mode.
                    if (!Peak.Quicksave.ShouldUseSaveData || PhotonNetwork.OfflineMode
                        || State == ClientState.Disconnecting || State == ClientState.Disconnected
                        || (EnteredGameServer && (State == ClientState.DisconnectingFromGameServer
                            || State == ClientState.ConnectingToMasterServer || State == ClientState.ConnectedToMasterServer))) {
                        Plugin.JALLETIXLog.LogError("The host did not join the room. Quicksave restoration stopped.");
                        yield break;
                    }
                    // An exception from TryStartRoom is stored in StagingFailure before being
                    // rethrown. The finally block then sees the same reference back from
                    // DisposeLoad and does not throw it a second time.
                    try {
                        if (!TryStartRoom(ref RoomCreationStarted)) yield break;
                    } catch (Exception Failure) {
                        StagingFailure = Failure;
                        throw;
                    }
                    yield return null;
                }
                // After joining, the room is checked again: it must be online, this client must be
                // master client, and the state must still be Joined.
                Room Entered = PhotonNetwork.CurrentRoom;
                if (!Peak.Quicksave.ShouldUseSaveData || Entered == null || Entered.IsOffline
                    || !PhotonNetwork.IsMasterClient || PhotonNetwork.NetworkClientState != ClientState.Joined) {
                    Plugin.JALLETIXLog.LogError("The host no longer controls the room. Quicksave restoration stopped.");
                    yield break;
                }
                // Confirmation is read from the room's properties as echoed by the server. Rooms
                // that do not broadcast property changes to all players are refused here rather
                // than left waiting.
                if (!Entered.BroadcastPropertiesChangeToAll) {
                    Plugin.JALLETIXLog.LogError("The server does not confirm room settings. Quicksave restoration stopped.");
                    yield break;
                }
                bool Published;
                // Same capture-and-rethrow pattern as around TryStartRoom, so the finally block
                // does not throw the exception twice.
                try {
                    Published = TryPublish(out Request);
                } catch (Exception Failure) {
                    StagingFailure = Failure;
                    throw;
                }
                // A false result has already been logged by TryPublish, so the gate only stops.
                if (!Published || Request == null) yield break;
                // Waits frame by frame until the request is confirmed, a gate or request failure
                // appears, or IslandLoadPublication stops treating this request as its own.
                while (!Request.Confirmed && Failure == null && Request.Failure == null
                    && IslandLoadPublication.Owns(Request))
                    yield return null;
                string RuntimeFailure = Failure;
                if (RuntimeFailure != null) {
                    Plugin.JALLETIXLog.LogError(RuntimeFailure);
                    yield break;
                }
                // Everything is checked again after the wait, since any of it can change between
                // frames. Only a confirmed, owned request with a server echo, in the same room,
                // with this client still master and joined, goes on.
                if (!IslandLoadPublication.Owns(Request) || PhotonNetwork.CurrentRoom != Request.Room
                    || !Request.Confirmed || Request.Failure != null || !Peak.Quicksave.ShouldUseSaveData
                    || !PhotonNetwork.IsMasterClient || PhotonNetwork.NetworkClientState != ClientState.Joined
                    || !IslandLoadPublication.HasServerEcho(Request)) {
                    // The extra log covers the case where Fail leaves Request.Failure null, so the
                    // stop is still reported.
                    IslandLoadPublication.Fail(Request, "The host or room settings changed. Quicksave restoration stopped.");
                    if (Request.Failure == null) Plugin.JALLETIXLog.LogError("The confirmed quicksave room settings changed.");
                    yield break;
                }
                // Consume claims the confirmed settings for the load. Only after it succeeds does
                // the gate commit to running Load.
                if (!IslandLoadPublication.Consume(Request)) {
                    Plugin.JALLETIXLog.LogError("The quicksave room settings are no longer available for loading.");
                    yield break;
                }
                // Once this is set, the finally block below skips cancelling, keeps Active and
                // Failure, and pauses the message queue. It also leaves Load undisposed for the
                // second phase.
                HandedOff = true;
            } finally {
                // Runs on every exit from the first phase, including an outer caller disposing
                // this coroutine early. Without a handoff, it cancels the publication, clears the
                // gate state, leaves the message queue running and disposes Load.
                if (Request != null && !HandedOff)
                    IslandLoadPublication.Cancel(Request);
                if (!HandedOff) {
                    Active = false;
                    Failure = null;
                }
                // True after a stop, false after a handoff. The second phase turns it back on only
                // if Load does not run to completion.
                PhotonNetwork.IsMessageQueueRunning = !HandedOff;
                if (!HandedOff) {
                    Exception LoadCleanupFailure = DisposeLoad(Load, StagingFailure);
                    // Rethrows only an exception not already on its way out. If it is the same
                    // StagingFailure, the original throw is still propagating.
                    if (LoadCleanupFailure != null && !ReferenceEquals(LoadCleanupFailure, StagingFailure))
                        ExceptionPropagation.Throw(LoadCleanupFailure);
                }
            }
            // Load is driven by hand because C# does not allow yield return inside a try block
            // that has a catch clause. This way an exception from Load is caught, stored, and
            // merged with any disposal exception in the finally block.
            bool Completed = false;
            Exception LoadFailure = null;
            try {
                while (true) {
                    object Yielded = null;
                    bool More;
                    try {
                        // Current is read inside the same try, so an exception from either call is
                        // treated as a load failure.
                        More = Load.MoveNext();
                        if (More) Yielded = Load.Current;
                    } catch (Exception Failure) {
                        LoadFailure = Failure;
                        break;
                    }
                    if (!More) {
                        Completed = true;
                        break;
                    }
                    // Forwards each value unchanged to the coroutine runner, so any wait that Load
                    // yields behaves the same as without the gate.
                    yield return Yielded;
                }
            } finally {
                // The gate is released however the second phase ends: completion, a caught
                // exception, or disposal of this coroutine by its caller.
                Active = false;
                Failure = null;
                // After normal completion the message queue is left as Load set it. On failure or
                // early disposal it is turned back on.
                if (!Completed) PhotonNetwork.IsMessageQueueRunning = true;
                // Disposes Load and throws the load exception, or one merged with a disposal
                // exception, only after the gate state has been cleared.
                Exception CleanupFailure = DisposeLoad(Load, LoadFailure);
                if (CleanupFailure != null) ExceptionPropagation.Throw(CleanupFailure);
            }
        }

        /// <summary>
        /// Targets the LoadSceneProcess overload taking a string, two bools and a float, and
        /// replaces the iterator it returns.
        /// </summary>
        [HarmonyPatch(typeof(LoadingScreenHandler), "LoadSceneProcess", typeof(string), typeof(bool), typeof(bool), typeof(float))]
        static class LoadPatch {
            [HarmonyPostfix]
            static void Postfix(bool networked, ref IEnumerator __result) {
                if (networked && Peak.Quicksave.ShouldUseSaveData)
                    __result = Gate(__result);
            }
        }
    }

    /// <summary>
    /// Identifies the host's build and run. TryParse compares the first three values ordinally with
    /// the client's own. GenerationEpoch is a fresh value from each CaptureLocal, and TryParse
    /// checks only its format.
    /// </summary>
    internal sealed class RunProtocolIdentity {
        internal RunProtocolIdentity(string ProtocolRevision, string SegmentManifestRevision,
                string LayoutManifestRevision, string GenerationEpoch) {
            this.ProtocolRevision = ProtocolRevision;
            this.SegmentManifestRevision = SegmentManifestRevision;
            this.LayoutManifestRevision = LayoutManifestRevision;
            this.GenerationEpoch = GenerationEpoch;
        }

        internal string ProtocolRevision { get; }
        internal string SegmentManifestRevision { get; }
        internal string LayoutManifestRevision { get; }
        internal string GenerationEpoch { get; }
    }

    /// <summary>
    /// Immutable layout settings. The constructor does not check anything; the Scale range of 1 to
    /// 255 is enforced by CaptureLocal and TryParse.
    /// </summary>
    internal sealed class RunLayoutConfiguration {
        internal RunLayoutConfiguration(int Seed, bool ReplaceGenerated,
                LayoutId SelectedLayoutId, bool IsLibraryBase, string Order, bool OrderEnabled,
                bool Generative, bool Infinite, string Repeatable, string Chances, int Scale,
                int BeginIndex, bool RemoveOld) {
            this.Seed = Seed;
            this.ReplaceGenerated = ReplaceGenerated;
            this.SelectedLayoutId = SelectedLayoutId;
            this.IsLibraryBase = IsLibraryBase;
            this.Order = Order;
            this.OrderEnabled = OrderEnabled;
            this.Generative = Generative;
            this.Infinite = Infinite;
            this.Repeatable = Repeatable;
            this.Chances = Chances;
            this.Scale = Scale;
            this.BeginIndex = BeginIndex;
            this.RemoveOld = RemoveOld;
        }

        internal int Seed { get; }
        internal bool ReplaceGenerated { get; }
        internal LayoutId SelectedLayoutId { get; }
        internal bool IsLibraryBase { get; }
        internal string Order { get; }
        internal bool OrderEnabled { get; }
        internal bool Generative { get; }
        internal bool Infinite { get; }
        internal string Repeatable { get; }
        internal string Chances { get; }
        internal int Scale { get; }
        internal int BeginIndex { get; }
        internal bool RemoveOld { get; }
    }

    /// <summary>
    /// Immutable end-of-run settings, carried as four single-field booleans in the serialized text.
    /// </summary>
    internal sealed class RunTerminalConfiguration {
        internal RunTerminalConfiguration(bool Winnable, bool PeakAtEnd, bool GemlessNadir, bool ValidNadir) {
            this.Winnable = Winnable;
            this.PeakAtEnd = PeakAtEnd;
            this.GemlessNadir = GemlessNadir;
            this.ValidNadir = ValidNadir;
        }

        internal bool Winnable { get; }
        internal bool PeakAtEnd { get; }
        internal bool GemlessNadir { get; }
        internal bool ValidNadir { get; }
    }

    /// <summary>
    /// Immutable world-environment switches. LazyGeneration is not part of this record, although
    /// Serialize writes it between RelocateStart and NoSkyProps.
    /// </summary>
    internal sealed class RunEnvironmentConfiguration {
        internal RunEnvironmentConfiguration(bool WaterFollowsBeach, bool VoidWaterFollowsNadir,
                bool RelocatePlane, bool RelocateStart, bool NoSkyProps, bool Fogless,
                bool NoRisingGhosts, bool NoSleepFog, bool NoWater, bool NoVoidWater,
                bool NoPlane, bool RemoveOldZones) {
            this.WaterFollowsBeach = WaterFollowsBeach;
            this.VoidWaterFollowsNadir = VoidWaterFollowsNadir;
            this.RelocatePlane = RelocatePlane;
            this.RelocateStart = RelocateStart;
            this.NoSkyProps = NoSkyProps;
            this.Fogless = Fogless;
            this.NoRisingGhosts = NoRisingGhosts;
            this.NoSleepFog = NoSleepFog;
            this.NoWater = NoWater;
            this.NoVoidWater = NoVoidWater;
            this.NoPlane = NoPlane;
            this.RemoveOldZones = RemoveOldZones;
        }

        internal bool WaterFollowsBeach { get; }
        internal bool VoidWaterFollowsNadir { get; }
        internal bool RelocatePlane { get; }
        internal bool RelocateStart { get; }
        internal bool NoSkyProps { get; }
        internal bool Fogless { get; }
        internal bool NoRisingGhosts { get; }
        internal bool NoSleepFog { get; }
        internal bool NoWater { get; }
        internal bool NoVoidWater { get; }
        internal bool NoPlane { get; }
        internal bool RemoveOldZones { get; }
    }

    /// <summary>
    /// Groups the parts of one run configuration. Every reference part is required, and a null
    /// throws ArgumentNullException.
    /// </summary>
    internal sealed class ResolvedRunConfiguration {
        internal ResolvedRunConfiguration(RunProtocolIdentity Protocol, RunLayoutConfiguration Layout,
                RunTerminalConfiguration Terminal, RunEnvironmentConfiguration Environment,
                bool LazyGeneration, BiomeLayoutConfigSnapshot Biomes) {
            this.Protocol = Protocol ?? throw new ArgumentNullException(nameof(Protocol));
            this.Layout = Layout ?? throw new ArgumentNullException(nameof(Layout));
            this.Terminal = Terminal ?? throw new ArgumentNullException(nameof(Terminal));
            this.Environment = Environment ?? throw new ArgumentNullException(nameof(Environment));
            this.LazyGeneration = LazyGeneration;
            this.Biomes = Biomes ?? throw new ArgumentNullException(nameof(Biomes));
        }

        internal RunProtocolIdentity Protocol { get; }
        internal RunLayoutConfiguration Layout { get; }
        internal RunTerminalConfiguration Terminal { get; }
        internal RunEnvironmentConfiguration Environment { get; }
        internal bool LazyGeneration { get; }
        internal BiomeLayoutConfigSnapshot Biomes { get; }
        /// <summary>
        /// Worked out from four layout fields on each read, not stored.
        /// </summary>
        internal MapLayoutMode Mode {
            get {
                return MapLayoutModeResolver.Resolve(Layout.SelectedLayoutId, Layout.OrderEnabled,
                    Layout.Generative, Layout.Infinite);
            }
        }
    }

    internal static class RunConfigurationCodec {
        internal const string PropertyKey = "af.jalletix.library/c";
        /// <summary>
        /// TryParse compares this ordinally with the host's first field and reports a protocol
        /// mismatch on any difference.
        /// </summary>
        internal const string ProtocolRevision = "75";
        /// <summary>
        /// A limit in strict UTF-8 bytes, not characters. It is checked on the whole serialized
        /// text, both when sending and when receiving.
        /// </summary>
        internal const int MaximumPayloadBytes = 32767;
        /// <summary>
        /// Booleans travel as these exact one-character strings.
        /// </summary>
        const string Boolean1 = "1";
        const string Boolean0 = "0";

        /// <summary>
        /// A StartupOverride is returned as it is, and nothing else is read. Otherwise the settings
        /// are read from FileManager. A restored selection also brings the biome snapshot of the
        /// loaded quicksave layout when one is available. Throws InvalidOperationException when the
        /// scale setting is outside 1 to 255, and whatever LayoutChoiceEncoding.RequireValid throws
        /// for bad order, repeatable or chance text.
        /// </summary>
        internal static ResolvedRunConfiguration CaptureLocal(
            CapturedLayoutSelection? RestoredSelection = null,
            ResolvedRunConfiguration StartupOverride = null) {
            if (StartupOverride != null) return StartupOverride;
            BiomeLayoutConfigSnapshot Biomes = RestoredSelection.HasValue
                ? Map.Ingress.LoadedQuicksaveLayout?.ParsedBiomes
                : null;
            // Receives the quicksave's native variations when a restored snapshot exists, and null
            // otherwise. The returned map is used only when a fresh biome snapshot is captured at
            // the end.
            IReadOnlyDictionary<string, VariationSequence> NativeVariations =
                FileManager.ReloadRunConfiguration(Biomes?.NativeVariations);
            // A new epoch on every capture. The "N" format is 32 hex digits without hyphens, the
            // form TryParse requires with Guid.TryParseExact.
            string GenerationEpoch = Guid.NewGuid().ToString("N");
            // Without a restored selection, the selection is taken from the current layout order
            // and ordering switch.
            var Selection = RestoredSelection ?? TerminalLayoutSelection.Capture(
                FileManager.LayoutOrder.Value, FileManager.DoOrder.Value);
            string LocalRepeatable = FileManager.InfiniteMapRepeatable.Value;
            string LocalChances = FileManager.InfiniteMapChances.Value;
            // Checks the order, repeatable and chance text before anything is built, so invalid
            // local text never reaches Serialize.
            LayoutChoiceEncoding.RequireValid(
                Selection.RawOrder, LocalRepeatable, LocalChances);
            var Layout = new RunLayoutConfiguration(
                MapQuicksave.ResolveConfiguredSeed(FileManager.Seed.Value),
                FileManager.ReplaceGenerated.Value,
                Selection.Id, Selection.IsLibraryBase, Selection.RawOrder, Selection.DoOrder,
                FileManager.GenerativeMap.Value, FileManager.InfiniteMap.Value,
                LocalRepeatable, LocalChances, FileManager.InfiniteMapScale.Value,
                FileManager.InfiniteMapBeginIndex.Value, FileManager.InfiniteMapRemoveOld.Value);
            // Same range as TryParse, so a local capture always yields a scale that clients
            // accept. Example: 0 or 256 throws here, while 1 and 255 pass.
            if (Layout.Scale < 1
                    || Layout.Scale > 255)
                throw new InvalidOperationException("The local run settings are invalid.");
            return new ResolvedRunConfiguration(
                new RunProtocolIdentity(ProtocolRevision, SegmentRegistry.StartupManifestRevision,
                    LayoutRegistry.ManifestRevision, GenerationEpoch),
                Layout,
                new RunTerminalConfiguration(FileManager.Winnable.Value, FileManager.PeakAtEnd.Value,
                    FileManager.GemlessNadir.Value, FileManager.ValidNadir.Value),
                new RunEnvironmentConfiguration(
                    FileManager.WaterFollowsBeach.Value, FileManager.VoidWaterFollowsNadir.Value,
                    FileManager.RelocatePlane.Value, FileManager.RelocateStart.Value,
                    FileManager.NoSkyProps.Value, FileManager.Fogless.Value,
                    FileManager.NoRisingGhosts.Value, FileManager.NoSleepFog.Value,
                    FileManager.NoWater.Value, FileManager.NoVoidWater.Value,
                    FileManager.NoPlane.Value, FileManager.RemoveOld.Value),
                FileManager.LazyGeneration.Value, Biomes ?? CustomBiomeConfigRegistry.Capture(NativeVariations));
        }

        /// <summary>
        /// Writes exactly 35 length-prefixed fields in a fixed order: four identity strings,
        /// thirteen layout values, four terminal flags, the environment flags with LazyGeneration
        /// placed after RelocateStart, and then the biome snapshot. TryParse reads them back
        /// positionally, so both lists must change together.
        /// </summary>
        internal static string Serialize(ResolvedRunConfiguration Configuration) {
            if (Configuration == null) throw new ArgumentNullException(nameof(Configuration));
            StringBuilder Builder = new StringBuilder();
            LengthPrefixedText.Append(Builder, Configuration.Protocol.ProtocolRevision);
            LengthPrefixedText.Append(Builder, Configuration.Protocol.SegmentManifestRevision);
            LengthPrefixedText.Append(Builder, Configuration.Protocol.LayoutManifestRevision);
            LengthPrefixedText.Append(Builder, Configuration.Protocol.GenerationEpoch);
            // Invariant culture keeps digits and the minus sign the same on every machine. The
            // seed may be negative, and TryParse accepts a sign for it.
            LengthPrefixedText.Append(Builder, Configuration.Layout.Seed.ToString(CultureInfo.InvariantCulture));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Layout.ReplaceGenerated));
            LengthPrefixedText.Append(Builder, Configuration.Layout.SelectedLayoutId.Value);
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Layout.IsLibraryBase));
            LengthPrefixedText.Append(Builder, Configuration.Layout.Order);
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Layout.OrderEnabled));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Layout.Generative));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Layout.Infinite));
            LengthPrefixedText.Append(Builder, Configuration.Layout.Repeatable);
            LengthPrefixedText.Append(Builder, Configuration.Layout.Chances);
            // Scale is always positive here. TryParse reads it with NumberStyles.None, which
            // accepts no sign or whitespace.
            LengthPrefixedText.Append(Builder, Configuration.Layout.Scale.ToString(CultureInfo.InvariantCulture));
            LengthPrefixedText.Append(Builder, Configuration.Layout.BeginIndex.ToString(CultureInfo.InvariantCulture));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Layout.RemoveOld));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Terminal.Winnable));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Terminal.PeakAtEnd));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Terminal.GemlessNadir));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Terminal.ValidNadir));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.WaterFollowsBeach));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.VoidWaterFollowsNadir));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.RelocatePlane));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.RelocateStart));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.LazyGeneration));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.NoSkyProps));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.Fogless));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.NoRisingGhosts));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.NoSleepFog));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.NoWater));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.NoVoidWater));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.NoPlane));
            LengthPrefixedText.Append(Builder, Boolean(Configuration.Environment.RemoveOldZones));
            LengthPrefixedText.Append(Builder, Configuration.Biomes.Serialized);
            string Text = Builder.ToString();
            // The whole text is checked once built. Text that cannot be encoded as strict UTF-8,
            // or that needs more than 32767 bytes, throws instead of being returned.
            if (!ValidPayload(Text))
                throw new InvalidOperationException(string.Format(
                    "JALLETIX Library's serialized room configuration is not valid UTF-8 text within {0} bytes.",
                    MaximumPayloadBytes));
            return Text;
        }

        /// <summary>
        /// Failure starts as a generic message, which is returned for any structural problem.
        /// Specific messages replace it for revision mismatches, bad biome settings and
        /// inconsistent selections. All 35 fields must be read and the offset must land exactly on
        /// the end of Data, so trailing text is rejected. On success Configuration is set and
        /// Failure is empty.
        /// </summary>
        internal static bool TryParse(string Data, out ResolvedRunConfiguration Configuration, out string Failure) {
            Configuration = null;
            Failure = "The host sent invalid JALLETIX room settings.";
            int Offset = 0;
            if (!ValidPayload(Data)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string ProtocolRevision, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string SegmentRevision, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string LayoutRevision, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string Epoch, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string SeedText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string ReplaceGeneratedText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string LayoutIdText, MaximumPayloadBytes)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string LibraryBaseText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string OrderText, MaximumPayloadBytes)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string OrderEnabledText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string GenerativeText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string InfiniteText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string RepeatableText, MaximumPayloadBytes)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string ChancesText, MaximumPayloadBytes)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string ScaleText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string BeginText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string RemoveOldText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string WinnableText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string PeakText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string GemlessText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string ValidNadirText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string WaterFollowsText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string VoidFollowsText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string RelocatePlaneText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string RelocateStartText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string LazyText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string SkyPropsText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string FoglessText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string RisingGhostsText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string SleepFogText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string WaterText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string VoidWaterText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string PlaneText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string RemoveZonesText, int.MaxValue)
                    || !LengthPrefixedText.TryRead(Data, ref Offset, out string BiomesText, MaximumPayloadBytes)
                    || Offset != Data.Length
                    || !TryBoolean(ReplaceGeneratedText, out bool ReplaceGenerated)
                    || !TryBoolean(LibraryBaseText, out bool LibraryBase)
                    || !TryBoolean(OrderEnabledText, out bool OrderEnabled)
                    || !TryBoolean(GenerativeText, out bool Generative)
                    || !TryBoolean(InfiniteText, out bool Infinite)
                    || !TryBoolean(RemoveOldText, out bool RemoveOld)
                    || !TryBoolean(WinnableText, out bool Winnable)
                    || !TryBoolean(PeakText, out bool PeakAtEnd)
                    || !TryBoolean(GemlessText, out bool GemlessNadir)
                    || !TryBoolean(ValidNadirText, out bool ValidNadir)
                    || !TryBoolean(WaterFollowsText, out bool WaterFollowsBeach)
                    || !TryBoolean(VoidFollowsText, out bool VoidWaterFollowsNadir)
                    || !TryBoolean(RelocatePlaneText, out bool RelocatePlane)
                    || !TryBoolean(RelocateStartText, out bool RelocateStart)
                    || !TryBoolean(LazyText, out bool LazyGeneration)
                    || !TryBoolean(SkyPropsText, out bool NoSkyProps)
                    || !TryBoolean(FoglessText, out bool Fogless)
                    || !TryBoolean(RisingGhostsText, out bool NoRisingGhosts)
                    || !TryBoolean(SleepFogText, out bool NoSleepFog)
                    || !TryBoolean(WaterText, out bool NoWater)
                    || !TryBoolean(VoidWaterText, out bool NoVoidWater)
                    || !TryBoolean(PlaneText, out bool NoPlane)
                    || !TryBoolean(RemoveZonesText, out bool RemoveZones)
                    || !LayoutChoiceEncoding.IsValid(RepeatableText)
                    || !LayoutChoiceEncoding.IsValid(ChancesText)
                    || !LayoutChoiceEncoding.IsValid(OrderText)
                    || !Guid.TryParseExact(Epoch, "N", out _)
                    || !int.TryParse(SeedText, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int Seed)
                    || !int.TryParse(BeginText, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int BeginIndex)
                    || !int.TryParse(ScaleText, NumberStyles.None,
                        CultureInfo.InvariantCulture, out int Scale)
                    || !LayoutId.TryParse(LayoutIdText, out LayoutId SelectedLayoutId)
                    || Scale < 1
                    || Scale > 255)
                return false;
            // Revisions are compared only after every field has parsed. The failure text names
            // both the host's and the client's protocol values.
            if (!string.Equals(ProtocolRevision, RunConfigurationCodec.ProtocolRevision, StringComparison.Ordinal)) {
                Failure = "JALLETIX Library protocol mismatch: host " + ProtocolRevision
                    + ", client " + RunConfigurationCodec.ProtocolRevision + ".";
                return false;
            }
            if (!string.Equals(SegmentRevision, SegmentRegistry.StartupManifestRevision, StringComparison.Ordinal)) {
                Failure = "The players have different custom biomes.";
                return false;
            }
            if (!string.Equals(LayoutRevision, LayoutRegistry.ManifestRevision, StringComparison.Ordinal)) {
                Failure = "The players have different registered layouts.";
                return false;
            }
            // The biome snapshot is parsed only after the other checks have passed.
            if (!CustomBiomeConfigRegistry.TryParseSnapshot(BiomesText, out BiomeLayoutConfigSnapshot Biomes, false)) {
                Failure = "The host sent invalid custom biome settings.";
                return false;
            }
            // The layout id, order text and flags must agree with one another and with this
            // client's layout registry.
            if (!ValidSelection(SelectedLayoutId, OrderText, OrderEnabled, LibraryBase)) {
                Failure = "The host sent inconsistent layout settings.";
                return false;
            }
            Configuration = new ResolvedRunConfiguration(
                new RunProtocolIdentity(ProtocolRevision, SegmentRevision, LayoutRevision, Epoch),
                new RunLayoutConfiguration(Seed, ReplaceGenerated, SelectedLayoutId, LibraryBase,
                    OrderText, OrderEnabled, Generative, Infinite, RepeatableText,
                    ChancesText, Scale, BeginIndex, RemoveOld),
                new RunTerminalConfiguration(Winnable, PeakAtEnd, GemlessNadir, ValidNadir),
                new RunEnvironmentConfiguration(WaterFollowsBeach, VoidWaterFollowsNadir,
                    RelocatePlane, RelocateStart, NoSkyProps, Fogless, NoRisingGhosts,
                    NoSleepFog, NoWater, NoVoidWater, NoPlane, RemoveZones),
                LazyGeneration, Biomes);
            // An empty Failure marks success, unlike the generic text set at entry.
            Failure = string.Empty;
            return true;
        }

        static string Boolean(bool Value) { return Value ? Boolean1 : Boolean0; }
        /// <summary>
        /// Accepts only "1" or "0". Example: "true", "01" or " 1" fails. Result is true only for
        /// "1", and it is also false whenever the text is rejected.
        /// </summary>
        static bool TryBoolean(string Value, out bool Result) {
            Result = string.Equals(Value, Boolean1, StringComparison.Ordinal);
            return Result || string.Equals(Value, Boolean0, StringComparison.Ordinal);
        }
        /// <summary>
        /// Counts strict UTF-8 bytes. An unpaired surrogate makes the encoder throw, which counts
        /// as invalid. Example: 20000 characters that each need two bytes come to 40000 bytes, over
        /// the limit.
        /// </summary>
        static bool ValidPayload(string Value) {
            try { return StrictUtf8.GetByteCount(Value) <= MaximumPayloadBytes; }
            catch (EncoderFallbackException) { return false; }
        }
        /// <summary>
        /// A library-base selection needs the default id, ordering switched on and exactly
        /// LibraryBaseOrder. Any other default-id selection passes whatever its order text. A
        /// non-default id must be registered locally, with ordering switched on and order text
        /// equal to RawOrder of that definition.
        /// </summary>
        static bool ValidSelection(LayoutId Id, string Order, bool OrderEnabled, bool IsLibraryBase) {
            if (IsLibraryBase)
                return Id.IsDefault && OrderEnabled
                    && string.Equals(Order, TerminalLayoutSelection.LibraryBaseOrder, StringComparison.Ordinal);
            if (Id.IsDefault) return true;
            return OrderEnabled && LayoutRegistry.TryGet(Id, out var Definition)
                && string.Equals(Order, TerminalLayoutSelection.RawOrder(Definition), StringComparison.Ordinal);
        }

        /// <summary>
        /// No byte-order mark, and it throws on invalid input, which ValidPayload relies on.
        /// </summary>
        static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);
    }
}
