using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library;

// The game has a global Player too; here Player is always Photon's.
using Player = Photon.Realtime.Player;

/// <summary>
/// Bundles the contract writer and occurrence so WriteSourceNetworkContract can pass both by ref
/// into its static local Point function without a closure.
/// </summary>
file struct GeneratedMushroomSnapshot
{
    public GeneratedNetworkContract.ContractWriter Writer;
    public FeatureOccurrence Occurrence;
}

#pragma warning disable S3220, S4487

// Native actors enter the generated network path through a deterministic admission continuation.
internal sealed class NativeSpawnAdmission
{
    /// <summary>
    /// First element of instantiation data that marks a native zone actor; ParseOrigin returns null
    /// for data whose first element differs, so unrelated Instantiate calls pass untouched.
    /// </summary>
    private const string ActorProtocol = "af.jalletix.library/native-zone-actor";
    /// <summary>
    /// Byte ceiling shared by serialized origin data, the queued pending RPCs of one actor, and the
    /// zombie-marker room property value.
    /// </summary>
    private const int MaxPayloadSize = 32767;
    private enum ActorKind : byte { Tornado, Tumbleweed, Zombie, FixedRope }
    /// <summary>
    /// Alive-actor limit shared by every source that holds the same instance: sources under one
    /// hazard zone share one Population, other zone sources get int.MaxValue, and each fixture gets
    /// 1.
    /// </summary>
    private sealed class Population
    {
        internal Population(int Capacity) => this.Capacity = Capacity;
        internal HashSet<PhotonView> Actors { get; } = [];
        internal int Capacity { get; }
    }
    /// <summary>
    /// Common identity of an admitted source: the component it hangs on, its owning occurrence, its
    /// deterministic key (used for lookups, seeding and origin matching) and its population.
    /// </summary>
    private abstract class ActorSource
    {
        protected ActorSource(Component Component, FeatureOccurrence Occurrence, string Key, Population Population)
        { this.Component = Component; this.Occurrence = Occurrence; this.Key = Key; this.Population = Population; }
        internal Component Component { get; }
        internal FeatureOccurrence Occurrence { get; }
        internal string Key { get; }
        internal Population Population { get; }
        internal abstract ActorKind Kind { get; }
    }
    /// <summary>
    /// Kind is derived from the component type on each read; the switch throws for anything but the
    /// three spawner types, and EnrollSource creates these only after finding a non-null kind for
    /// one of them.
    /// </summary>
    private sealed class ZoneActorSource(Component Component, FeatureOccurrence Occurrence, string Key, Population Population) : ActorSource(Component, Occurrence, Key, Population)
    {
        internal override ActorKind Kind => Component switch
        {
            TornadoSpawner => ActorKind.Tornado,
            NetworkedObjectSpawner => ActorKind.Tumbleweed,
            MushroomZombieSpawner => ActorKind.Zombie,
            _ => throw new InvalidOperationException("A native actor source has an unsupported component."),
        };
    }
    /// <summary>
    /// Hanging-rope fixture source; the provider's own PhotonView is the anchor whose ViewID
    /// travels in the origin, and BindPeer and ReleaseLocal are caller hooks run when a rope output
    /// binds or is released locally.
    /// </summary>
    private sealed class FixtureSource(NativeSpawnAdmission Owner, RopeAnchorWithRope Provider, FeatureOccurrence Occurrence, string Key,
        GameObject Prefab, Action<GameObject> BindPeer, Action<GameObject> ReleaseLocal) : ActorSource(Provider, Occurrence, Key, new Population(1))
    {
        internal override ActorKind Kind => ActorKind.FixedRope;
        internal NativeSpawnAdmission Owner { get; } = Owner;
        internal RopeAnchorWithRope Provider { get; } = Provider;
        internal GameObject Prefab { get; } = Prefab;
        internal PhotonView View { get; } = Provider.GetComponent<PhotonView>();
        internal Action<GameObject> BindPeer { get; } = BindPeer;
        internal Action<GameObject> ReleaseLocal { get; } = ReleaseLocal;
        /// <summary>
        /// Set by RetireFixture or RemoveSource and never cleared; a retired fixture refuses Spawn,
        /// and its pending or bound outputs are retired.
        /// </summary>
        internal bool Retired;
    }
    /// <summary>
    /// Handle returned by EnrollFixture; the constructor's cast relies on EnrollFixture having
    /// registered a FixtureSource under that provider.
    /// </summary>
    internal sealed class NativeFixtureSource
    {
        private readonly NativeSpawnAdmission Owner;
        private readonly FixtureSource Source;
        internal NativeFixtureSource(NativeSpawnAdmission Owner, RopeAnchorWithRope Provider)
        {
            this.Owner = Owner;
            Source = (FixtureSource)Owner.ActorSources[Provider];
        }
        /// <summary>
        /// The request is added before the attempt so that, if SpawnFixture's conditions are not
        /// met yet, it stays queued and AdvanceNetworkPublications retries it.
        /// </summary>
        internal void Spawn()
        {
            if (Source.Retired) throw new InvalidOperationException("A retired native fixture cannot create an output.");
            Owner.FixtureRequests.Add(Source);
            Owner.SpawnFixture(Source);
        }
        internal void Retire() => Owner.RetireFixture(Source);
    }
    /// <summary>
    /// Provenance attached to a native actor's instantiation data; ParseOrigin and Adopt compare
    /// epoch, revision and seed with the current run and check BatchIndex against its slots.
    /// </summary>
    private sealed class ActorOrigin
    {
        internal ActorOrigin(string Epoch, int Revision, int Seed, int BatchIndex, string SourceKey, ActorKind Kind, int SourceViewId)
        { this.Epoch = Epoch; this.Revision = Revision; this.Seed = Seed; this.BatchIndex = BatchIndex; this.SourceKey = SourceKey; this.Kind = Kind; this.SourceViewId = SourceViewId; }
        internal string Epoch { get; }
        internal int Revision { get; }
        internal int Seed { get; }
        internal int BatchIndex { get; }
        internal string SourceKey { get; }
        internal ActorKind Kind { get; }
        internal int SourceViewId { get; }
        /// <summary>
        /// Element order is the index layout ParseOrigin reads back: 0 protocol, 1 epoch, 2
        /// revision, 3 seed, 4 batch index, 5 source key, 6 kind byte, 7 source view ID.
        /// </summary>
        internal object[] Encode() => [ActorProtocol, Epoch, Revision, Seed, BatchIndex, SourceKey, (byte)Kind, SourceViewId];
    }
    /// <summary>
    /// Freezes one rigidbody on construction (kinematic, position and rotation locked) and
    /// remembers its previous constraints and kinematic flag so Restore puts them back.
    /// </summary>
    private readonly struct DormantBody
    {
        private readonly Rigidbody Body;
        private readonly RigidbodyConstraints Constraints;
        private readonly bool Kinematic;
        internal DormantBody(Rigidbody Body)
        {
            this.Body = Body;
            Constraints = Body.constraints;
            Kinematic = Body.isKinematic;
            Body.isKinematic = true;
            Body.constraints = RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation;
        }
        internal void Restore()
        {
            Body.constraints = Constraints;
            Body.isKinematic = Kinematic;
        }
    }
    /// <summary>
    /// Envelope state: Pending until BindPendingOutputs finds its ready source, then Bound; Retired
    /// is terminal and can follow either.
    /// </summary>
    private abstract class ActorBinding
    {
        /// <summary>
        /// Capturing every child rigidbody, inactive ones included, freezes the whole actor from
        /// birth; the bodies are restored only when the actor binds.
        /// </summary>
        internal sealed class Pending : ActorBinding
        {
            internal Pending(GameObject Actor)
            {
                Rigidbody[] bodies = Actor.GetComponentsInChildren<Rigidbody>(true);
                Bodies = new DormantBody[bodies.Length];
                for (int index = 0; index < bodies.Length; index++) Bodies[index] = new DormantBody(bodies[index]);
            }
            internal DormantBody[] Bodies { get; }
            /// <summary>
            /// Queued RPCs, each a copied hashtable plus its sender, replayed in arrival order
            /// after binding.
            /// </summary>
            internal List<(Hashtable Data, Player Sender)> Calls { get; } = [];
            /// <summary>
            /// Running total of serialized bytes in Calls; DeferActorRpc keeps it at or below
            /// MaxPayloadSize.
            /// </summary>
            internal int CallBytes;
        }
        internal sealed class Bound(ActorSource Source) : ActorBinding
        {
            internal ActorSource Source { get; } = Source;
        }
        /// <summary>
        /// Stateless, so one shared instance marks every retired envelope; DeferActorRpc drops RPCs
        /// for envelopes in this state.
        /// </summary>
        internal sealed class Retired : ActorBinding
        {
            internal static Retired Instance { get; } = new();
        }
    }
    /// <summary>
    /// One envelope per instantiated actor, shared by its root view and every child PhotonView;
    /// View holds the root's view, which is how several checks tell the root from its body views.
    /// </summary>
    private sealed class ActorEnvelope
    {
        internal ActorEnvelope(PhotonView View, ActorOrigin Origin)
        { this.View = View; this.Origin = Origin; Binding = new ActorBinding.Pending(View.gameObject); }
        internal PhotonView View { get; }
        internal ActorOrigin Origin { get; }
        internal ActorBinding Binding;
    }
    /// <summary>
    /// Static, so the Photon patches can look envelopes up without a run instance; the weak table
    /// does not keep its PhotonView keys alive.
    /// </summary>
    private static readonly ConditionalWeakTable<PhotonView, ActorEnvelope> NativeActors = new();
    /// <summary>
    /// Added to each non-view source at enrollment, so destroying the source's GameObject removes
    /// that source from its owner.
    /// </summary>
    private sealed class NativeSourceLifetime : MonoBehaviour
    {
        internal (NativeSpawnAdmission Owner, Component Source)? Ownership;
        private void OnDestroy()
        {
            if (Ownership is { } ownership) ownership.Owner.RemoveSource(ownership.Source);
        }
    }
    /// <summary>
    /// Every gated component mapped to its occurrence: spawners, their sibling PhotonViews, fixture
    /// providers and anchors, and the body views of bound actors; Ready consults it, and components
    /// absent from it run ungated.
    /// </summary>
    private readonly Dictionary<Component, FeatureOccurrence> Sources = [];
    private readonly Dictionary<Component, ActorSource> ActorSources = [];
    /// <summary>
    /// The same sources keyed by their string key, which is how an incoming actor's origin finds
    /// its source.
    /// </summary>
    private readonly Dictionary<string, ActorSource> ActorSourcesByKey = new(StringComparer.Ordinal);
    /// <summary>
    /// One shared population per hazard zone binding, so the binding's MaximumAlive caps all
    /// spawners under that zone together.
    /// </summary>
    private readonly Dictionary<HazardZoneBinding, Population> HazardPopulations = [];
    /// <summary>
    /// Native actors adopted by this run, keyed by root view; entries leave on view destruction,
    /// retirement paths that call Remove, or Clear.
    /// </summary>
    private readonly Dictionary<PhotonView, ActorEnvelope> Outputs = [];
    /// <summary>
    /// Fixtures waiting for a rope spawn; SpawnFixture keeps a request while the anchor is not
    /// owned here or not ready, and AdvanceNetworkPublications retries them.
    /// </summary>
    private readonly HashSet<FixtureSource> FixtureRequests = [];
    /// <summary>
    /// Zombie source keys whose one-time spawn is used up; seeded from a loaded quicksave, merged
    /// from the room property and published by the master.
    /// </summary>
    private readonly HashSet<string> ConsumedZombies;
    /// <summary>
    /// Zombie keys permitted in marker state: keys declared by entity zones plus keys of zombie
    /// spawners outside any entity zone, added at enrollment.
    /// </summary>
    private readonly HashSet<string> AllowedZombies = new(StringComparer.Ordinal);
    private static string ZombiePropertyKey => "af.jalletix.library/state/zombie-markers";

    /// <summary>
    /// The prefix reads the origin from the instantiation data; the postfix builds the envelope
    /// once the GameObject exists.
    /// </summary>
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.NetworkInstantiate), [typeof(InstantiateParameters), typeof(bool), typeof(bool)])]
    private static class ActorBirthPatch
    {
        [HarmonyPrefix]
        private static void Prefix(InstantiateParameters parameters, bool roomObject, out ActorOrigin? __state)
        {
            __state = ParseOrigin(parameters);
            // An origin-tagged actor may not be created as a room object; this throws before
            // instantiation.
            if (__state is not null && roomObject) throw new InvalidOperationException("A native zone actor cannot use room-object ownership.");
        }
        [HarmonyPostfix]
        private static void Postfix(GameObject __result, ActorOrigin? __state)
        {
            if (__state is null || __result == null) return;
            PhotonView view = __result.GetComponent<PhotonView>();
            ActorEnvelope actor = new(view, __state);
            // All views on the actor, root and inactive children included, map to the same
            // envelope, so RPCs and destruction on any body view find it.
            foreach (PhotonView bodyView in __result.GetComponentsInChildren<PhotonView>(true))
                NativeActors.Add(bodyView, actor);
            MapRun? run = Map.CurrentRun;
            // Without a published layout the envelope is only recorded in NativeActors;
            // AdoptExistingOutputs picks it up later from PhotonViewCollection.
            if (run != null && run.HasPublishedLayout) run.NativeSpawns.Adopt(actor);
        }
    }
    /// <summary>
    /// Acts only while SpawnFixture has set CreatingFixture and the prefab name matches the
    /// fixture's prefab; the empty data argument is filled with the fixture's encoded origin, so
    /// the rope is tagged like other native actors.
    /// </summary>
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.Instantiate), [typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[])])]
    private static class FixtureBirthMetadataPatch
    {
        [HarmonyPrefix]
        private static void Prefix(string prefabName, ref object[]? data)
        {
            FixtureSource? fixture = CreatingFixture;
            if (fixture == null || prefabName != fixture.Prefab.name) return;
            if (data != null) throw new InvalidOperationException("Native hanging rope creation changed its metadata contract.");
            // Refuses to tag unless this run is still current and this client still owns the
            // anchor view.
            if (Map.CurrentRun != fixture.Owner.Run || !fixture.View.IsMine)
                throw new InvalidOperationException("Native hanging rope creation lost its map-run authority.");
            data = fixture.Owner.Origin(fixture).Encode();
        }
    }
    /// <summary>
    /// Returning false skips Photon's RPC execution when DeferActorRpc has queued or dropped the
    /// call.
    /// </summary>
    [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.ExecuteRpc), [typeof(Hashtable), typeof(Player)])]
    private static class ActorRpcPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Hashtable rpcData, Player sender) => !DeferActorRpc(rpcData, sender);
    }
    /// <summary>
    /// For native tornadoes, checks the init target against the origin's source view and lets the
    /// game's initializer run only while targetParent is unset; tornadoes without an envelope pass
    /// through unchanged.
    /// </summary>
    [HarmonyPatch(typeof(Tornado), nameof(Tornado.RPCA_InitTornado))]
    private static class TornadoInitPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Tornado __instance, int targetViewID)
        {
            PhotonView view = __instance.GetComponent<PhotonView>();
            if (!NativeActors.TryGetValue(view, out ActorEnvelope actor)) return true;
            if (targetViewID != actor.Origin.SourceViewId) throw new InvalidOperationException("A Tornado initialization changed its declared source view.");
            return __instance.targetParent == null;
        }
    }
    /// <summary>
    /// This and the following Update and FixedUpdate prefixes skip the native frame logic while
    /// Ready reports the actor or spawner not ready.
    /// </summary>
    [HarmonyPatch(typeof(Tornado), nameof(Tornado.Update))]
    private static class TornadoUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Tornado __instance) => Ready(__instance.view);
    }
    [HarmonyPatch(typeof(Tornado), nameof(Tornado.FixedUpdate))]
    private static class TornadoFixedUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(Tornado __instance) => Ready(__instance.view);
    }
    [HarmonyPatch(typeof(TumbleWeed), nameof(TumbleWeed.FixedUpdate))]
    private static class TumbleweedFixedUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TumbleWeed __instance) => Ready(__instance.photonView);
    }
    [HarmonyPatch(typeof(MushroomZombie), nameof(MushroomZombie.Update))]
    private static class ZombieUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MushroomZombie __instance) => Ready(__instance.view);
    }
    /// <summary>
    /// For every destroyed PhotonView, the view leaves the current run's Sources and any fixture
    /// anchored on it is retired; if it is a native actor's root view, the envelope becomes Retired
    /// and leaves its population.
    /// </summary>
    [HarmonyPatch(typeof(PhotonView), "OnDestroy")]
    private static class ActorDestroyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(PhotonView __instance)
        {
            NativeSpawnAdmission? owner = Map.CurrentRun?.NativeSpawns;
            owner?.Sources.Remove(__instance);
            // Iterates a copy because RetireFixture reaches RemoveSource, which removes from
            // ActorSources.
            if (owner != null)
                foreach (ActorSource candidate in new List<ActorSource>(owner.ActorSources.Values))
                    if (candidate is FixtureSource anchored && anchored.View == __instance) owner.RetireFixture(anchored);
            // Child body views share the envelope but fail the View check, so only the root's
            // destruction retires it.
            if (!NativeActors.TryGetValue(__instance, out ActorEnvelope? actor) || actor.View != __instance) return;
            ActorBinding.Bound? binding = actor.Binding as ActorBinding.Bound;
            actor.Binding = ActorBinding.Retired.Instance;
            if (owner != null) owner.Outputs.Remove(__instance);
            if (binding is { Source: { } source })
            {
                source.Population.Actors.Remove(__instance);
                if (source is FixtureSource fixture && !fixture.Retired)
                {
                    // Losing the rope of a live fixture re-queues a request when the anchor is
                    // owned here, so AdvanceNetworkPublications spawns a replacement.
                    if (fixture.View.IsMine) fixture.Owner.FixtureRequests.Add(fixture);
                    fixture.ReleaseLocal(actor.View.gameObject);
                }
            }
        }
    }
    /// <summary>
    /// These three prefixes return false for enrolled spawners, so the native spawn never runs and
    /// admission takes over; unenrolled spawners, or no current run, keep the native behavior.
    /// </summary>
    [HarmonyPatch(typeof(TornadoSpawner), nameof(TornadoSpawner.SpawnTornado))]
    private static class TornadoSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TornadoSpawner __instance) => Map.CurrentRun?.NativeSpawns.SpawnTornado(__instance) ?? true;
    }
    [HarmonyPatch(typeof(NetworkedObjectSpawner), nameof(NetworkedObjectSpawner.SpawnObject))]
    private static class TumbleweedSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(NetworkedObjectSpawner __instance) => Map.CurrentRun?.NativeSpawns.SpawnTumbleweed(__instance) ?? true;
    }
    [HarmonyPatch(typeof(MushroomZombieSpawner), nameof(MushroomZombieSpawner.Spawn))]
    private static class ZombieSpawnPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MushroomZombieSpawner __instance) => Map.CurrentRun?.NativeSpawns.SpawnZombie(__instance) ?? true;
    }
    /// <summary>
    /// After the owning RunManager starts, the ready current occurrence republishes its entity
    /// population.
    /// </summary>
    [HarmonyPatch(typeof(RunManager), nameof(RunManager.StartRun))]
    private static class NativeRunStartedPatch
    {
        [HarmonyPostfix]
        private static void Postfix(RunManager __instance)
        {
            if (Map.CurrentRun?.NativeSpawns is { } owner && ReferenceEquals(owner.NativeRun, __instance))
                owner.ReadyCurrentOccurrence()?.PublishCurrentEntityPopulation();
        }
    }
    /// <summary>
    /// These Start patches seed Unity's random state from the spawner's source key for the length
    /// of Start and restore it in the finalizer even when Start throws, so the draws in Start
    /// follow the source key.
    /// </summary>
    [HarmonyPatch(typeof(TornadoSpawner), "Start")]
    private static class TornadoSpawnerStartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(TornadoSpawner __instance, out UnityEngine.Random.State? __state) => __state = BeginSeededStart(__instance);
        [HarmonyFinalizer]
        private static Exception? Finalizer(UnityEngine.Random.State? __state, Exception? __exception) => EndSeededStart(__state, __exception);
    }
    [HarmonyPatch(typeof(NetworkedObjectSpawner), "Start")]
    private static class NetworkedObjectSpawnerStartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(NetworkedObjectSpawner __instance, out UnityEngine.Random.State? __state) => __state = BeginSeededStart(__instance);
        [HarmonyFinalizer]
        private static Exception? Finalizer(UnityEngine.Random.State? __state, Exception? __exception) => EndSeededStart(__state, __exception);
    }
    [HarmonyPatch(typeof(MushroomZombieSpawner), "Start")]
    private static class MushroomZombieSpawnerStartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(MushroomZombieSpawner __instance, out UnityEngine.Random.State? __state) => __state = BeginSeededStart(__instance);
        [HarmonyFinalizer]
        private static Exception? Finalizer(UnityEngine.Random.State? __state, Exception? __exception) => EndSeededStart(__state, __exception);
    }
    /// <summary>
    /// Enrolls a condor found inside a clone slot, so its behavior becomes readiness-gated and
    /// retirable.
    /// </summary>
    [HarmonyPatch(typeof(Condor), "Start")]
    private static class CondorStartPatch
    {
        [HarmonyPrefix]
        private static void Prefix(Condor __instance) => Map.CurrentRun?.NativeSpawns.Bind(__instance);
    }
    /// <summary>
    /// Once an item is held or in a backpack its view leaves Sources, so Ready no longer gates it
    /// by its old occurrence.
    /// </summary>
    [HarmonyPatch(typeof(Item), nameof(Item.SetState))]
    private static class RetainedItemOwnershipPatch
    {
        [HarmonyPostfix]
        private static void Postfix(Item __instance)
        {
            ItemState state = __instance.itemState;
            if (state is ItemState.Held or ItemState.InBackpack)
                Map.CurrentRun?.NativeSpawns.Sources.Remove(__instance.view);
        }
    }
    [HarmonyPatch(typeof(NetworkedObjectSpawner), nameof(NetworkedObjectSpawner.Update))]
    private static class NetworkedObjectSpawnerUpdatePatch
    {
        [HarmonyPrefix]
        private static bool Prefix(NetworkedObjectSpawner __instance) => Ready(__instance);
    }
    /// <summary>
    /// While a zombie publication is pending, only the pending spawner may report ready, and only
    /// once CanCompleteZombie holds; every other spawner reports false.
    /// </summary>
    [HarmonyPatch(typeof(MushroomZombieSpawner), nameof(MushroomZombieSpawner.ReadyToSpawn))]
    private static class MushroomZombieReadyPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(MushroomZombieSpawner __instance, ref bool __result)
        {
            NativeSpawnAdmission? owner = Map.CurrentRun?.NativeSpawns;
            MushroomZombieSpawner? pending = owner?.PendingZombie;
            if (pending != null)
            {
                __result = ReferenceEquals(pending, __instance) && owner!.CanCompleteZombie(owner.ActorSources[pending].Occurrence);
                return false;
            }
            // Without a pending zombie, the native readiness check runs only for a ready spawner;
            // otherwise the spawner reports not ready.
            if (Ready(__instance)) return true;
            __result = false;
            return false;
        }
    }
    /// <summary>
    /// Handles only enrolled spawners: an owned spawned zombie is destroyed first, then the source
    /// and its outputs are removed.
    /// </summary>
    [HarmonyPatch(typeof(MushroomZombieSpawner), "OnDestroy")]
    private static class MushroomZombieSpawnerDestroyPatch
    {
        [HarmonyPrefix]
        private static void Prefix(MushroomZombieSpawner __instance)
        {
            NativeSpawnAdmission? owner = Map.CurrentRun?.NativeSpawns;
            if (owner == null || !owner.Sources.ContainsKey(__instance)) return;
            RetireOutput(__instance);
            owner.RemoveSource(__instance);
        }
    }

    private readonly MapRun Run;
    private readonly RunManager NativeRun;
    private readonly RoomPropertyPublication ZombiePublication = new();
    /// <summary>
    /// Spawner whose zombie waits for the consumed-marker publication to be echoed; SpawnZombie
    /// refuses every other spawner while it is set.
    /// </summary>
    private MushroomZombieSpawner? PendingZombie;
    /// <summary>
    /// Marker value awaiting its room-property echo; while non-null it blocks zombie completion.
    /// </summary>
    private object[]? ZombiePublicationValue;
    private bool ZombieDeclarationsBound;
    private bool ExistingOutputsAdopted;
    private bool WasMaster;
    /// <summary>
    /// Static fixture set only around SpawnRope so FixtureBirthMetadataPatch can tag that call; the
    /// previous value is restored afterward.
    /// </summary>
    private static FixtureSource? CreatingFixture;

    /// <summary>
    /// Registers a hanging-rope fixture with a one-actor population, keyed with the fixture prefix
    /// and recipe ID that ValidFixtureKey later checks. Enrolling the same provider or key twice
    /// throws from Dictionary.Add.
    /// </summary>
    internal NativeFixtureSource EnrollFixture(FeatureOccurrence Occurrence, RopeAnchorWithRope Provider, string RecipeId, GameObject NativePrefab,
        Action<GameObject> BindPeer, Action<GameObject> ReleaseLocal)
    {
        if (!NativePrefab || NativePrefab.name != "RopeDynamic" || !JalletixAuthoringValueContract.IsLocalId(RecipeId))
            throw new InvalidOperationException("A hanging rope fixture has an invalid native resource or recipe ID.");
        string key = SourceKey(Provider, Occurrence, "fixture:" + RecipeId + ":");
        FixtureSource source = new(this, Provider, Occurrence, key, NativePrefab, BindPeer, ReleaseLocal);
        Sources.Add(Provider, Occurrence);
        // TryAdd leaves an existing entry for the anchor view untouched.
        Sources.TryAdd(source.View, Occurrence);
        ActorSources.Add(Provider, source);
        ActorSourcesByKey.Add(key, source);
        return new NativeFixtureSource(this, Provider);
    }
    /// <summary>
    /// True only for a view, root or child, registered under an envelope whose origin kind is
    /// FixedRope.
    /// </summary>
    internal static bool OwnsFixtureOutput(PhotonView View)
        => View && NativeActors.TryGetValue(View, out ActorEnvelope? actor) && actor.Origin.Kind == ActorKind.FixedRope;
    /// <summary>
    /// Views that are not fixture outputs are always ready; a fixture output is ready only when
    /// bound and its source occurrence is ready.
    /// </summary>
    internal static bool FixtureOutputReady(PhotonView View)
    {
        if (!OwnsFixtureOutput(View)) return true;
        return NativeActors.TryGetValue(View, out ActorEnvelope? actor) && actor.Binding is ActorBinding.Bound bound &&
            Map.CurrentRun is { } run && run.IsOccurrenceReady(bound.Source.Occurrence);
    }
    /// <summary>
    /// Returns without change while any precondition fails: retired or destroyed provider, anchor
    /// owned elsewhere, a different current run, an unready occurrence, or a zero anchor ViewID.
    /// </summary>
    private void SpawnFixture(FixtureSource Source)
    {
        if (Source.Retired || !FixtureRequests.Contains(Source) || !Source.Provider || !Source.View.IsMine || Map.CurrentRun != Run ||
            !Run.IsOccurrenceReady(Source.Occurrence) || Source.View.ViewID == 0) return;
        // Binding first lets a rope that already arrived fill the population before the count
        // check.
        BindPendingOutputs();
        FixtureRequests.Remove(Source);
        // The request is consumed; with a capacity of one, an existing rope means nothing is
        // spawned.
        if (Source.Population.Actors.Count != 0) return;
        FixtureSource? previous = CreatingFixture;
        CreatingFixture = Source;
        try { Source.Provider.SpawnRope(); }
        finally { CreatingFixture = previous; }
    }
    /// <summary>
    /// Idempotent; retires outputs bound to this fixture or still pending under its key, then drops
    /// the provider source and its anchor view.
    /// </summary>
    private void RetireFixture(FixtureSource Source)
    {
        if (Source.Retired) return;
        Source.Retired = true;
        FixtureRequests.Remove(Source);
        foreach (ActorEnvelope actor in new List<ActorEnvelope>(Outputs.Values))
        {
            if ((actor.Binding is ActorBinding.Bound { Source: var owner } && owner == Source) ||
                (actor.Binding is ActorBinding.Pending && actor.Origin.SourceKey == Source.Key)) Retire(actor);
        }
        RemoveSource(Source.Provider);
        Sources.Remove(Source.View);
    }

    /// <summary>
    /// Captures the master flag for MasterClientChanged and seeds ConsumedZombies from a loaded
    /// quicksave, which must already be parsed or construction throws.
    /// </summary>
    internal NativeSpawnAdmission(MapRun Run, RunManager NativeRun)
    {
        this.Run = Run;
        this.NativeRun = NativeRun;
        WasMaster = PhotonNetwork.IsMasterClient;
        MapQuicksave.QuicksaveLayout? pending = Peak.Quicksave.ShouldUseSaveData ? Run.Ingress.LoadedQuicksaveLayout : null;
        ConsumedZombies = pending == null ? new HashSet<string>(StringComparer.Ordinal)
            : new(pending.ParsedZombieConsumption ?? throw new InvalidOperationException("The saved zombie marker state was not parsed before run construction."), StringComparer.Ordinal);
    }
    /// <summary>
    /// Requires the RunManager to still exist and report its run started.
    /// </summary>
    internal bool Started => NativeRun && NativeRun.runStarted;
    internal static string ZombieZonePrefix(FeatureOccurrence Occurrence, string ZoneId) => SourcePrefix(Occurrence) + "entity:" + ZoneId + ":";
    /// <summary>
    /// Prefix is the batch index as eight uppercase hex digits, a colon, the last slot's stable ID
    /// and a newline; batch index 26 starts as 0000001A followed by the colon.
    /// </summary>
    private static string SourcePrefix(FeatureOccurrence Occurrence) => Occurrence.BatchIndex.ToString("X8", CultureInfo.InvariantCulture) + ":" +
        Occurrence.Slots[Occurrence.Slots.Count - 1].Source.StableId + "\n";
    /// <summary>
    /// Appends the hooked segment with target index and revision also in X8, matching the fixed
    /// offsets TryParseHookedBody reads when the stable target key is 64 characters.
    /// </summary>
    internal static string HookedSourcePrefix(HookedPropTarget Target, int Revision) => SourcePrefix(Target.Occurrence) + "hooked:" +
        Target.TargetIndex.ToString("X8", CultureInfo.InvariantCulture) + ":" + Target.Contract.StableTargetKey + ":" + Revision.ToString("X8", CultureInfo.InvariantCulture) + ":";
    /// <summary>
    /// Sources inside a live hooked target are keyed relative to that target's root and revision,
    /// others relative to the occurrence container; BodyPrefix sits between prefix and path.
    /// </summary>
    private string SourceKey(Component Source, FeatureOccurrence Occurrence, string BodyPrefix = "")
    {
        if (Run.HookedGeneration.TryGetSourceLifetime(Source.transform, out HookedPropTarget Target, out int Revision))
            return HookedSourcePrefix(Target, Revision) + BodyPrefix + DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(Source, Target.Root);
        return SourcePrefix(Occurrence) + BodyPrefix + DeterministicObjectIdentity.RelativeTypedComponentStructuralPath(Source, Occurrence.Container);
    }
    internal string InteractionSourceKey(Component Source, FeatureOccurrence Occurrence) => SourceKey(Source, Occurrence, "interaction:");
    /// <summary>
    /// Interaction sources use the same seed fold as spawners, starting from the occurrence's
    /// activation seed.
    /// </summary>
    internal static int InteractionSourceSeed(FeatureOccurrence Occurrence, string Key) => SourceSeed(Occurrence.ActivationSeed, Key);
    /// <summary>
    /// True only for a lifetime component on its own source's GameObject whose source is still
    /// enrolled with its owner.
    /// </summary>
    internal static bool IsOwnedSourceLifetime(Component Source) => Source is NativeSourceLifetime { Ownership: { } ownership } && ownership.Source &&
        ownership.Source.gameObject == Source.gameObject && ownership.Owner.Sources.ContainsKey(ownership.Source);
    /// <summary>
    /// Enrolls spawners, condors and spider managers under a hooked target, then checks that the
    /// zombie marker set still fits the room property.
    /// </summary>
    internal void EnrollHookedSources(HookedPropTarget Target)
    {
        foreach (MonoBehaviour source in Target.Root.GetComponentsInChildren<MonoBehaviour>(true))
            if (source is TornadoSpawner or NetworkedObjectSpawner or MushroomZombieSpawner or Condor or SpiderManager) EnrollSource(source, Target.Occurrence);
        RequireZombieCapacity();
    }
    /// <summary>
    /// Drops every source, allowed zombie key and consumed zombie key under the target's prefix for
    /// that revision; the master republishes when consumed keys were removed.
    /// </summary>
    internal void RetireHookedSources(HookedPropTarget Target, int Revision)
    {
        string Prefix = HookedSourcePrefix(Target, Revision);
        foreach (ActorSource source in new List<ActorSource>(ActorSources.Values))
            if (source.Key.StartsWith(Prefix, StringComparison.Ordinal))
            {
                if (source is FixtureSource fixture) RetireFixture(fixture);
                else RemoveSource(source.Component);
            }
        AllowedZombies.RemoveWhere(Key => Key.StartsWith(Prefix, StringComparison.Ordinal));
        if (ConsumedZombies.RemoveWhere(Key => Key.StartsWith(Prefix, StringComparison.Ordinal)) > 0 && PhotonNetwork.IsMasterClient) QueueZombieConsumption();
    }
    /// <summary>
    /// Checks the worst case: all allowed keys plus consumed ones, serialized together, must fit
    /// MaxPayloadSize, otherwise throws.
    /// </summary>
    private void RequireZombieCapacity()
    {
        HashSet<string> allKeys = new(AllowedZombies, StringComparer.Ordinal);
        allKeys.UnionWith(ConsumedZombies);
        string[] keys = new string[allKeys.Count];
        allKeys.CopyTo(keys);
        ZombieValue(keys, "The declared zombie markers exceed the room property capacity.");
    }
    /// <summary>
    /// Value shape published under ZombiePropertyKey and read back by SynchronizeZombieConsumption:
    /// epoch, layout revision, layout seed, keys.
    /// </summary>
    private object[] ZombieValue(string[] Keys, string Failure)
    {
        object[] value = [Run.GenerationEpoch, Run.LayoutRevision, Run.Configuration.Layout.Seed, Keys];
        if (GeneratedRpcDeferral.SerializePhotonValue(value).Length > MaxPayloadSize) throw new InvalidOperationException(Failure);
        return value;
    }
    /// <summary>
    /// Checks a marker key against the live layout; returns false only with AllowObsolete when the
    /// hooked target is retired or the key's revision is older than the current one, and throws on
    /// anything it cannot place.
    /// </summary>
    private bool ZombieSourceCurrent(string Key, bool AllowObsolete)
    {
        // The first eight hex digits name the slot; that slot's occurrence must own the slot and
        // produce the same prefix, otherwise it throws.
        int slot = int.Parse(Key.AsSpan(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        FeatureOccurrence occurrence = Run.Slots[slot].Occurrence;
        if (occurrence.BatchIndex != slot || !Key.StartsWith(SourcePrefix(occurrence), StringComparison.Ordinal))
            throw new InvalidOperationException("A zombie marker source does not belong to the synchronized layout.");
        // The body starts after the first newline, which ends the source prefix.
        string body = Key[(Key.IndexOf('\n') + 1)..];
        if (body.StartsWith("entity:", StringComparison.Ordinal))
        {
            if (!AllowedZombies.Contains(Key)) throw new InvalidOperationException("A zombie marker has no declared Entity Zone source.");
            return true;
        }
        // Plain component-path bodies need no further check here.
        if (!body.StartsWith("hooked:", StringComparison.Ordinal)) return true;
        if (!TryParseHookedBody(body, out int targetIndex, out string targetKey, out int revision, out _) ||
            (uint)targetIndex >= (uint)occurrence.HookedTargets.Length || targetKey != occurrence.HookedTargets[targetIndex].Contract.StableTargetKey)
            throw new InvalidOperationException("A zombie marker has an unknown Hooked target.");
        int? current = Run.HookedGeneration.SourceLifetimeRevision(occurrence.HookedTargets[targetIndex]);
        if (current == null)
        {
            if (AllowObsolete) return false;
            throw new InvalidOperationException("A zombie marker belongs to a retired Hooked target.");
        }
        // Example: with current revision 3, a key at revision 2 returns false when obsolete keys
        // are allowed, while a key at revision 4 always throws.
        if (revision == current) return true;
        if (AllowObsolete && revision < current) return false;
        throw new InvalidOperationException("A zombie marker has an invalid Hooked source revision.");
    }
    /// <summary>
    /// Runs once per instance: declares entity zone zombie keys, validates the loaded consumed keys
    /// strictly, then merges room state and adopts actors that are already present.
    /// </summary>
    internal void BindZombieDeclarations()
    {
        if (ZombieDeclarationsBound) return;
        foreach (MapSlot slot in Run.Slots)
        {
            // An occurrence spanning several slots is declared only from the slot whose index
            // equals its batch index.
            if (slot.Index != slot.Occurrence.BatchIndex) continue;
            foreach (EntityZoneBinding zone in slot.Occurrence.EntityZones) zone.DeclareZombieSources(slot.Occurrence, AllowedZombies);
        }
        RequireZombieCapacity();
        // Loaded keys must be current; an obsolete key throws here instead of being dropped.
        foreach (string key in ConsumedZombies) ZombieSourceCurrent(key, false);
        ZombieDeclarationsBound = true;
        SynchronizeZombieConsumption();
        AdoptExistingOutputs();
    }
    /// <summary>
    /// Enrolls gated components in an occurrence's container and in peak attachments outside that
    /// container; item views whose item is not on the ground are skipped.
    /// </summary>
    internal void EnrollRetained(FeatureOccurrence Occurrence)
    {
        void enroll(Transform root)
        {
            foreach (MonoBehaviour behavior in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (behavior is PhotonView view && view.TryGetComponent(out Item item) && item.itemState != ItemState.Ground) continue;
                if (behavior is PhotonView or TornadoSpawner or NetworkedObjectSpawner or MushroomZombieSpawner or Condor or SpiderManager)
                    EnrollSource(behavior, Occurrence);
            }
        }
        enroll(Occurrence.Container);
        foreach (MapSlot slot in Occurrence.Slots) if (slot.PeakAttachment != null && !TransformOwnership.Contains(Occurrence.Container, slot.PeakAttachment))
                enroll(slot.PeakAttachment);
    }
    /// <summary>
    /// Returns the known occurrence, or enrolls the source into the first unreleased clone slot
    /// whose container holds it; null leaves the source ungated.
    /// </summary>
    private FeatureOccurrence? Bind(Component Source)
    {
        if (Sources.TryGetValue(Source, out FeatureOccurrence existing)) return existing;
        foreach (MapSlot slot in Run.Slots)
        {
            if (!slot.IsClone || slot.Released || !TransformOwnership.Contains(slot.Container, Source.transform)) continue;
            EnrollSource(Source, slot.Occurrence);
            return slot.Occurrence;
        }
        return null;
    }
    /// <summary>
    /// Repeat enrollment with the same occurrence does nothing; a different occurrence throws.
    /// </summary>
    private void EnrollSource(Component Source, FeatureOccurrence Occurrence)
    {
        if (Sources.TryGetValue(Source, out FeatureOccurrence existing))
        {
            if (existing != Occurrence) throw new InvalidOperationException("A native source changed its occurrence owner.");
            return;
        }
        Sources.Add(Source, Occurrence);
        // Non-view sources get a lifetime tracker, and a PhotonView on the same GameObject is
        // gated with them.
        if (Source is not PhotonView)
        {
            Source.gameObject.AddComponent<NativeSourceLifetime>().Ownership = (this, Source);
            if (Source.TryGetComponent(out PhotonView routeView)) Sources.TryAdd(routeView, Occurrence);
        }
        // Only spawners that produce a tumbleweed or an NPC zombie become actor sources; other
        // enrolled components are only gated.
        ActorKind? kind = Source switch
        {
            TornadoSpawner => ActorKind.Tornado,
            NetworkedObjectSpawner { objToSpawn: { } weed } when weed.GetComponent<TumbleWeed>() => ActorKind.Tumbleweed,
            MushroomZombieSpawner { mushroomZombiePrefab: { } zombie } when zombie.isNPCZombie => ActorKind.Zombie,
            _ => null,
        };
        if (kind == null) return;
        JalletixHazardZoneAuthoring? declaredHazard = Source.GetComponentInParent<JalletixHazardZoneAuthoring>();
        Population population;
        // Spawners inside one hazard zone share a population capped at the zone's MaximumAlive;
        // without a zone the cap is int.MaxValue.
        if (declaredHazard != null)
        {
            HazardZoneBinding binding = declaredHazard.Binding;
            if (!HazardPopulations.TryGetValue(binding, out population!))
            {
                population = new(binding.MaximumAlive);
                HazardPopulations.Add(binding, population);
            }
        }
        else population = new(int.MaxValue);
        JalletixEntityZoneAuthoring? declaredZone = Source is MushroomZombieSpawner ? Source.GetComponentInParent<JalletixEntityZoneAuthoring>() : null;
        // Zombie spawners under an entity zone are keyed by the zone ID and their sibling index in
        // X8, the form ValidEntityKey accepts; all others use the structural source key.
        string key = declaredZone ? ZombieZonePrefix(Occurrence, declaredZone.Id) + Source.transform.GetSiblingIndex().ToString("X8", CultureInfo.InvariantCulture)
            : SourceKey(Source, Occurrence);
        ZoneActorSource actorSource = new(Source, Occurrence, key, population);
        ActorSources.Add(Source, actorSource);
        ActorSourcesByKey.Add(key, actorSource);
        if (kind == ActorKind.Zombie)
        {
            // A zombie spawner outside any entity zone allows its own key, while a zone spawner's
            // key must already be declared by BindZombieDeclarations; a consumed key marks the
            // spawner as spawned.
            if (!declaredZone) AllowedZombies.Add(key);
            if (declaredZone && !AllowedZombies.Contains(key)) throw new InvalidOperationException("A generated zombie marker has no declared stable source.");
            if (ConsumedZombies.Contains(key)) ((MushroomZombieSpawner)Source).spawned = true;
        }
    }
    /// <summary>
    /// Writes one record per native actor source of the occurrence, optionally limited to a
    /// subtree, so peers describe the same source set.
    /// </summary>
    internal void WriteSourceNetworkContract(GeneratedNetworkContract.ContractWriter Writer, FeatureOccurrence Occurrence, Transform? NativeSourceRoot = null)
    {
        GeneratedMushroomSnapshot snapshot = new() { Writer = Writer, Occurrence = Occurrence };
        // Poses are written relative to the occurrence container, so they do not depend on where
        // the container sits in the world.
        static void Point(Transform Value, ref GeneratedMushroomSnapshot snapshot)
        {
            snapshot.Writer.WritePose(new Pose(snapshot.Occurrence.Container.InverseTransformPoint(Value.position),
                Quaternion.Inverse(snapshot.Occurrence.Container.rotation) * Value.rotation));
        }
        List<ActorSource> sources = [];
        // Without a subtree root, spawners under the occurrence roots are enrolled first, so
        // spawners not yet bound through their Start patch are included.
        if (NativeSourceRoot == null) foreach (Transform root in snapshot.Occurrence.Roots)
            foreach (MonoBehaviour source in root.GetComponentsInChildren<MonoBehaviour>(true))
                if (source is TornadoSpawner or NetworkedObjectSpawner or MushroomZombieSpawner && Run.HookedGeneration.OwnedByOuter(snapshot.Occurrence.Container, source.transform)) EnrollSource(source, snapshot.Occurrence);
        foreach (ActorSource source in ActorSources.Values)
            if (source.Occurrence == snapshot.Occurrence && source.Kind != ActorKind.FixedRope &&
                (NativeSourceRoot == null ? Run.HookedGeneration.OwnedByOuter(snapshot.Occurrence.Container, source.Component.transform)
                    : TransformOwnership.Contains(NativeSourceRoot, source.Component.transform) && Run.HookedGeneration.OwnedByOuter(NativeSourceRoot, source.Component.transform))) sources.Add(source);
        RequireZombieCapacity();
        // Ordinal key order fixes the record order regardless of dictionary order.
        sources.Sort((Left, Right) => StringComparer.Ordinal.Compare(Left.Key, Right.Key));
        foreach (ActorSource source in sources)
        {
            snapshot.Writer.StartRecord(7, "native-actor-source", source.Key);
            snapshot.Writer.Write((byte)source.Kind);
            Point(source.Component.transform, ref snapshot);
            // Tornado records add the count and relative poses of the children under the spawner's
            // TornadoPoints transform.
            if (source.Component is TornadoSpawner)
            {
                Transform points = source.Component.transform.Find("TornadoPoints");
                snapshot.Writer.Write(points.childCount);
                for (int index = 0; index < points.childCount; index++) Point(points.GetChild(index), ref snapshot);
            }
        }
    }
    /// <summary>
    /// Native actor views defer to OutputReady; other components are gated by their enrolled
    /// occurrence, and anything unenrolled or outside a run is ready.
    /// </summary>
    internal static bool Ready(Component Source)
    {
        if (Source is PhotonView view && NativeActors.TryGetValue(view, out ActorEnvelope? actor)) return OutputReady(actor);
        NativeSpawnAdmission? owner = Map.CurrentRun?.NativeSpawns;
        return owner is not { Sources: { } sources } || !sources.TryGetValue(Source, out FeatureOccurrence occurrence) || owner.Ready(occurrence);
    }
    /// <summary>
    /// Spawners are ready only for the occurrence of the ready current slot, and only while this
    /// run is current, active and started.
    /// </summary>
    internal bool Ready(FeatureOccurrence Occurrence) => ReferenceEquals(ReadyCurrentOccurrence(), Occurrence);
    private FeatureOccurrence? ReadyCurrentOccurrence()
        => Map.CurrentRun == Run && Run.Active && Started ? Run.ReadyCurrentSlot?.Occurrence : null;
    /// <summary>
    /// An output is ready only when bound, still the current entry in Outputs of an active, started
    /// run, and its source occurrence is ready.
    /// </summary>
    private static bool OutputReady(ActorEnvelope Actor)
    {
        if (Actor.Binding is not ActorBinding.Bound { Source.Occurrence: { } occurrence }) return false;
        MapRun? run = Map.CurrentRun;
        return run is { Active: true } && run.NativeSpawns.Started && run.NativeSpawns.Outputs.TryGetValue(Actor.View, out ActorEnvelope? current) &&
            ReferenceEquals(current, Actor) && run.IsOccurrenceReady(occurrence);
    }
    /// <summary>
    /// Runs once: adopts native actors already among Photon's views, matching root views only.
    /// </summary>
    private void AdoptExistingOutputs()
    {
        if (ExistingOutputsAdopted) return;
        ExistingOutputsAdopted = true;
        foreach (PhotonView view in PhotonNetwork.PhotonViewCollection)
            if (NativeActors.TryGetValue(view, out ActorEnvelope? actor) && ReferenceEquals(actor.View, view)) Adopt(actor);
    }
    /// <summary>
    /// Throws when the origin names another epoch, revision or seed, or a slot outside the layout;
    /// an already adopted view throws from Dictionary.Add.
    /// </summary>
    private void Adopt(ActorEnvelope Actor)
    {
        ActorOrigin origin = Actor.Origin;
        if (origin.Epoch != Run.GenerationEpoch || origin.Revision != Run.LayoutRevision || origin.Seed != Run.Configuration.Layout.Seed ||
            (uint)origin.BatchIndex >= (uint)Run.Slots.Length || Run.Slots[origin.BatchIndex].Occurrence.BatchIndex != origin.BatchIndex)
            throw new InvalidOperationException("A native actor has invalid map-run provenance.");
        Outputs.Add(Actor.View, Actor);
        // An actor for a slot whose features are not ready triggers lazy generation of that slot
        // before binding is tried.
        if (!Run.Slots[origin.BatchIndex].FeaturesReady && Run.Active) LazySlotGenerator.GenerateLazySlot(origin.BatchIndex);
        BindPendingOutputs();
    }
    /// <summary>
    /// Binds each pending output whose source is known and ready, then thaws its bodies and replays
    /// its queued RPCs; outputs with a missing or unready source stay pending for a later call.
    /// </summary>
    internal void BindPendingOutputs()
    {
        foreach (ActorEnvelope actor in new List<ActorEnvelope>(Outputs.Values))
        {
            if (!actor.View) continue;
            if (actor.Binding is not ActorBinding.Pending pending ||
                !ActorSourcesByKey.TryGetValue(actor.Origin.SourceKey, out ActorSource source) || !Run.IsOccurrenceReady(source.Occurrence)) continue;
            // The origin's kind and batch index must match the source found by its key, otherwise
            // throws.
            if (source.Kind != actor.Origin.Kind || source.Occurrence.BatchIndex != actor.Origin.BatchIndex)
                throw new InvalidOperationException("A native actor changed its declared source kind or occurrence.");
            if (source is FixtureSource fixture)
            {
                if (fixture.Retired) { Retire(actor); continue; }
                if (fixture.View.ViewID != actor.Origin.SourceViewId || !ViewBatchSynchronization.GeneratedBatchOriginReady(fixture.View, false))
                    throw new InvalidOperationException("A hanging rope anchor does not match its completed network binding.");
                // Queued rope attachment RPCs must carry exactly an optional anchor view and a
                // length equal to the fixture's segment length; the anchor argument is then
                // replaced by the local anchor view.
                foreach ((Hashtable data, _) in pending.Calls)
                    if (DeferredMapNetworkOperations.RpcMethod(data) == nameof(RopeAnchorWithRope.AttachToAnchor_Rpc))
                    {
                        if (data[(byte)4] is not object?[] { Length: 2 } arguments ||
                            arguments[0] is not (null or PhotonView) || arguments[1] is not float length ||
                            !ManifestEncoding.CanEncode(length) || length != fixture.Provider.ropeSegmentLength)
                            throw new InvalidOperationException("A hanging rope attachment has an invalid native RPC shape.");
                        if (arguments[0] is PhotonView anchor && anchor != fixture.View)
                            throw new InvalidOperationException("A hanging rope attachment changed its declared anchor.");
                        arguments[0] = fixture.View;
                    }
                fixture.BindPeer(actor.View.gameObject);
            }
            else if (source.Component is TornadoSpawner tornado)
            {
                PhotonView viewComponent = tornado.GetComponent<PhotonView>();
                if (viewComponent.ViewID != actor.Origin.SourceViewId || !ViewBatchSynchronization.GeneratedBatchOriginReady(viewComponent, false))
                    throw new InvalidOperationException("A Tornado source does not match its completed network binding.");
                // Initializes the tornado directly with the verified spawner view;
                // TornadoInitPatch lets the game's init run only while targetParent is unset.
                actor.View.GetComponent<Tornado>().RPCA_InitTornado(viewComponent.ViewID);
            }
            else if (source.Component is MushroomZombieSpawner mushroom)
            {
                // Links spawner and zombie both ways and marks the key consumed, so a peer that
                // binds a zombie also records its marker.
                MushroomZombie zombie = actor.View.GetComponent<MushroomZombie>();
                mushroom.spawned = true;
                mushroom.spawnedZombie = zombie;
                zombie.spawner = mushroom;
                ConsumedZombies.Add(source.Key);
            }
            actor.Binding = new ActorBinding.Bound(source);
            source.Population.Actors.Add(actor.View);
            // From here on, the actor's body views are gated by the source occurrence.
            foreach (PhotonView bodyView in actor.View.GetComponentsInChildren<PhotonView>(true)) Sources[bodyView] = source.Occurrence;
            foreach (DormantBody body in pending.Bodies) body.Restore();
            // The envelope is already Bound, so the ExecuteRpc patch lets these replayed calls
            // through.
            foreach ((Hashtable data, Player sender) in pending.Calls) PhotonNetwork.ExecuteRpc(data, sender);
        }
    }
    /// <summary>
    /// Source view ID is the anchor for fixtures, the spawner view for tornadoes and 0 otherwise,
    /// the rule ParseOrigin enforces.
    /// </summary>
    private ActorOrigin Origin(ActorSource Source)
        => new(Run.GenerationEpoch, Run.LayoutRevision, Run.Configuration.Layout.Seed, Source.Occurrence.BatchIndex, Source.Key, Source.Kind,
            Source is FixtureSource fixture ? fixture.View.ViewID : Source.Component is TornadoSpawner tornado ? tornado.GetComponent<PhotonView>().ViewID : 0);
    /// <summary>
    /// Example: a hazard zone with MaximumAlive 2 and two live tornadoes refuses a third until one
    /// leaves its population.
    /// </summary>
    private bool Admit(ActorSource Source) => PhotonNetwork.IsMasterClient && Ready(Source.Occurrence) && Source.Population.Actors.Count < Source.Population.Capacity;
    /// <summary>
    /// Always false for an enrolled spawner, so the native spawn is skipped; only an admitted
    /// master instantiates and sends the init RPC to all.
    /// </summary>
    private bool SpawnTornado(TornadoSpawner Source)
    {
        if (!ActorSources.TryGetValue(Source, out ActorSource info)) return true;
        if (Admit(info))
        {
            GameObject tornado = PhotonNetwork.Instantiate("Tornado", Source.GetSpawnPos(), Quaternion.identity, 0, Origin(info).Encode());
            tornado.GetComponent<PhotonView>().RPC("RPCA_InitTornado", RpcTarget.All, Source.GetComponent<PhotonView>().ViewID);
        }
        return false;
    }
    private bool SpawnTumbleweed(NetworkedObjectSpawner Source)
    {
        if (!ActorSources.TryGetValue(Source, out ActorSource info)) return true;
        if (Admit(info)) PhotonNetwork.Instantiate(Source.objToSpawn.name, Source.transform.position + Source.spawnOffset, Source.transform.rotation, 0, Origin(info).Encode());
        return false;
    }
    /// <summary>
    /// Two-phase spawn: the first admitted call records the pending spawner, marks its key consumed
    /// and publishes; the zombie is created once ZombiePublicationValue is clear. Offline or
    /// outside a room nothing is stored, so the zombie is created in the same call.
    /// </summary>
    private bool SpawnZombie(MushroomZombieSpawner Source)
    {
        // While another spawner is pending, every spawner is refused.
        if (PendingZombie != null && !ReferenceEquals(PendingZombie, Source)) return false;
        if (!ActorSources.TryGetValue(Source, out ActorSource info)) return true;
        if (PendingZombie == null)
        {
            // Non-masters, unready occurrences and already consumed keys never start the first
            // phase.
            if (!PhotonNetwork.IsMasterClient || !this.Ready(info.Occurrence) || ConsumedZombies.Contains(info.Key)) return false;
            PendingZombie = Source;
            ConsumedZombies.Add(info.Key);
            QueueZombieConsumption();
        }
        else if (!CanCompleteZombie(info.Occurrence)) return false;
        // Still waiting for the echo; MushroomZombieReadyPatch reports the pending spawner ready
        // again only after the value clears.
        if (ZombiePublicationValue != null) return false;
        PendingZombie = null;
        Source.spawned = true;
        GameObject zombieObject = PhotonNetwork.Instantiate(Source.mushroomZombiePrefab.gameObject.name, Source.transform.position, Source.transform.rotation,
            0, Origin(info).Encode());
        MushroomZombie zombie = zombieObject.GetComponent<MushroomZombie>();
        Source.spawnedZombie = zombie;
        zombie.spawner = Source;
        return false;
    }
    /// <summary>
    /// Requires no outstanding publication, plus a current, active, started run in which this
    /// client is master and the occurrence is ready.
    /// </summary>
    private bool CanCompleteZombie(FeatureOccurrence Occurrence) => ZombiePublicationValue == null && Map.CurrentRun == Run && Run.Active && Started &&
        PhotonNetwork.IsMasterClient && Run.IsOccurrenceReady(Occurrence);
    /// <summary>
    /// Ordinal sorting yields the strictly ascending list SynchronizeZombieConsumption demands.
    /// </summary>
    internal string[] CaptureConsumedZombieSources()
    {
        string[] keys = new string[ConsumedZombies.Count];
        ConsumedZombies.CopyTo(keys);
        Array.Sort(keys, StringComparer.Ordinal);
        return keys;
    }
    /// <summary>
    /// The capacity check runs even offline; the value is kept and published only inside a room.
    /// </summary>
    private void QueueZombieConsumption()
    {
        object[] value = ZombieValue(CaptureConsumedZombieSources(), "The consumed zombie markers exceed the room property capacity.");
        if (PhotonNetwork.OfflineMode || PhotonNetwork.CurrentRoom == null) return;
        ZombiePublicationValue = value;
        AdvanceNetworkPublications();
    }
    /// <summary>
    /// Retries queued fixture spawns, then advances the zombie publication; losing the room or
    /// mastership abandons it and clears the pending spawner.
    /// </summary>
    internal void AdvanceNetworkPublications()
    {
        if (FixtureRequests.Count > 0)
            foreach (FixtureSource request in new List<FixtureSource>(FixtureRequests)) SpawnFixture(request);
        if (ZombiePublicationValue == null) return;
        Room? room = PhotonNetwork.CurrentRoom;
        if (room == null || !PhotonNetwork.IsMasterClient)
        {
            ZombiePublicationValue = null;
            ZombiePublication.Reset();
            PendingZombie = null;
            return;
        }
        // AwaitEcho returning true completes the publication; a recorded failure throws, otherwise
        // the value stays pending for the next call.
        if (ZombiePublication.AwaitEcho(room, ZombiePropertyKey, ZombiePublicationValue, "The consumed zombie markers could not be published.")) ZombiePublicationValue = null;
        else if (ZombiePublication.Failure is { } failure) throw new InvalidOperationException(failure);
    }
    /// <summary>
    /// Merges consumed keys from the room property when it matches this epoch and revision, ignores
    /// other epochs, accepts a missing or empty value and throws on any other shape.
    /// </summary>
    private void SynchronizeZombieConsumption()
    {
        Room? room = PhotonNetwork.CurrentRoom;
        if (room == null) return;
        object? value = room.CustomProperties[ZombiePropertyKey];
        if (value is object?[] { Length: 4 } arguments && arguments[0] is string epoch && arguments[1] is int revision && arguments[2] is int seed && arguments[3] is string[] keys)
        {
            if (epoch == Run.GenerationEpoch && revision == Run.LayoutRevision)
            {
                if (seed != Run.Configuration.Layout.Seed) throw new InvalidOperationException("The zombie marker state has invalid run provenance.");
                // Both the key count and the serialized size must stay within MaxPayloadSize.
                if (keys.Length > MaxPayloadSize || GeneratedRpcDeferral.SerializePhotonValue(arguments).Length > MaxPayloadSize) throw new InvalidOperationException("The zombie marker state exceeds the room property capacity.");
                string? previous = null;
                List<string> stale = [];
                foreach (string key in keys)
                {
                    // Keys must be well formed and strictly ascending, so duplicates or unsorted
                    // lists throw.
                    if (!ValidZombieSourceKey(key, Run.Slots.Length) || previous != null && StringComparer.Ordinal.Compare(previous, key) >= 0)
                        throw new InvalidOperationException("The zombie marker state has an unknown or noncanonical source.");
                    // Keys of retired or older hooked revisions return false and stay out of the
                    // merge.
                    if (ZombieSourceCurrent(key, true)) stale.Add(key);
                    previous = key;
                }
                ConsumedZombies.UnionWith(stale);
            }
        }
        else if (value is not null and not object?[] { Length: 0 })
            throw new InvalidOperationException("The zombie marker room state has an unsupported shape.");
        // Every spawner whose key is consumed is marked spawned, except the pending one, whose
        // second phase still has to run.
        foreach (KeyValuePair<Component, ActorSource> source in ActorSources)
            if (source.Key is MushroomZombieSpawner spawner && ConsumedZombies.Contains(source.Value.Key) && !ReferenceEquals(PendingZombie, spawner))
                spawner.spawned = true;
        // The master republishes so the room holds the merged set.
        if (PhotonNetwork.IsMasterClient) QueueZombieConsumption();
    }
    /// <summary>
    /// Only changes to the zombie marker property trigger a resync.
    /// </summary>
    internal void RoomPropertiesUpdated(Hashtable Changed) { if (Changed.ContainsKey(ZombiePropertyKey)) SynchronizeZombieConsumption(); }
    /// <summary>
    /// On a mastership change in either direction, drops any pending zombie and publication,
    /// resyncs and rebinds; a client that lost mastership clears fixture requests, a new master
    /// queues every live fixture and resets spawn timers.
    /// </summary>
    internal void MasterClientChanged()
    {
        bool master = PhotonNetwork.IsMasterClient;
        if (master == WasMaster) return;
        WasMaster = master;
        PendingZombie = null;
        ZombiePublication.Reset();
        ZombiePublicationValue = null;
        SynchronizeZombieConsumption();
        BindPendingOutputs();
        if (!master) { FixtureRequests.Clear(); return; }
        foreach (ActorSource source in ActorSources.Values)
            if (source is FixtureSource fixture && !fixture.Retired) FixtureRequests.Add(fixture);
        // Each source is reseeded from its key before its timer is set, and the caller's random
        // state is restored afterward even on failure.
        UnityEngine.Random.State state = UnityEngine.Random.state;
        try
        {
            foreach (ActorSource source in ActorSources.Values)
            {
                UnityEngine.Random.InitState(SourceSeed(source));
                if (source.Component is TornadoSpawner tornado) tornado.untilNext = UnityEngine.Random.Range(tornado.minSpawnTime, tornado.maxSpawnTime);
                else if (source.Component is NetworkedObjectSpawner weed) weed.SetCounter();
            }
        }
        finally { UnityEngine.Random.state = state; }
    }
    /// <summary>
    /// Zombie keys accept an entity, hooked or plain component-path body after a valid source
    /// prefix.
    /// </summary>
    internal static bool ValidZombieSourceKey(string Key, int SlotCount)
    {
        if (!ValidSourceKey(Key, SlotCount, out _, out string body)) return false;
        if (body.StartsWith("entity:", StringComparison.Ordinal)) return ValidEntityKey(body);
        if (body.StartsWith("hooked:", StringComparison.Ordinal))
            return TryParseHookedBody(body, out _, out _, out _, out string tail) && ValidComponentPath(tail);
        return ValidComponentPath(body);
    }
    /// <summary>
    /// Layout: eight uppercase hex slot digits, a colon, a nonempty segment ID up to the first
    /// newline from index 9, and a nonempty body; the minimum length 12 is 8 + 1 + 1 + 1 + 1.
    /// </summary>
    private static bool ValidSourceKey(string Key, int SlotCount, out int Slot, out string Body)
    {
        Slot = -1;
        Body = string.Empty;
        if (Key is not { Length: >= 12 and <= 32767 } || Key[8] != ':' || !UpperHex(Key.AsSpan(0, 8), 8) ||
            !int.TryParse(Key.AsSpan(0, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Slot) || (uint)Slot >= (uint)SlotCount) return false;
        int line = Key.IndexOf('\n', 9);
        // The trailing comparison is always true; it only hands the body out.
        return line > 9 && line != Key.Length - 1 && SegmentId.TryParse(Key[9..line], out _) && (Body = Key[(line + 1)..]).Length >= 0;
    }
    /// <summary>
    /// Body is entity:, a nonempty local ID, a colon and eight uppercase hex digits; split &gt; 7
    /// rules out an empty ID.
    /// </summary>
    private static bool ValidEntityKey(string Body)
    {
        int split = Body.LastIndexOf(':');
        return split > 7 && JalletixAuthoringValueContract.IsLocalId(Body[7..split]) && UpperHex(Body.AsSpan(split + 1));
    }
    /// <summary>
    /// Body is fixture:, a nonempty local ID and a colon before a component path; the last colon
    /// works as the split because component paths contain none.
    /// </summary>
    private static bool ValidFixtureKey(string Body)
    {
        if (!Body.StartsWith("fixture:", StringComparison.Ordinal)) return false;
        int split = Body.LastIndexOf(':');
        return split > 8 && JalletixAuthoringValueContract.IsLocalId(Body[8..split]) && ValidComponentPath(Body[(split + 1)..]);
    }
    /// <summary>
    /// Fixed layout: hooked: at 0-6, target index hex 7-14, colon 15, 64 hex key 16-79, colon 80,
    /// revision hex 81-88, colon 89, tail from 90. The minimum length 99 leaves exactly the nine
    /// characters of the shortest component path.
    /// </summary>
    private static bool TryParseHookedBody(string Body, out int TargetIndex, out string TargetKey, out int Revision, out string Tail)
    {
        TargetIndex = -1;
        TargetKey = Tail = string.Empty;
        Revision = 0;
        // Once parsed, the target index must be non-negative and the revision positive.
        if (Body.Length < 99 || !Body.StartsWith("hooked:", StringComparison.Ordinal) || Body[15] != ':' || Body[80] != ':' || Body[89] != ':' ||
            !UpperHex(Body.AsSpan(7, 8), 8) || !UpperHex(Body.AsSpan(16, 64), 64) || !UpperHex(Body.AsSpan(81, 8), 8) ||
            !int.TryParse(Body.AsSpan(7, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out TargetIndex) || TargetIndex < 0 ||
            !int.TryParse(Body.AsSpan(81, 8), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out Revision) || Revision <= 0) return false;
        TargetKey = Body[16..80];
        Tail = Body[90..];
        return true;
    }
    /// <summary>
    /// Zero or more eight-hex segments, each followed by a slash, ending in # and eight hex digits;
    /// for 0000000A/#00000003 (length 18) one segment is checked at offset 0, then the
    /// nine-character tail at offset 9.
    /// </summary>
    private static bool ValidComponentPath(string Body)
    {
        int offset = 0;
        for (; Body.Length - offset > 9; offset += 9)
            if (!UpperHex(Body.AsSpan(offset, 8), 8) || Body[offset + 8] != '/') return false;
        return Body.Length - offset == 9 && Body[offset] == '#' && UpperHex(Body.AsSpan(offset + 1));
    }
    /// <summary>
    /// Accepts only uppercase hex, matching the X8 formatting used when keys are built.
    /// </summary>
    private static bool UpperHex(ReadOnlySpan<char> Value, int Length = 8)
    {
        if (Value.Length != Length) return false;
        foreach (char value in Value) if (value is not (>= '0' and <= '9') and not (>= 'A' and <= 'F')) return false;
        return true;
    }
    /// <summary>
    /// Retires native outputs whose source lies under Root, resolving pending ones by key or, when
    /// the key is unknown, by their slot's occurrence; then ends condor and zombie-spawner outputs
    /// under Root.
    /// </summary>
    internal void RetireOutputs(GameObject Root)
    {
        List<ActorEnvelope> local = [];
        foreach (ActorEnvelope actor in Outputs.Values)
        {
            ActorSource? source = (actor.Binding as ActorBinding.Bound)?.Source;
            // A pending envelope has no bound source, so its key is tried.
            if (source == null && actor.Binding is ActorBinding.Pending) ActorSourcesByKey.TryGetValue(actor.Origin.SourceKey, out source);
            if (source != null) { if (TransformOwnership.Contains(Root.transform, source.Component.transform) && Run.HookedGeneration.OwnedByOuter(Root.transform, source.Component.transform)) local.Add(actor); }
            else if (actor.Binding is ActorBinding.Pending && (uint)actor.Origin.BatchIndex < (uint)Run.Slots.Length)
            {
                // A pending actor with no known source counts as local if its occurrence container
                // is under Root or any of its slots is released.
                FeatureOccurrence occurrence = Run.Slots[actor.Origin.BatchIndex].Occurrence;
                if (TransformOwnership.Contains(Root.transform, occurrence.Container)) local.Add(actor);
                else foreach (MapSlot slot in occurrence.Slots) if (slot.Released) { local.Add(actor); break; }
            }
        }
        foreach (ActorEnvelope actor in local) Retire(actor);
        // Matching routes are collected into a list first and retired afterwards, so Sources is
        // not enumerated during retirement.
        List<Component>? localRoutes = null;
        foreach (Component source in Sources.Keys)
            if (source is Condor or MushroomZombieSpawner && source && TransformOwnership.Contains(Root.transform, source.transform) && Run.HookedGeneration.OwnedByOuter(Root.transform, source.transform)) (localRoutes ??= []).Add(source);
        if (localRoutes != null) foreach (Component source in localRoutes) if (source) RetireOutput(source);
    }
    /// <summary>
    /// Idempotent: the envelope becomes Retired and leaves its population before any destruction is
    /// attempted.
    /// </summary>
    private void Retire(ActorEnvelope Actor)
    {
        if (Actor.Binding is ActorBinding.Retired) return;
        ActorSource? source = (Actor.Binding as ActorBinding.Bound)?.Source;
        if (source == null) ActorSourcesByKey.TryGetValue(Actor.Origin.SourceKey, out source);
        source?.Population.Actors.Remove(Actor.View);
        Actor.Binding = ActorBinding.Retired.Instance;
        // Nothing more to do for a view that no longer exists.
        if (!Actor.View) return;
        Exception? releaseFailure = null;
        if (source is FixtureSource fixture)
        {
            // A fixture release failure is held so that the network destruction still runs.
            try { fixture.ReleaseLocal(Actor.View.gameObject); } catch (Exception exception) { releaseFailure = exception; }
        }
        try
        {
            // The owner destroys over the network; other clients only deactivate their copy.
            if (Actor.View.IsMine && !Actor.View.removedFromLocalViewList) PhotonNetwork.Destroy(Actor.View.gameObject);
            else Actor.View.gameObject.SetActive(false);
        }
        catch (Exception destroyFailure) when (releaseFailure != null)
        {
            throw new AggregateException("Native fixture release and network destruction both failed.", releaseFailure, destroyFailure);
        }
        // A lone release failure is rethrown after destruction; a lone destruction failure escapes
        // the filtered catch unchanged, and both together become one AggregateException.
        if (releaseFailure != null) ExceptionPropagation.Throw(releaseFailure);
    }
    /// <summary>
    /// Ends outputs that have no envelope: a condor carrying its target gives up, and an owned
    /// spawned zombie is destroyed after the spawner forgets it.
    /// </summary>
    private static void RetireOutput(Component Source)
    {
        if (Source is Condor { _targetChar: { } target } condor && target && target.data.carrierCondor == condor) condor.GiveUp();
        if (Source is MushroomZombieSpawner { spawnedZombie: { } zombieView } mushroom && zombieView && !zombieView.view.removedFromLocalViewList && zombieView.view.IsMine)
        {
            mushroom.spawnedZombie = null;
            PhotonNetwork.Destroy(zombieView.gameObject);
        }
    }
    /// <summary>
    /// Drops the source from both maps, marks a fixture retired, retires outputs bound to the
    /// source or pending under its key, and clears it as the pending zombie.
    /// </summary>
    private void RemoveSource(Component Source)
    {
        Sources.Remove(Source);
        if (ActorSources.Remove(Source, out ActorSource info))
        {
            ActorSourcesByKey.Remove(info.Key);
            if (info is FixtureSource fixture) { fixture.Retired = true; FixtureRequests.Remove(fixture); }
            foreach (ActorEnvelope actor in new List<ActorEnvelope>(Outputs.Values))
            {
                if ((actor.Binding is ActorBinding.Bound { Source: var owner } && owner == info) ||
                    (actor.Binding is ActorBinding.Pending && actor.Origin.SourceKey == info.Key)) Retire(actor);
            }
        }
        if (PendingZombie == Source) PendingZombie = null;
    }
    /// <summary>
    /// Retires every output first, then resets all maps, marker sets and publication state.
    /// </summary>
    internal void Clear()
    {
        List<ActorEnvelope> actors = new(Outputs.Values);
        foreach (ActorEnvelope actor in actors) Retire(actor);
        Sources.Clear();
        ActorSources.Clear();
        ActorSourcesByKey.Clear();
        HazardPopulations.Clear();
        Outputs.Clear();
        ConsumedZombies.Clear();
        AllowedZombies.Clear();
        PendingZombie = null;
        FixtureRequests.Clear();
        ZombiePublicationValue = null;
        ZombiePublication.Reset();
    }
    /// <summary>
    /// Returns null for data without the protocol marker, and throws for tagged data whose shape,
    /// key, kind, view ID rule, prefab name, size or run provenance is wrong.
    /// </summary>
    private static ActorOrigin? ParseOrigin(InstantiateParameters Parameters)
    {
        object[]? data = Parameters.data;
        if (data is not { Length: > 0 } || data[0] is not string protocol || protocol != ActorProtocol) return null;
        // Tornado and fixture origins need a positive source view ID, all other kinds exactly 0;
        // the prefab name must match the kind.
        bool invalid = data.Length != 8 || data[1] is not (string epoch and not "" and { Length: <= 32767 }) || data[2] is not int revision || revision == 0 ||
            data[3] is not int seed || data[4] is not int batchIndex || batchIndex < 0 ||
            data[5] is not string sourceKey || !ValidSourceKey(sourceKey, 254, out int keyBatch, out string body) || keyBatch != batchIndex ||
            data[6] is not byte rawKind || rawKind > 3 || !ValidActorBody(body, (ActorKind)rawKind) || data[7] is not int viewId ||
            (rawKind == (byte)ActorKind.Tornado || (ActorKind)rawKind == ActorKind.FixedRope) && viewId <= 0 ||
            (rawKind != (byte)ActorKind.Tornado && (ActorKind)rawKind != ActorKind.FixedRope) && viewId != 0
            || Parameters.prefabName != ((ActorKind)rawKind switch
            {
                ActorKind.Tornado => "Tornado",
                ActorKind.Tumbleweed => "tumbleweed",
                ActorKind.Zombie => "MushroomZombie",
                ActorKind.FixedRope => "RopeDynamic",
                _ => throw new InvalidOperationException(),
            });
        if (invalid) throw new InvalidOperationException("A native actor creation has invalid source metadata.");
        if (GeneratedRpcDeferral.SerializePhotonValue(data).Length > MaxPayloadSize)
            throw new InvalidOperationException("A native actor creation exceeds the source metadata capacity.");
        // Provenance is compared here only once a layout is published; Adopt checks it again in
        // every case.
        MapRun? run = Map.CurrentRun;
        int slot = (int)data[4];
        if (run != null && run.HasPublishedLayout && (data[1] as string != run.GenerationEpoch || data[2] as int? != run.LayoutRevision ||
            data[3] as int? != run.Configuration.Layout.Seed || (uint)slot >= (uint)run.Slots.Length || run.Slots[slot].Occurrence.BatchIndex != slot))
            throw new InvalidOperationException("A native actor creation has invalid map-run provenance.");
        return new((string)data[1], (int)data[2], (int)data[3], (int)data[4], (string)data[5], (ActorKind)(byte)data[6], (int)data[7]);
    }
    /// <summary>
    /// Hooked bodies are validated on their tail; fixtures need a fixture body, zombies may use an
    /// entity body, and everything else needs a component path.
    /// </summary>
    private static bool ValidActorBody(string Body, ActorKind Kind)
    {
        if (Body.StartsWith("hooked:", StringComparison.Ordinal))
        {
            if (!TryParseHookedBody(Body, out _, out _, out _, out string tail)) return false;
            Body = tail;
        }
        return Kind == ActorKind.FixedRope ? ValidFixtureKey(Body) : Kind == ActorKind.Zombie && Body.StartsWith("entity:", StringComparison.Ordinal) ? ValidEntityKey(Body) : ValidComponentPath(Body);
    }
    /// <summary>
    /// Returns true when the RPC is consumed here: dropped for a retired actor or queued for a
    /// pending one; non-native views, bound actors and tornado sync RPCs run normally.
    /// </summary>
    private static bool DeferActorRpc(Hashtable Data, Player Sender)
    {
        if (Data[(byte)0] is not int viewId) return false;
        PhotonView? view = PhotonNetwork.GetPhotonView(viewId);
        if (view == null || !NativeActors.TryGetValue(view, out ActorEnvelope? actor)) return false;
        if (actor.Binding is ActorBinding.Retired) return true;
        if (actor.Binding is not ActorBinding.Pending pending) return false;
        // Tornado sync RPCs are let through even while the tornado is pending.
        if (actor.Origin.Kind == ActorKind.Tornado && DeferredMapNetworkOperations.RpcMethod(Data) == nameof(Tornado.RPCA_SyncTornado)) return false;
        Hashtable snapshot = new(Data.Count);
        // The queue stores a new hashtable built entry by entry, not the caller's.
        foreach (System.Collections.DictionaryEntry entry in Data) snapshot.Add(entry.Key, PhotonPropertyProtocol.Snapshot(entry.Value));
        int byteLength = GeneratedRpcDeferral.SerializePhotonValue(snapshot).Length;
        // Example: with 32000 bytes queued, an 800-byte call exceeds the remaining 767 and throws;
        // the total in the message is summed as long.
        if (byteLength > MaxPayloadSize - pending.CallBytes)
            throw new InvalidOperationException($"Pending {actor.Origin.Kind} RPC '{DeferredMapNetworkOperations.RpcMethod(Data)}' exceeds the {MaxPayloadSize}-byte queue limit ({pending.CallBytes + (long)byteLength} bytes).");
        pending.CallBytes += byteLength;
        pending.Calls.Add((snapshot, Sender));
        return true;
    }
    private static int SourceSeed(ActorSource Source) => SourceSeed(Source.Occurrence.ActivationSeed, Source.Key);
    /// <summary>
    /// Folds each character into the seed by xor then multiply, wrapping on overflow; seed 0 with
    /// key A gives 65 × 16777619 = 1090545235.
    /// </summary>
    private static int SourceSeed(int Seed, string Key)
    { foreach (char value in Key) unchecked { Seed = (Seed ^ value) * 16777619; } return Seed; }
    /// <summary>
    /// Binds the spawner first, so a Start before enrollment still gets its seed; returns the
    /// previous random state, or null for unenrolled or non-actor sources.
    /// </summary>
    private static UnityEngine.Random.State? BeginSeededStart(Component Source)
    {
        NativeSpawnAdmission? owner = Map.CurrentRun?.NativeSpawns;
        if (owner?.Bind(Source) == null || !owner.ActorSources.TryGetValue(Source, out ActorSource? actor)) return null;
        UnityEngine.Random.State state = UnityEngine.Random.state;
        UnityEngine.Random.InitState(SourceSeed(actor));
        return state;
    }
    /// <summary>
    /// Restores the saved state if one was taken and returns the original exception, so Harmony
    /// rethrows it unchanged.
    /// </summary>
    private static Exception? EndSeededStart(UnityEngine.Random.State? State, Exception? Failure)
    {
        if (State is { } state) UnityEngine.Random.state = state;
        return Failure;
    }
}
