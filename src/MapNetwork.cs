/*
 * Ties a map run to Photon networking. MapNetworkSession creates the per-run property, barrier,
 * view-batch and deferred-operation objects and may own one MapNetworkBridge, a Photon callback
 * component that forwards room property changes, events, joins and master switches into the
 * deferred operations. The session holds the bridge and the bridge holds the session; destroying
 * the bridge detaches it.
 */
namespace JALLETIX.Library;

using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections.Generic;
using UnityEngine;

sealed class MapNetworkSession
{
    internal MapNetworkSession(MapRun Run)
    {
        this.Run = Run ?? throw new ArgumentNullException(nameof(Run));
        RunProperties = new(Run);
        GenerationBarrier = new(Run);
        ViewBatches = new(Run);
        DeferredOperations = new(Run);
    }

    readonly MapRun Run;

    internal RunPropertyPublication RunProperties { get; }
    internal InitialGenerationBarrier GenerationBarrier { get; }
    internal ViewBatchSynchronization ViewBatches { get; }
    internal DeferredMapNetworkOperations DeferredOperations { get; }
    internal MapNetworkBridge? Bridge { get; private set; }

    internal bool OwnsCurrentRun
    {
        get
        {
            // The global current run must be this exact instance and it must have published its
            // layout.
            return ReferenceEquals(Map.CurrentRun, Run) && Run.HasPublishedLayout;
        }
    }

    internal bool OwnsCallback(long Identity, string GenerationEpoch,
        int LayoutRevision)
    {
        return OwnsCurrentRun
            && Run.Matches(
                Identity,
                GenerationEpoch,
                LayoutRevision);
    }

    internal void BindBridge(MapNetworkBridge Bridge)
    {
        if (!OwnsCurrentRun)
        {
            throw new InvalidOperationException(
                "A network bridge requires the current published map run.");
        }
        // Unity's alive test: a bridge that was destroyed counts as absent, so a new one may bind.
        if (this.Bridge)
        {
            throw new InvalidOperationException(
                "A map run already owns a network bridge.");
        }
        // Bind throws if the bridge already has a session, so the reference is stored only after
        // binding succeeds.
        Bridge.Bind(this);
        this.Bridge = Bridge;
    }

    internal void ReleaseBridge()
    {
        // Clearing the field before DestroyImmediate means the bridge's OnDestroy finds no match
        // in DetachBridge.
        MapNetworkBridge? Owned = Bridge;
        Bridge = null;
        if (Owned)
        {
            UnityEngine.Object.DestroyImmediate(Owned);
        }
    }

    internal void DetachBridge(MapNetworkBridge Bridge)
    {
        // Only the currently bound bridge clears the field, so a stale bridge being destroyed
        // cannot drop a newer one.
        if (ReferenceEquals(this.Bridge, Bridge))
        {
            this.Bridge = null;
        }
    }

    internal void ReleaseState()
    {
        // The bridge is released first, which stops forwarded Photon callbacks before the other
        // parts are torn down.
        List<Exception>? Failures = null;
        CleanupOperations.Capture(
            ref Failures,
            ReleaseBridge);
        CleanupOperations.Capture(
            ref Failures,
            ViewBatches.ReleaseState);
        CleanupOperations.Capture(
            ref Failures,
            RunProperties.CancelAll);
        CleanupOperations.Capture(
            ref Failures,
            GenerationBarrier.ReleaseState);
        CleanupOperations.Capture(
            ref Failures,
            DeferredOperations.Clear);
        // One failure is rethrown as itself; two or more are wrapped in an AggregateException.
        if (Failures != null && Failures.Count == 1)
        {
            ExceptionPropagation.Throw(Failures[0]);
        }
        if (Failures != null)
        {
            throw new AggregateException(
                "Map network state release failed.",
                Failures);
        }
    }
}

sealed class MapNetworkBridge :
    MonoBehaviourPunCallbacks,
    IOnEventCallback
{
    MapNetworkSession? Session;

    internal void Bind(MapNetworkSession Owner)
    {
        if (Session != null)
        {
            throw new InvalidOperationException(
                "A network bridge cannot bind more than once.");
        }
        Session = Owner ?? throw new ArgumentNullException(nameof(Owner));
    }

    public override void OnRoomPropertiesUpdate(
        ExitGames.Client.Photon.Hashtable PropertiesThatChanged)
    {
        // Before Bind, or after OnDestroy, Session is null and the callback is dropped.
        Session?.DeferredOperations.RoomPropertiesUpdated(PropertiesThatChanged);
    }

    public void OnEvent(ExitGames.Client.Photon.EventData PhotonEvent)
    {
        Session?.DeferredOperations.NetworkEvent(
            PhotonEvent);
    }

    public override void OnPlayerEnteredRoom(Player NewPlayer)
    {
        Session?.DeferredOperations.PlayerEnteredRoom();
    }

    public override void OnMasterClientSwitched(Player NewMasterClient)
    {
        Session?.DeferredOperations.MasterClientSwitched();
    }

    void OnDestroy()
    {
        MapNetworkSession? Owned = Session;
        Session = null;
        Owned?.DetachBridge(this);
    }
}
