/*
 * Establishes the run configuration at run start and keeps Photon traffic moving during loading.
 * WaitForStartupAuthority waits for the room settings. ResolveStartup then builds the
 * configuration locally when offline, or parses it from the room properties when online. It stores
 * the result in shared static state and notifies flight capture and the ascent UI.
 * SuspendedPhotonTransport is attached by a Harmony prefix on LoadingScreen.RunProcess. While a
 * process runs with the message queue paused, it sends outgoing commands each frame.
 */
using System;
using System.Collections;
using HarmonyLib;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;

namespace JALLETIX.Library
{
    // Reads the completed, synchronised room aggregate.
    internal static class RunConfigurationResolution
    {
        /// <summary>
        /// Null between a clear in WaitForStartupAuthority or ResolveStartup and a successful
        /// resolve or adoption. In that window RequireCurrent throws and CurrentBiomes is null.
        /// </summary>
        static ResolvedRunConfiguration CurrentConfiguration;

        internal static BiomeLayoutConfigSnapshot CurrentBiomes => CurrentConfiguration?.Biomes;

        internal static ResolvedRunConfiguration RequireCurrent()
            => CurrentConfiguration
               ?? throw new InvalidOperationException(
                   "The run settings are unavailable.");

        internal static void AdoptForPublication(
            ResolvedRunConfiguration Configuration)
        {
            CurrentConfiguration = Configuration
                                   ?? throw new ArgumentNullException(nameof(Configuration));
            // Manifest consensus is reset on every configuration change, as ResolveStartup also
            // does.
            FinalManifestConsensus.Reset();
        }

        /// <summary>
        /// Coroutine that ends once the joined room carries the JALLETIX settings key while the message
        /// queue runs, or at once when offline without online intent. It throws when the connection
        /// drops or the join turns back before that.
        /// </summary>
        internal static IEnumerator WaitForStartupAuthority(bool OnlineIntent)
        {
            // Cleared before waiting, so no configuration from an earlier run stays visible while
            // the room is pending.
            CurrentConfiguration = null;
            if (!OnlineIntent && PhotonNetwork.OfflineMode)
                yield break;
            // EnteredPhotonConnection turns a later Disconnected state into a failure instead of
            // the idle state before connecting. EnteredGameServer makes a fall back toward the
            // master server count as a failed join.
            bool EnteredGameServer = false;
            bool EnteredPhotonConnection = false;
            while (true)
            {
                var State = PhotonNetwork.NetworkClientState;
                var Room = PhotonNetwork.CurrentRoom;
                if (OnlineIntent)
                {
                    // With online intent, the connector's own state must remain a startup state on
                    // every frame.
                    if (!IslandLoadPublication.IsOnlineStartupState(
                            NetworkConnector.CurrentConnectionState))
                        throw PhotonRoomRejection.Disconnect(
                            "PEAK stopped connecting to the room. Run startup stopped.");
                    if (State != ClientState.Disconnected &&
                        State != ClientState.PeerCreated)
                        EnteredPhotonConnection = true;
                    // A joined room that is offline, or joined while in offline mode, is rejected
                    // for an online run.
                    if (State == ClientState.Joined &&
                        (PhotonNetwork.OfflineMode ||
                         (Room != null && Room.IsOffline)))
                        throw PhotonRoomRejection.Disconnect(
                            "An online run cannot use an offline room.");
                    if (State == ClientState.Disconnecting ||
                        (State == ClientState.Disconnected &&
                         EnteredPhotonConnection))
                        throw PhotonRoomRejection.Disconnect(
                            "Photon disconnected during run startup.");
                    // Before the client leaves PeerCreated or Disconnected, it only waits a frame,
                    // so the general disconnect check below is never reached with online intent.
                    if (State == ClientState.PeerCreated ||
                        State == ClientState.Disconnected)
                    {
                        yield return null;
                        continue;
                    }
                }
                else if (PhotonNetwork.OfflineMode)
                    yield break;
                if (State == ClientState.ConnectingToGameServer ||
                    State == ClientState.ConnectedToGameServer ||
                    State == ClientState.Joining ||
                    State == ClientState.Joined)
                    EnteredGameServer = true;
                // Success needs all four: joined, a room, a running message queue, and the
                // settings key in the room properties.
                if (State == ClientState.Joined && Room != null &&
                    PhotonNetwork.IsMessageQueueRunning &&
                    Room.CustomProperties.ContainsKey(
                        "af.jalletix.library/c"))
                    yield break;
                // Reached only without online intent, so a disconnect here throws a plain
                // InvalidOperationException rather than a room rejection.
                if (State == ClientState.Disconnected ||
                    State == ClientState.Disconnecting)
                    throw new InvalidOperationException(
                        "Photon disconnected before run startup finished.");
                if (State == ClientState.Joined && Room == null)
                    throw PhotonRoomRejection.Disconnect(
                        "Photon reported a joined connection without a room.");
                // A game-server state seen earlier followed by a master-server state means the
                // join was abandoned.
                if (EnteredGameServer &&
                    (State == ClientState.DisconnectingFromGameServer ||
                     State == ClientState.ConnectingToMasterServer ||
                     State == ClientState.ConnectedToMasterServer))
                    throw PhotonRoomRejection.Disconnect(
                        "Photon stopped joining the room. Run startup stopped.");
                yield return null;
            }
        }

        /// <summary>
        /// Any thrown failure leaves CurrentConfiguration null, because it is cleared first and set
        /// only after capture or parsing succeeds.
        /// </summary>
        internal static ResolvedRunConfiguration ResolveStartup()
        {
            CurrentConfiguration = null;
            FinalManifestConsensus.Reset();
            var Room = PhotonNetwork.CurrentRoom;
            if (PhotonNetwork.OfflineMode)
            {
                CapturedLayoutSelection? QuicksaveSelection = null;
                // A quicksave that cannot supply a layout selection aborts the start as an
                // incompatible configuration.
                if (Peak.Quicksave.ShouldUseSaveData)
                {
                    if (!MapQuicksave.TryCaptureQuicksaveLayoutSelection(
                            out var FlightSelection,
                            out var SelectionFailure))
                        throw MapQuicksave.RejectQuicksave(
                            SelectionFailure, true,
                            MapQuicksave.QuicksaveRejection.IncompatibleConfiguration);
                    QuicksaveSelection = FlightSelection;
                }
                // A native content request's startup configuration is kept, as the room's copy is
                // online.
                var Local = RunConfigurationCodec.CaptureLocal(
                    QuicksaveSelection, NativeContentTools.StartupConfiguration);
                CurrentConfiguration = Local;
                Complete(Local);
                return Local;
            }
            if (Room == null ||
                PhotonNetwork.NetworkClientState != ClientState.Joined)
                throw PhotonRoomRejection.Disconnect(
                    "The online run has no joined Photon room.");
            // A missing key and a non-string value are both reported as the host not sending
            // settings.
            if (!Room.CustomProperties.TryGetValue(
                    "af.jalletix.library/c", out var Value) ||
                !(Value is string Encoded))
                throw PhotonRoomRejection.Disconnect(
                    "The host did not send JALLETIX room settings.");
            if (!RunConfigurationCodec.TryParse(
                    Encoded, out var Parsed, out var Failure))
                throw PhotonRoomRejection.Disconnect(Failure);
            // Stored before Complete, so the configuration is already current when flight capture
            // and the UI are notified.
            CurrentConfiguration = Parsed;
            Complete(Parsed);
            return Parsed;
        }

        static void Complete(ResolvedRunConfiguration Configuration)
        {
            TerminalLayoutSelection.CompleteFlightCapture();
            AscentUIStartPatch.RefreshResolved(Configuration);
        }
    }

    // Keeps Photon's outgoing commands flowing while a loading process runs
    // with the message queue paused, and holds a keep-alive lease until the
    // process ends.
    internal sealed class SuspendedPhotonTransport : UnityEngine.MonoBehaviour
    {
        LoadingScreen Screen;
        PhotonLoadKeepAliveLease KeepAlive;

        /// <summary>
        /// Called on each RunProcess. Screen is replaced, but a lease already held is kept rather
        /// than acquired again.
        /// </summary>
        void Begin(LoadingScreen Screen)
        {
            this.Screen = Screen;
            KeepAlive ??= PhotonLoadKeepAliveLease.Acquire();
        }

        /// <summary>
        /// Does nothing without a lease and releases once the screen's process stops. While online
        /// and connected with the queue paused, it pushes queued outgoing commands directly each
        /// frame.
        /// </summary>
        void Update()
        {
            if (KeepAlive == null)
                return;
            if (!Screen.runningProcess)
            {
                Release();
                return;
            }
            if (!PhotonNetwork.OfflineMode &&
                PhotonNetwork.IsConnected &&
                !PhotonNetwork.IsMessageQueueRunning)
            {
                PhotonNetwork.NetworkingClient.LoadBalancingPeer
                    .SendOutgoingCommands();
            }
        }

        void OnDestroy()
        {
            if (KeepAlive == null)
                return;
            try
            {
                // When destroyed mid-process, this disposes the current process if it is
                // disposable, and the finally block releases the lease even if Dispose throws.
                if (Screen.currentProcess is IDisposable Disposable)
                    Disposable.Dispose();
            }
            finally
            {
                Release();
            }
        }

        void Release()
        {
            // The field is cleared before disposing, so a repeated call finds no lease and does
            // nothing.
            var Lease = KeepAlive;
            KeepAlive = null;
            Lease?.Dispose();
        }

        /// <summary>
        /// Targets the RunProcess overload that takes a single IEnumerator.
        /// </summary>
        [HarmonyPatch(typeof(LoadingScreen), "RunProcess", new[] {
            typeof(System.Collections.IEnumerator) })]
        static class LoadingProcessPatch
        {
            [HarmonyPrefix]
            static void Prefix(LoadingScreen __instance)
            {
                // Offline runs get no transport component and no keep-alive lease.
                if (PhotonNetwork.OfflineMode)
                    return;
                // Reuses the component already on the loading screen and adds one only when none
                // is found.
                var Transport = __instance.GetComponent<
                        SuspendedPhotonTransport>() ??
                    __instance.gameObject.AddComponent<SuspendedPhotonTransport>();
                Transport.Begin(__instance);
            }
        }
    }
}
