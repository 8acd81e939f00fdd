/*
 * Makes a host's island load wait until the room's custom properties, carrying the serialized run
 * configuration, have come back from the server. A prefix on the kiosk's LoadIslandMaster blocks
 * the host's call and publishes a Publication as the single Pending request. Tick and the room,
 * connection and host callbacks then either fail it or confirm it through TryConfirm, which calls
 * LoadIslandMaster again while Releasing marks it so the prefix lets it through. Other patches
 * wrap the island scene load in a ProcessingSceneLoad that ties the character spawn wait and
 * startup intent to room membership, and swap the map baker scene name when runtime map processing
 * is required.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace JALLETIX.Library
{
    internal static class IslandLoadPublication
    {
        /// <summary>
        /// The one request waiting for the server echo. Owns, Consume, Cancel and Fail compare by
        /// reference, so a stale request cannot clear a newer one.
        /// </summary>
        private static Publication Pending;
        /// <summary>
        /// Non-null only while TryConfirm is inside its LoadIslandMaster call, so AirportLoadPatch
        /// can tell that re-entrant call from a fresh one by the host.
        /// </summary>
        private static Publication Releasing;
        /// <summary>
        /// Wrapper around the current island scene load. ProcessingSceneLoadPatch sets it, and the
        /// wrapper clears it in Dispose.
        /// </summary>
        private static ProcessingSceneLoad ProcessingLoad;

        /// <summary>
        /// True at most once per wrapped load: the first call clears the intent. It is false after
        /// LeaveRoom or Dispose, or when no load is wrapped.
        /// </summary>
        internal static bool ConsumeOnlineStartupIntent()
        {
            return ProcessingLoad?.ConsumeStartupIntent() == true;
        }

        /// <summary>
        /// Drops the startup intent and marks the room as lost, which ends the wrapper's character
        /// wait on its next check.
        /// </summary>
        internal static void RoomLeft()
        {
            ProcessingLoad?.LeaveRoom();
        }

        /// <summary>
        /// Aborts the active loading screen by stopping coroutines on the handler and the screen
        /// and disposing the screen's current process if it is IDisposable. The finally block runs
        /// even if that Dispose throws, so the screen is still destroyed and the loading flag
        /// reset.
        /// </summary>
        internal static void CancelCurrentLoad()
        {
            LoadingScreenHandler loading = LoadingScreenHandler.Instance;
            LoadingScreen screen = loading._lastActiveLoadingScreen;
            loading.StopAllCoroutines();
            if (screen)
            {
                screen.StopAllCoroutines();
            }

            try
            {
                (screen ? screen.currentProcess as IDisposable : null)?.Dispose();
            }
            finally
            {
                if (screen)
                {
                    UnityEngine.Object.Destroy(screen.gameObject);
                }
                loading._lastActiveLoadingScreen = null;
                LoadingScreenHandler.loading = false;
                // Resumes Photon message dispatch, which a load may have paused, so room events
                // reach the client again.
                PhotonNetwork.IsMessageQueueRunning = true;
            }
        }

        internal static bool IsOnlineStartupState(ConnectionState State)
        {
            return State is JoinSpecificRoomState || State is HostState || State is InRoomState;
        }

        /// <summary>
        /// With no kiosk, ascent 0 and no settings, Publish skips native startup and campfire
        /// clearing, and TryConfirm later only sets Confirmed. A null return means no room or no
        /// host authority, so that case becomes the exception.
        /// </summary>
        internal static Publication PublishQuicksave(CapturedLayoutSelection Selection)
        {
            return Publish(null, 0, null, Selection) ??
                throw new System.InvalidOperationException("JALLETIX Library cannot publish a room configuration without host authority.");
        }

        internal static bool Owns(Publication Request) { return Pending == Request; }

        /// <summary>
        /// Claims the request if it is still the pending one. The caller gets false when it was
        /// already replaced, cancelled or failed.
        /// </summary>
        internal static bool Consume(Publication Request)
        {
            if (Pending != Request) return false;
            Pending = null;
            return true;
        }

        internal static void Cancel(Publication Request)
        {
            if (Pending == Request) Pending = null;
        }

        /// <summary>
        /// Stale requests are ignored. Otherwise the message is stored on the request and the
        /// request is cleared, then reported to the startup ticket and logged.
        /// </summary>
        internal static void Fail(Publication Request, string Message)
        {
            if (Pending != Request) return;
            Request.Failure = Message;
            Pending = null;
            NativeContentTools.StartupFailed(Request.StartupTicket,
                new InvalidOperationException(Message));
            Plugin.JALLETIXLog.LogError(Message);
        }

        /// <summary>
        /// True only when every key sent is in the room with an equal value by SameValue, and every
        /// state key in the room holds an empty array. Example: sent c=payload and state/a=[]; if
        /// the room still shows state/a=[x], or a state/b another client added with any non-empty
        /// value, the result is false.
        /// </summary>
        internal static bool HasServerEcho(Publication Request)
        {
            foreach (object Key in Request.Properties.Keys)
            {
                if (!Request.Room.CustomProperties.TryGetValue(Key, out object Value) ||
                    !PhotonPropertyProtocol.SameValue(Value, Request.Properties[Key]))
                    return false;
            }
            // This second pass also catches state keys that were not in Properties because they
            // appeared after Publish built its set.
            foreach (var Pair in Request.Room.CustomProperties)
            {
                if (Pair.Key is string Key && Key.StartsWith("af.jalletix.library/state/", System.StringComparison.Ordinal) &&
                    (!(Pair.Value is object[] Ownership) || Ownership.Length != 0)) return false;
            }
            return true;
        }

        /// <summary>
        /// Polled. It fails the request once the room or host authority changes, and otherwise
        /// retries confirmation on every call, so an echo is not lost if no change callback matched
        /// it.
        /// </summary>
        internal static void Tick()
        {
            Publication Request = Pending;
            if (Request == null) return;
            if (PhotonNetwork.CurrentRoom != Request.Room || !PhotonNetwork.IsMasterClient) Fail(Request, "The host or room changed before the room settings were confirmed.");
            else TryConfirm(Request);
        }

        /// <summary>
        /// Only a change to the configuration key whose value equals the payload ordinally leads to
        /// TryConfirm. Any other change is only checked for room and host authority.
        /// </summary>
        internal static void RoomPropertiesChanged(Hashtable PropertiesThatChanged)
        {
            Publication Request = Pending;
            if (Request == null) return;
            if (PhotonNetwork.CurrentRoom != Request.Room || !PhotonNetwork.IsMasterClient) Fail(Request, "The host or room changed before the room settings were confirmed.");
            else if (PropertiesThatChanged.TryGetValue("af.jalletix.library/c", out object Value) &&
                Value is string Configuration && string.Equals(Configuration, Request.Payload, System.StringComparison.Ordinal)) TryConfirm(Request);
        }

        /// <summary>
        /// Offline rooms are exempt. For an online room, any client state other than Joined fails
        /// the pending request.
        /// </summary>
        internal static void ConnectionStateChanged(ClientState Current)
        {
            Publication Request = Pending;
            if (Request != null && !Request.Room.IsOffline && Current != ClientState.Joined)
                Fail(Request, "The room connection changed before the room settings were confirmed.");
        }

        internal static void MasterClientChanged()
        {
            Publication Request = Pending;
            if (Request != null) Fail(Request, "The host changed before the room settings were confirmed.");
        }

        /// <summary>
        /// Returns null without a room or host authority, and throws if a request is already
        /// pending. Native startup begins only for a kiosk load with settings and no restored
        /// selection. Any exception cancels the request, reports it to the ticket if one was
        /// opened, and rethrows.
        /// </summary>
        private static Publication Publish(AirportCheckInKiosk Kiosk, int Ascent, byte[] SerializedRunSettings,
            CapturedLayoutSelection? RestoredSelection = null)
        {
            Room Room = PhotonNetwork.CurrentRoom;
            if (Room == null || !PhotonNetwork.IsMasterClient) return null;
            if (Pending != null) throw new InvalidOperationException("Room settings are already waiting for confirmation.");
            SegmentRegistry.SealStartup();
            Publication Request = null;
            NativeContentTools.StartupTicket StartupTicket = null;
            try
            {
                ResolvedRunConfiguration Native = !RestoredSelection.HasValue && Kiosk != null && SerializedRunSettings != null ?
                    NativeContentTools.BeginStartup(Ascent, SerializedRunSettings, out StartupTicket) : null;
                ResolvedRunConfiguration Resolution = RunConfigurationCodec.CaptureLocal(RestoredSelection, Native);
                NativeContentTools.ConfigurationCaptured(StartupTicket, Resolution);
                // Buffered campfire RPCs are cleared only for a kiosk load whose resolution needs
                // a runtime layout publication. If that clear fails, publishing stops before
                // anything is sent.
                if (Kiosk != null && SerializedRunSettings != null &&
                    MapQuicksave.RuntimeLayoutPublicationRequired(Resolution) &&
                    !MapQuicksave.ClearBufferedCampfireRpcs())
                    throw new InvalidOperationException("Old campfire settings could not be cleared before loading the island.");
                RunConfigurationResolution.AdoptForPublication(Resolution);

                string Payload = RunConfigurationCodec.Serialize(Resolution);
                Hashtable Properties = new Hashtable { ["af.jalletix.library/c"] = Payload };
                // Every existing state key is sent as an empty array, so HasServerEcho can check
                // that the server cleared it.
                foreach (object Key in Room.CustomProperties.Keys)
                    if (Key is string Text && Text.StartsWith("af.jalletix.library/state/", System.StringComparison.Ordinal))
                        Properties[Key] = System.Array.Empty<object>();

                Request = new Publication(Room, Kiosk, Ascent, SerializedRunSettings, Payload, Properties, StartupTicket);
                // Pending is assigned before the send, so RoomPropertiesChanged can match the
                // request whenever the change is reported. A false return from the send is turned
                // into the exception path, which cancels it again.
                Pending = Request;
                if (!Room.SetCustomProperties(Properties)) throw new InvalidOperationException("The room settings could not be sent.");
                return Request;
            }
            catch (Exception Error)
            {
                if (Request != null) Cancel(Request);
                NativeContentTools.StartupFailed(StartupTicket, Error);
                throw;
            }
        }

        /// <summary>
        /// The checks run in this order: re-entry during release counts as confirmed; a ticket no
        /// longer owned cancels without a failure report; no echo means wait for a later call. A
        /// request without a kiosk only becomes Confirmed. A kiosk request fails if the settings
        /// are missing or a load is already running, and is cancelled with a ticket failure if
        /// admission refuses.
        /// </summary>
        private static bool TryConfirm(Publication Request)
        {
            if (Releasing == Request) return true;
            NativeContentTools.StartupTicket StartupTicket = Request.StartupTicket;
            if (StartupTicket != null && !NativeContentTools.Owns(StartupTicket))
            {
                Cancel(Request);
                return false;
            }
            if (!HasServerEcho(Request)) return false;
            if (Request.Kiosk is null)
            {
                Request.Confirmed = true;
                return true;
            }
            if (Request.SerializedRunSettings == null || LoadingScreenHandler.loading)
            {
                Fail(Request, "The airport loading target is unavailable. Island loading stopped.");
                return false;
            }
            if (!LobbyAdmission.CanStart(Request.Room))
            {
                Cancel(Request);
                NativeContentTools.StartupFailed(Request.StartupTicket,
                    new InvalidOperationException("The room could not admit the requested native content run."));
                return false;
            }
            
            // Lets the AirportLoadPatch prefix run the original for this exact call. The finally
            // block clears the marker whether the load succeeds or throws.
            Releasing = Request;
            try
            {
                Request.Kiosk.LoadIslandMaster(Request.Ascent, Request.SerializedRunSettings);
                // Once the load has been handed off, the request stops being pending so Tick and
                // the callbacks no longer act on it.
                Cancel(Request);
                return true;
            }
            catch (Exception Error)
            {
                Cancel(Request);
                NativeContentTools.StartupFailed(Request.StartupTicket, Error);
                throw;
            }
            finally
            {
                Releasing = null;
            }
        }

        /// <summary>
        /// Replaces the WaitForCharacterSpawn call inside the networked load iterator. When the
        /// wrapped load started in a joined room, the wrapper's wait applies, which has no timeout
        /// and ends on dispose, room loss, a room change or a local character. Otherwise the
        /// original wait runs with its timeout.
        /// </summary>
        private static IEnumerator SelectCharacterSpawnWait(float Timeout)
        {
            ProcessingSceneLoad Load = ProcessingLoad;
            return Load?.HasJoinedRoom == true ?
                Load.WaitForCharacterSpawn() :
                LoadingScreenHandler.WaitForCharacterSpawn(Timeout);
        }

        /// <summary>
        /// Receives the scene name that MapBaker.GetLevel returned in LoadIslandMaster. It returns
        /// "WilIsland" instead when the current resolution requires runtime map processing, and the
        /// original name otherwise.
        /// </summary>
        private static string SelectMapBakerScene(string SceneName)
        {
            ResolvedRunConfiguration Resolution = RunConfigurationResolution.RequireCurrent();
            return MapQuicksave.RuntimeMapProcessingRequired(Resolution) ?
                "WilIsland" : SceneName;
        }

        /// <summary>
        /// Immutable record of one publication. Confirmed is set only for a kiosk-less request when
        /// the echo arrives, and Failure only by Fail.
        /// </summary>
        internal sealed class Publication
        {
            internal Publication(Room Room, AirportCheckInKiosk Kiosk, int Ascent, byte[] SerializedRunSettings, string Payload, Hashtable Properties, NativeContentTools.StartupTicket StartupTicket)
            { this.Room = Room; this.Kiosk = Kiosk; this.Ascent = Ascent; this.SerializedRunSettings = SerializedRunSettings; this.Payload = Payload; this.Properties = Properties; this.StartupTicket = StartupTicket; }
            internal Room Room { get; } internal AirportCheckInKiosk Kiosk { get; } internal int Ascent { get; } internal byte[] SerializedRunSettings { get; }
            internal string Payload { get; } internal Hashtable Properties { get; } internal NativeContentTools.StartupTicket StartupTicket { get; }
            internal bool Confirmed { get; set; } internal string Failure { get; set; }
        }

        /// <summary>
        /// Forwards Current and MoveNext to the wrapped load and disposes itself when that load
        /// ends or throws. A null Room means the load did not start in a joined room.
        /// </summary>
        private sealed class ProcessingSceneLoad : IEnumerator, IDisposable
        {
            private readonly IEnumerator Load;
            private readonly Room Room;
            private bool RoomLost;
            private bool Disposed;
            private bool StartupIntent = true;

            internal ProcessingSceneLoad(IEnumerator Load, Room Room) { this.Load = Load; this.Room = Room; }
            public object Current { get { return Load.Current; } }
            internal bool HasJoinedRoom => Room != null;
            internal bool ConsumeStartupIntent()
            {
                if (!StartupIntent || Disposed) return false;
                StartupIntent = false;
                return true;
            }
            internal void LeaveRoom() { StartupIntent = false; RoomLost = true; }
            /// <summary>
            /// The wait continues only while the wrapper is live, the room has not been left or
            /// changed, and no local character exists.
            /// </summary>
            internal bool MustWaitForCharacter(Room CurrentRoom, bool HasCharacter)
            {
                return !Disposed && !RoomLost && CurrentRoom == Room && !HasCharacter;
            }

            internal IEnumerator WaitForCharacterSpawn()
            {
                while (MustWaitForCharacter(PhotonNetwork.CurrentRoom, Character.localCharacter))
                {
                    yield return null;
                }
            }

            /// <summary>
            /// If the inner step throws, the wrapper is disposed and the original exception is
            /// rethrown. If disposal also throws, both are combined into one AggregateException.
            /// </summary>
            public bool MoveNext()
            {
                if (Disposed) return false;
                try
                {
                    if (Load.MoveNext()) return true;
                    Dispose();
                    return false;
                }
                catch (Exception Error)
                {
                    try { Dispose(); }
                    catch (Exception Cleanup)
                    {
                        throw new AggregateException("Processing scene load and iterator cleanup both failed.", Error, Cleanup);
                    }
                    throw;
                }
            }
            public void Reset() { throw new NotSupportedException(); }
            /// <summary>
            /// Repeated calls do nothing. The static reference is cleared only if it still points
            /// here, so a newer wrapped load stays registered.
            /// </summary>
            public void Dispose()
            {
                if (Disposed) return;
                Disposed = true;
                StartupIntent = false;
                if (ProcessingLoad == this) ProcessingLoad = null;
                (Load as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Wraps only "WilIsland" loads outside offline mode. Non-networked loads are wrapped only
        /// while the connector is in an online startup state. The room is captured only when the
        /// load is networked and the client is Joined.
        /// </summary>
        [HarmonyPatch(typeof(LoadingScreenHandler), nameof(LoadingScreenHandler.LoadSceneProcess),
            typeof(string), typeof(bool), typeof(bool), typeof(float))]
        private static class ProcessingSceneLoadPatch
        {
            [HarmonyPostfix]
            private static void Postfix(string sceneName, bool networked, ref IEnumerator __result)
            {
                if (!string.Equals(sceneName, "WilIsland", System.StringComparison.Ordinal) ||
                    PhotonNetwork.OfflineMode || (!networked && !IsOnlineStartupState(NetworkConnector.CurrentConnectionState))) return;
                Room Room = networked && PhotonNetwork.NetworkClientState == ClientState.Joined ?
                    PhotonNetwork.CurrentRoom : null;
                ProcessingSceneLoad Load = new ProcessingSceneLoad(__result, Room);
                ProcessingLoad = Load;
                __result = Load;
            }
        }

        /// <summary>
        /// Patches the MoveNext of the LoadSceneProcessNetworked(string, bool, float) iterator. A
        /// missing method or iterator throws, so patching cannot silently do nothing.
        /// </summary>
        [HarmonyPatch]
        private static class ProcessingCharacterSpawnWaitPatch
        {
            [HarmonyTargetMethod]
            private static MethodBase TargetMethod()
            {
                MethodInfo MethodInfo = AccessTools.DeclaredMethod(typeof(LoadingScreenHandler),
                    nameof(LoadingScreenHandler.LoadSceneProcessNetworked),
                    new[] { typeof(string), typeof(bool), typeof(float) }) ??
                    throw new MissingMethodException(typeof(LoadingScreenHandler).FullName, nameof(LoadingScreenHandler.LoadSceneProcessNetworked));
                return AccessTools.EnumeratorMoveNext(MethodInfo) ??
                    throw new MissingMethodException("LoadingScreenHandler.LoadSceneProcessNetworked iterator was not found.");
            }

            /// <summary>
            /// Redirects the WaitForCharacterSpawn(float) call to SelectCharacterSpawnWait. The
            /// opcode becomes Call because the replacement is static, and anything other than
            /// exactly one rewrite throws.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
            {
                MethodInfo Original = AccessTools.DeclaredMethod(typeof(LoadingScreenHandler),
                    nameof(LoadingScreenHandler.WaitForCharacterSpawn), new[] { typeof(float) });
                MethodInfo Replacement = new Func<float, IEnumerator>(SelectCharacterSpawnWait).Method;
                int Replaced = 0;
                foreach (CodeInstruction Instruction in Instructions)
                {
                    if (Instruction.Calls(Original))
                    {
                        Instruction.opcode = OpCodes.Call;
                        Instruction.operand = Replacement;
                        Replaced++;
                    }
                    yield return Instruction;
                }
                if (Replaced != 1)
                    throw new MissingMethodException($"LoadingScreenHandler.LoadSceneProcessNetworked contained {Replaced} character spawn waits.");
            }
        }

        /// <summary>
        /// Blocks the host's LoadIslandMaster until the room settings are echoed, then lets
        /// TryConfirm's repeated call through.
        /// </summary>
        [HarmonyPatch(typeof(AirportCheckInKiosk), nameof(AirportCheckInKiosk.LoadIslandMaster), typeof(int), typeof(byte[]))]
        private static class AirportLoadPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(AirportCheckInKiosk __instance, int ascent, byte[] serializedRunSettings)
            {
                // During a release, the original runs only for the same kiosk, the same ascent and
                // the same settings array reference. Any other call is blocked.
                if (Releasing is Publication Release) return ReferenceEquals(Release.Kiosk, __instance) &&
                    Release.Ascent == ascent && ReferenceEquals(Release.SerializedRunSettings, serializedRunSettings);
                if (LoadingScreenHandler.loading || serializedRunSettings == null) return false;
                Room Room = PhotonNetwork.CurrentRoom;
                if (Room == null || !PhotonNetwork.IsMasterClient || !LobbyAdmission.CanStart(Room)) return false;
                // A new host call replaces any pending publication and reports that publication's
                // ticket as failed.
                if (Pending is Publication Replaced)
                {
                    Cancel(Replaced);
                    NativeContentTools.StartupFailed(Replaced.StartupTicket,
                        new InvalidOperationException("The pending native content startup was replaced."));
                }
                // An online room that does not broadcast property changes back to the sender would
                // never show the echo, so loading is refused.
                if (!Room.IsOffline && !Room.BroadcastPropertiesChangeToAll)
                {
                    Plugin.JALLETIXLog.LogError("The server does not confirm room settings. Island loading cannot start.");
                    return false;
                }
                // Publish returns null only without a room or host authority, and both are ruled
                // out above. A successful publication therefore skips the original, and the load
                // waits for TryConfirm.
                return Publish(__instance, ascent, serializedRunSettings) == null;
            }

            /// <summary>
            /// Inserts a call right after MapBaker.GetLevel(int), so its string result passes
            /// through SelectMapBakerScene. Anything other than exactly one match throws.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
            {
                MethodInfo GetLevel = AccessTools.DeclaredMethod(typeof(MapBaker), nameof(MapBaker.GetLevel), new[] { typeof(int) }) ??
                    throw new MissingMethodException("MapBaker.GetLevel(int) was not found.");
                MethodInfo Replacement = new Func<string, string>(SelectMapBakerScene).Method;
                int Replaced = 0;
                foreach (CodeInstruction Instruction in Instructions)
                {
                    yield return Instruction;
                    if (Instruction.Calls(GetLevel))
                    {
                        yield return new CodeInstruction(OpCodes.Call, Replacement);
                        Replaced++;
                    }
                }
                if (Replaced != 1)
                    throw new MissingMethodException($"AirportCheckInKiosk.LoadIslandMaster's MapBaker.GetLevel call was found {Replaced} times.");
            }
        }
    }
}
