/*
 * Hooks the library into Unity, Harmony and Photon, and owns the map coroutines it runs. Awake
 * initializes subsystems, subscribes to scene-unload and network events, and applies patches;
 * Start seals the layout registry. A failure in either disables the component and runs Teardown
 * before rethrowing. Map coroutines started through StartRoutine are wrapped by ObserveMapRoutine,
 * so a map release can stop and dispose them. Room, master, player and connection callbacks
 * forward to the matching subsystems and do nothing once teardown has started.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine.SceneManagement;

namespace JALLETIX.Library;

[BepInPlugin(PrireVel.PluginGuid, PrireVel.PluginName, PrireVel.PluginVersion)]
public sealed class Plugin : BaseUnityPlugin, IInRoomCallbacks, IMatchmakingCallbacks
{
    /// <summary>
    /// Set from the plugin's Logger at the start of Awake, before anything that can fail.
    /// </summary>
    public static ManualLogSource JALLETIXLog { get; private set; }
    private Harmony harmony;
    /// <summary>
    /// Routines still owned by the plugin; ObserveMapRoutine stops driving a routine once it is
    /// removed from here.
    /// </summary>
    private readonly HashSet<IEnumerator> mapRoutines = new();
    /// <summary>
    /// Routines currently inside MoveNext; StopMapRoutines leaves these undisposed.
    /// </summary>
    private readonly HashSet<IEnumerator> AdvancingMapRoutines = new();
    /// <summary>
    /// Set once and never cleared, so Teardown runs at most once and later callbacks are ignored.
    /// </summary>
    private bool teardownStarted;
    private static Plugin instance;

    /// <summary>
    /// instance is null before Awake assigns it and after Teardown, so a call at those times throws
    /// NullReferenceException.
    /// </summary>
    internal static Coroutine StartRoutine(IEnumerator routine) => instance.StartMapRoutine(routine);

    private void Awake()
    {
        JALLETIXLog = Logger;
        try
        {
            FileManager.Initialize(Info.Metadata);
            BiomeRegistration.DiscoverStartupBundles();
            AuthoringRuntime.Initialize(gameObject);
            instance = this;
            SceneManager.sceneUnloaded += OnSceneUnloaded;
            harmony = new Harmony("af.jalletix.library");
            harmony.PatchAll(typeof(Plugin).Assembly);
            PhotonNetwork.AddCallbackTarget(this);
            PhotonNetwork.NetworkingClient.StateChanged += OnNetworkStateChanged;
        }
        catch (Exception primary)
        {
            // Disabling stops Unity from calling Update. If rollback also fails, both errors go
            // into one AggregateException; otherwise the original is rethrown with its stack.
            enabled = false;
            try { Teardown(); }
            catch (Exception rollback)
            {
                throw new AggregateException("JALLETIX Library initialization and rollback both failed.", primary, rollback);
            }
            throw;
        }
    }

    private void Start()
    {
        // Other plugins are told to call DeployLayout from their Awake, so sealing waits until
        // Start.
        try { LayoutRegistry.Seal(); }
        catch (Exception primary)
        {
            enabled = false;
            try { Teardown(); }
            catch (Exception rollback) { throw new AggregateException("JALLETIX Library layout registration and rollback both failed.", primary, rollback); }
            throw;
        }
    }

    private void Teardown()
    {
        // Teardown can be reached from a failed Awake or Start and again from OnDestroy; this
        // guard makes the later calls return at once.
        if (teardownStarted)
            return;
        teardownStarted = true;

        List<Exception> failures = null;
        // The native request is cancelled and the run is released before the events are
        // unsubscribed and the patches removed. The failures list starts null, and what it
        // collects is only thrown after the last step.
        CleanupOperations.Capture(ref failures, () => NativeContentTools.Cancel("The plugin stopped before the native content request completed."));
        CleanupOperations.Capture(ref failures, () => ReleaseMapOwnership(Map.ReleaseCurrentRun));
        CleanupOperations.Capture(ref failures, LightVolumeHarmonyAdapter.Shutdown);
        CleanupOperations.Capture(ref failures, Map.ClearTransientPreflight);
        CleanupOperations.Capture(ref failures, () => SceneManager.sceneUnloaded -= OnSceneUnloaded);
        CleanupOperations.Capture(ref failures, () => PhotonNetwork.NetworkingClient.StateChanged -= OnNetworkStateChanged);
        CleanupOperations.Capture(ref failures, () => PhotonNetwork.RemoveCallbackTarget(this));
        CleanupOperations.Capture(ref failures, LobbyAdmission.Shutdown);
        CleanupOperations.Capture(ref failures, JalletixSettingsSurface.Shutdown);
        CleanupOperations.Capture(ref failures, MenuVersionMark.Shutdown);
        CleanupOperations.Capture(ref failures, MainMenuDeveloperBar.Shutdown);
        CleanupOperations.Capture(ref failures, TerminalLayoutSelector.Shutdown);
        CleanupOperations.Capture(ref failures, TerminalLayoutSelection.Shutdown);
        // harmony is still null if Awake failed before creating it.
        CleanupOperations.Capture(ref failures, () => harmony?.UnpatchSelf());
        harmony = null;
        CleanupOperations.Capture(ref failures, BiomeRegistration.ClearLiveCatalogs);
        CleanupOperations.Capture(ref failures, AuthoringRuntime.Shutdown);
        // Clears the static only if it still refers to this instance.
        if (instance == this)
            instance = null;
        // A single failure is rethrown on its own, and several are wrapped together.
        if (failures is { Count: 1 })
            ExceptionPropagation.Throw(failures[0]);
        if (failures != null)
            throw new AggregateException("JALLETIX Library teardown failed.", failures);
    }

    private Coroutine StartMapRoutine(IEnumerator routine)
    {
        if (routine == null)
            throw new ArgumentNullException(nameof(routine));
        // HashSet.Add returns false for an enumerator already registered, so one routine cannot be
        // started twice.
        if (!mapRoutines.Add(routine))
            throw new InvalidOperationException("A map coroutine is already owned by the plugin.");
        // If StartCoroutine throws, the registration is undone so the routine is not left owned
        // without running.
        try { return StartCoroutine(ObserveMapRoutine(routine)); }
        catch { mapRoutines.Remove(routine); throw; }
    }

    /// <summary>
    /// Drives the inner routine step by step, so ownership can be checked between steps and the
    /// routine disposed however the loop ends.
    /// </summary>
    private IEnumerator ObserveMapRoutine(IEnumerator routine)
    {
        try
        {
            while (true)
            {
                bool advancedSuccessfully = false;
                try
                {
                    // Marks the routine as advancing while its own step runs, so a release
                    // triggered from inside that step does not dispose it mid-step.
                    AdvancingMapRoutines.Add(routine);
                    advancedSuccessfully = routine.MoveNext();
                }
                finally { AdvancingMapRoutines.Remove(routine); }
                // A run release may lawfully tear down generation owned by its caller.
                if (!advancedSuccessfully || !mapRoutines.Contains(routine))
                    break;
                // Passes the inner routine's yield value to Unity unchanged, so its waits still
                // apply.
                yield return routine.Current;
            }
        }
        finally
        {
            try
            {
                // Disposing an iterator runs its pending finally blocks. The inner finally drops
                // ownership even if Dispose throws.
                if (routine is IDisposable disposable)
                    disposable.Dispose();
            }
            finally { mapRoutines.Remove(routine); }
        }
    }

    private void StopMapRoutines()
    {
        // StopAllCoroutines halts the wrappers without running their finally blocks, so the inner
        // routines are disposed here instead.
        StopAllCoroutines();
        if (mapRoutines.Count == 0)
            return;
        // Ownership is cleared before any Dispose, so a wrapper that is still advancing finds its
        // routine missing and exits.
        List<IEnumerator> owners = new(mapRoutines);
        mapRoutines.Clear();
        Exception first = null;
        foreach (IEnumerator routine in owners)
        {
            // A safe point already running has no JALLETIX ownership left to discard.
            if (AdvancingMapRoutines.Contains(routine))
                continue;
            // A failed Dispose does not stop the rest: the first failure is kept, and later ones
            // are nested with it in AggregateExceptions.
            try { (routine as IDisposable)?.Dispose(); }
            catch (Exception releaseFailure) { first = first == null ? releaseFailure : new AggregateException("Multiple map coroutine releases failed.", first, releaseFailure); }
        }
        if (first != null)
            ExceptionPropagation.Throw(first);
    }

    private void ReleaseMapOwnership(Action Release)
    {
        List<Exception> failures = null;
        // Routines are stopped even when Release throws, and both failures are reported.
        CleanupOperations.Capture(ref failures, Release);
        CleanupOperations.Capture(ref failures, StopMapRoutines);
        if (failures is { Count: 1 })
            ExceptionPropagation.Throw(failures[0]);
        if (failures != null)
            throw new AggregateException("Map ownership release failed.", failures);
    }

    private void ReleaseScene(Scene scene)
    {
        // Coroutines are stopped only when Map owns the unloading scene. Other scenes just get
        // Map.ReleaseScene.
        if (Map.OwnsScene(scene.handle))
            ReleaseMapOwnership(() => Map.ReleaseScene(scene.handle));
        else
            Map.ReleaseScene(scene.handle);
    }

    // A destructor may unload its scene after teardown; that cannot create ownership.
    private void OnSceneUnloaded(Scene scene)
    {
        if (teardownStarted)
            return;
        ReleaseScene(scene);
    }

    private void OnNetworkStateChanged(ClientState _, ClientState current)
    {
        if (teardownStarted)
            return;
        MapRun current_run = Map.CurrentRun;
        // Only a live run that is neither releasing nor released hears about the connection
        // change.
        if (current_run is { Releasing: false, Released: false })
            current_run.Network.GenerationBarrier.ConnectionStateChanged(current);
        QuicksaveRoomGate.ConnectionStateChanged(current);
        IslandLoadPublication.ConnectionStateChanged(current);
        FinalManifestConsensus.ConnectionStateChanged(current);
    }

    // Destruction means unload without the normal release callback.
    private void OnDestroy() => Teardown();

    private void Update()
    {
        // Per-frame ticks; the deferred operations tick only while a run exists.
        NativeContentTools.Tick();
        IslandLoadPublication.Tick();
        Map.CurrentRun?.Network.DeferredOperations.Tick();
    }

    void IInRoomCallbacks.OnRoomPropertiesUpdate(ExitGames.Client.Photon.Hashtable propertiesThatChanged)
    {
        if (teardownStarted)
            return;
        IslandLoadPublication.RoomPropertiesChanged(propertiesThatChanged);
        FinalManifestConsensus.MaintainCurrent();
    }

    void IInRoomCallbacks.OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        // Player callbacks may arrive during destruction.
        if (teardownStarted)
            return;
        IslandLoadPublication.MasterClientChanged();
        FinalManifestConsensus.MaintainCurrent();
        // A local new master resets the layout selection; for anyone else, only the authority is
        // refreshed.
        if (newMasterClient.IsLocal)
            TerminalLayoutSelection.Reset();
        else
            TerminalLayoutSelection.RefreshAuthority();
    }

    void IInRoomCallbacks.OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (teardownStarted)
            return;
        FinalManifestConsensus.MaintainCurrent();
    }

    void IInRoomCallbacks.OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer)
    {
        // A link may disappear after the plugin releases the run.
        if (teardownStarted)
            return;
        Map.CurrentRun?.Network.ViewBatches.PlayerLeft(otherPlayer);
        FinalManifestConsensus.MaintainCurrent();
    }

    void IInRoomCallbacks.OnPlayerPropertiesUpdate(Photon.Realtime.Player targetPlayer, ExitGames.Client.Photon.Hashtable changedProps)
    {
    }

    void IMatchmakingCallbacks.OnFriendListUpdate(List<FriendInfo> friendList)
    {
    }

    void IMatchmakingCallbacks.OnCreatedRoom()
    {
        // Room callbacks are ignored once teardown has started.
        if (teardownStarted)
            return;
        TerminalLayoutSelection.Reset();
    }

    void IMatchmakingCallbacks.OnCreateRoomFailed(short returnCode, string message)
    {
        if (teardownStarted)
            return;
        QuicksaveRoomGate.MatchmakingFailed("room creation", returnCode, message);
    }

    void IMatchmakingCallbacks.OnJoinedRoom()
    {
        if (teardownStarted)
            return;
        // A master client on join created the room, so its selection starts empty.
        LobbyAdmission.RoomJoined();
        // Own creation starts empty, while return to an existing room keeps its state.
        if (PhotonNetwork.IsMasterClient)
            TerminalLayoutSelection.Reset();
    }

    void IMatchmakingCallbacks.OnJoinRoomFailed(short returnCode, string message)
    {
        if (teardownStarted)
            return;
        QuicksaveRoomGate.MatchmakingFailed("room join", returnCode, message);
    }

    void IMatchmakingCallbacks.OnJoinRandomFailed(short returnCode, string message)
    {
        if (teardownStarted)
            return;
        QuicksaveRoomGate.MatchmakingFailed("random room join", returnCode, message);
    }

    void IMatchmakingCallbacks.OnLeftRoom()
    {
        if (teardownStarted)
            return;
        // Leaving a room clears the room-scoped state of each subsystem in turn.
        IslandLoadPublication.RoomLeft();
        Map.ClearTransientPreflight();
        FinalManifestConsensus.Reset();
        AscentUIStartPatch.ResetResolved();
        QuicksaveRoomGate.RoomLeft();
        TerminalLayoutSelection.Reset();
    }

    [HarmonyPatch(typeof(NetworkConnector), "HandleConnectionState")]
    private static class DisconnectingPatch
    {
        // Release before the game disables the view manager and destroys objects.
        [HarmonyPrefix]
        private static void Prefix(ConnectionState state)
        {
            // Only the disconnecting state releases the run; other connection states pass through
            // untouched.
            if (state is DisconnectingState)
                instance.ReleaseMapOwnership(Map.ReleaseCurrentRun);
        }
    }

    // Quit can pass through the player beyond the connector.
    [HarmonyPatch(typeof(Player), "LeaveCurrentGame")]
    private static class PlayerLeavePatch
    {
        /// <summary>
        /// Runs before Player.LeaveCurrentGame, so the run is released even when quitting skips the
        /// connector path.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix() => instance.ReleaseMapOwnership(Map.ReleaseCurrentRun);
    }
}
