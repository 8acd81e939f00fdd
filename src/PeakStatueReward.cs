/*
 * Builds one hidden copy of a native respawn chest for each Peak bridge slot and uses it as the
 * reward behind that slot's scout statue. Configure makes the copies once from a native source
 * fixture. Publish prepares their spawn trackers and gives each reward a room-item operation, and
 * holding that operation is what counts as published. An interaction becomes a deferred network
 * request, and the master checks the requesting player before publishing the opening. When the
 * chosen state arrives, the master revives players or spawns, adopts or restores a single tagged
 * item, tracks it, and destroys the statue's gem once honor allows.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Peak;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace JALLETIX.Library
{
    [HarmonyPatch]
    internal sealed partial class PeakStatueRewardRuntime
    {
        private readonly MapRun Owner;
        /// <summary>
        /// Indexed by slot index, with null for slots that have no bridge target or were retired.
        /// An empty array is what Unconfigured reports.
        /// </summary>
        private PeakStatueReward[] Rewards = Array.Empty<PeakStatueReward>();

        internal PeakStatueRewardRuntime(MapRun Owner)
        {
            this.Owner = Owner ?? throw new ArgumentNullException(nameof(Owner));
        }

        internal bool Unconfigured => Rewards.Length == 0;
        internal bool HasFixture(int Index) => Index >= 0 && Index < Rewards.Length && Rewards[Index] != null;

        /// <summary>
        /// Sizes the array to the slot count and trusts each Slot.Index to fall inside it. Without
        /// a source fixture, any slot with a bridge target is an error.
        /// </summary>
        internal void Configure(PreparedMap Prepared, NativePeakCampfireSource Source)
        {
            if(Rewards.Length != 0) throw new InvalidOperationException("A map run configured its Peak statue rewards more than once.");
            Rewards = new PeakStatueReward[Prepared.Slots.Length];
            if(Source == null)
            {
                foreach(var Slot in Prepared.Slots) if(Slot.BridgeTarget != null) throw new InvalidOperationException("A configured Peak bridge has no native reward source fixture.");
                return;
            }
            foreach(var Slot in Prepared.Slots)
            {
                if(Slot.BridgeTarget is not MapSlot.PeakBridgeTarget Target) continue;
                var Created = NativeFixtures.InstantiateInactivePrototype(Source.RespawnRoot.gameObject, Target.Root, Prepared.CreatedObjects);
                Created.name = $"JALLETIX_PeakStatueReward_{Slot.Index:D3}";
                Created.transform.SetPositionAndRotation(Target.Statue.transform.position, Target.Statue.transform.rotation);
                PhotonCloneIdentity.Reset(Created);
                // The chest's spawn spots are replaced by the statue's gem spot alone, so the
                // native spawner drops items where the gem sits.
                var Chest = Source.ResolveChest(Created.transform);
                Chest.spawnSpots.Clear();
                Chest.spawnSpots.Add(Target.GemSpot);
                Chest.SegmentNumber = Slot.NavigationRole;
                // The copy is made invisible and non-interactive, because players interact with
                // the statue rather than with this chest.
                if(Chest.skeleton) Chest.skeleton.gameObject.SetActive(false);
                foreach(var Renderer in Created.GetComponentsInChildren<Renderer>(true)) Renderer.enabled = false;
                foreach(var Collider in Created.GetComponentsInChildren<Collider>(true)) Collider.enabled = false;
                foreach(var Audio in Created.GetComponentsInChildren<AudioSource>(true)) Audio.enabled = false;
                // Reuses a tracker already on the cloned chest and adds one only when none exists.
                var Tracker = Chest.GetComponent<SpawnedItemTracker>() ?? Chest.gameObject.AddComponent<SpawnedItemTracker>();
                Rewards[Slot.Index] = new PeakStatueReward(Slot.Index, Target.Statue, Created.transform, Chest, Tracker);
                // Activated only after the reward entry is stored and the chest is set up, so its
                // components start with the gem spot and segment already in place.
                Created.SetActive(true);
            }
        }

        internal void Publish()
        {
            // Publishing is allowed only for the current run while it is in its publishing phase.
            if(!ReferenceEquals(Map.CurrentRun, Owner) || !Owner.Publishing) throw new InvalidOperationException("Peak statue rewards can only publish for their owning map run.");
            var Trackers = new List<Component>();
            // Every reward root must have published views before any operation is assigned.
            // Assigning the operation flips Published, so this order keeps a half-published reward
            // from being usable.
            foreach(var Current in Rewards) if(Current != null) { PeakSuccessorRuntime.RequirePublishedViews(Current.Root, "Peak statue reward"); Trackers.Add(Current.Chest); }
            SpawnTrackerTransaction.PrepareGeneratedSpawnTrackers(Trackers);
            foreach(var Current in Rewards) if(Current != null) Current.ItemOperation = PeakRoomItemOperations.Create(Owner, PeakRoomItemKind.StatueReward, Current.Index, 0);
        }

        /// <summary>
        /// Needs Peak state to allow checkpoint mutation, completion and the reward, a published
        /// reward at that index, and a checkpoint that is still current.
        /// </summary>
        internal bool CanUse(int Index)
            => Owner.Peak.CheckpointMutationOpen(Index) && Owner.Peak.CompletionReady(Index) && Owner.Peak.RewardAvailable(Index)
            && Index >= 0 && Index < Rewards.Length && Rewards[Index] is PeakStatueReward Current && Current.Published
            && Owner.Peak.Checkpoints.TryGet(Index, out var Checkpoint) && Owner.Peak.Checkpoints.IsCurrent(Checkpoint);
        /// <summary>
        /// The gem stays while required honor is incomplete, or while the reward is unspent and its
        /// tracker has no spawn history. Example: honor not required and reward spent gives false.
        /// </summary>
        internal bool RetainsStatueGem(int Index) => Index >= 0 && Index < Rewards.Length && Rewards[Index] is PeakStatueReward Current && Current.Published
            && (Owner.Peak.HonorRequired(Index) && !Owner.Peak.HonorComplete(Index) || !Owner.Peak.RewardSpent(Index) && !Current.Tracker.HasSpawnHistory);
        /// <summary>
        /// These forwarders throw through RequireAvailable if the reward is unpublished or
        /// unavailable.
        /// </summary>
        internal string InteractionText(int Index) => RequireAvailable(Index).Chest.GetInteractionText();
        internal string Name(int Index) => RequireAvailable(Index).Chest.GetName();
        internal float InteractTime(int Index, Character Interactor) => RequireAvailable(Index).Chest.GetInteractTime(Interactor);

        /// <summary>
        /// A null interactor or an unusable reward is ignored. The chest is never opened here; only
        /// the deferred request is queued.
        /// </summary>
        internal void Interact(int Index, Character Interactor)
        {
            if(!Interactor || !CanUse(Index)) return;
            Owner.Network.DeferredOperations.RequestPeakStatueReward(Index, Interactor);
        }

        /// <summary>
        /// Only the master authorizes. With no room or an offline room, the player checks are
        /// skipped.
        /// </summary>
        internal bool TryAuthorizeOpening(int Index, int Actor)
        {
            if(!PhotonNetwork.IsMasterClient || !CanUse(Index) || !Owner.Peak.Checkpoints.TryGet(Index, out var Checkpoint)) return false;
            var Room = PhotonNetwork.CurrentRoom;
            if(Room != null && !Room.IsOffline)
            {
                Character Avatar = null;
                foreach(var Player in PlayerHandler.GetAllPlayerCharacters())
                    if(Player && Player.photonView && Player.photonView.OwnerActorNr == Actor)
                    {
                        // One Photon actor matching two characters is treated as a broken state,
                        // not as a rejected request.
                        if(Avatar) throw new InvalidOperationException("A Photon actor owns multiple Peak reward characters.");
                        Avatar = Player;
                    }
                var View = Avatar ? Avatar.photonView : null;
                // Rejects a missing, dead or fully passed-out avatar, a view that is unregistered
                // or replaced, or an avatar farther from the statue than the native interaction
                // distance.
                if(!Avatar || Avatar.data.dead || Avatar.data.fullyPassedOut || !View || View.ViewID <= 0 || PhotonNetwork.GetPhotonView(View.ViewID) != View
                    || Vector3.Distance(Avatar.Center, Checkpoint.Statue.transform.position) > Interaction.instance.distance) return false;
            }
            // The single authoritative publisher selects and emits the state; native spend then follows this state.
            return Owner.Peak.PublishRewardOpening(Index, Actor);
        }

        /// <summary>
        /// Removes the gem only after the chest is already spent on a slot that has not been
        /// released.
        /// </summary>
        internal void ApplyHonorCompletion(int Index)
        {
            if(Index >= 0 && Index < Rewards.Length && Rewards[Index] is PeakStatueReward Current && !Owner.Slots[Index].Released && Current.Chest.IsSpent)
                RemoveStatueGem(Current);
        }

        internal void ApplyCompletion(int Index, PeakRewardState State, int Actor)
        {
            // Released slots and rewards still Available or Opening are ignored without error.
            if(Index < 0 || Index >= Rewards.Length || Rewards[Index] is not PeakStatueReward Current || Owner.Slots[Index].Released || State is PeakRewardState.Available or PeakRewardState.Opening) return;
            // Projection is legal only while Peak state is applying a completion to a published
            // reward.
            if(!Owner.Peak.ApplyingCompletion || !Current.Published) throw new InvalidOperationException("Peak statue projection requires its published completion owner.");
            // Opens the chest locally only if it is not already spent, so repeated projections do
            // not reopen it. The second check confirms the open took effect.
            if(!Current.Chest.IsSpent) Current.Chest.OpenLuggageRPC(false);
            if(!Current.Chest.IsSpent) throw new InvalidOperationException("Peak statue projection did not produce an open statue reward.");
            if(State is PeakRewardState.OpeningReward or PeakRewardState.OpeningRevive) RaiseNativeEvents(Current, Actor);
        }

        /// <summary>
        /// Revive is chosen only when the ascent allows reviving and some player is dead or down.
        /// Otherwise the item reward is chosen.
        /// </summary>
        internal PeakRewardState SelectResolution()
            => Ascents.canReviveDead && Character.PlayerIsDeadOrDown() ? PeakRewardState.OpeningRevive : PeakRewardState.OpeningReward;

        internal bool TryCompleteOpening(int Index, PeakRewardState State)
        {
            // Returns false for non-masters, unpublished or released rewards, and any state that
            // is not an opening state.
            if(Index < 0 || Index >= Rewards.Length || Rewards[Index] is not PeakStatueReward Current || Current.ItemOperation is not PeakRoomItemOperation Operation || Owner.Slots[Index].Released || !PhotonNetwork.IsMasterClient || State is not (PeakRewardState.OpeningReward or PeakRewardState.OpeningRevive)) return false;
            if(State == PeakRewardState.OpeningRevive)
            {
                var Handler = Owner.Handler; if(!Handler) throw new InvalidOperationException("The Peak statue reward lost its owning map handler.");
                // Bind the native revive call to this statue's segment, never to ambient native handler state.
                Handler.LastRevivedSegment = (int)Current.Chest.SegmentNumber; Current.Chest.RespawnAllPlayersHere(); RemoveStatueGemWhenComplete(Current); return true;
            }
            // Adopting an item already tagged by this operation comes first, so a retry in a later
            // frame does not spawn a second item.
            if(TryAdoptRewardItem(Current, Operation)) return true;
            SpawnRewardItem(Current, Operation);
            return true;
        }

        /// <summary>
        /// Runs reconciliation over every index when this client holds master authority.
        /// </summary>
        internal void RecoverAuthority(IReadOnlyDictionary<PeakRoomItemOperation, PhotonView> Inventory)
        {
            if(!PhotonNetwork.IsMasterClient) return;
            for(var Index = 0; Index < Rewards.Length; ++Index) ReconcileSpent(Index, Inventory);
        }

        /// <summary>
        /// For a published reward the room records as spent, the master adopts the live item its
        /// operation tagged, or else restores the saved history once, as the campfire outputs do.
        /// A null Inventory searches the live views instead.
        /// </summary>
        internal void ReconcileSpent(int Index, IReadOnlyDictionary<PeakRoomItemOperation, PhotonView> Inventory)
        {
            // Acts only for the master on a published, unreleased reward that Peak state records
            // as spent.
            if(!PhotonNetwork.IsMasterClient || Index < 0 || Index >= Rewards.Length || Rewards[Index] is not PeakStatueReward Current || Current.ItemOperation is not PeakRoomItemOperation Operation || Owner.Slots[Index].Released || !Owner.Peak.RewardSpent(Index)) return;
            // If no tagged item exists, saved history is replayed once. When no history is
            // pending, RestoreLoadedHistory returns false and nothing is spawned.
            if(Inventory == null ? PeakRoomItemOperations.TryAdopt(Operation, out var View) : PeakRoomItemOperations.TryAdopt(Operation, Inventory, out View)) PeakRoomItemOperations.Track(Current.Tracker, View);
            else PeakRoomItemOperations.RestoreLoadedHistory(Current.Tracker, Operation, () => SpawnRewardItems(Current.Chest, Current.Chest.spawnSpots));
            // Runs on both paths, so a recovered reward still loses its gem when honor allows.
            RemoveStatueGemWhenComplete(Current);
        }

        /// <summary>
        /// A retired slot reads as absent to every index-based method. Out-of-range indexes are
        /// ignored.
        /// </summary>
        internal void RetireSlot(int Index)
        {
            if(Index >= 0 && Index < Rewards.Length)
                Rewards[Index] = null;
        }

        internal void ReleaseState()
        {
            Rewards = Array.Empty<PeakStatueReward>();
        }

        /// <summary>
        /// Published alone is not enough here; Peak state must also report the reward as available.
        /// </summary>
        private PeakStatueReward RequireAvailable(int Index)
        {
            if(Index < 0 || Index >= Rewards.Length || Rewards[Index] is not PeakStatueReward Current || !Current.Published || !Owner.Peak.RewardAvailable(Index))
                throw new InvalidOperationException("The Peak statue reward is unavailable.");
            return Current;
        }

        /// <summary>
        /// Searches the live views. A second matching item throws inside TryAdopt.
        /// </summary>
        private bool TryAdoptRewardItem(PeakStatueReward Current, PeakRoomItemOperation Operation)
        {
            if(!PeakRoomItemOperations.TryAdopt(Operation, out var View)) return false;
            PeakRoomItemOperations.Track(Current.Tracker, View);
            RemoveStatueGemWhenComplete(Current);
            return true;
        }

        /// <summary>
        /// Harmony replaces this stub's body with the original Spawner.SpawnItems, so the call
        /// bypasses any patches on it. The throw runs only if that reverse patch was not applied.
        /// </summary>
        [HarmonyReversePatch(HarmonyReversePatchType.Original)]
        [HarmonyPatch(typeof(Spawner), nameof(Spawner.SpawnItems))]
        private static List<PhotonView> SpawnRewardItems(Spawner Instance, List<Transform> SpawnSpots)
            => throw new InvalidOperationException("The native Peak reward spawner is unavailable.");

        private void SpawnRewardItem(PeakStatueReward Current, PeakRoomItemOperation Operation)
        {
            // While the operation is active, the InstantiateRoomObject prefix appends its marker
            // to each room object's instantiation data.
            var Views = PeakRoomItemOperations.Execute(Operation, () => SpawnRewardItems(Current.Chest, Current.Chest.spawnSpots));
            // The native spawn must yield exactly one view, and that view must carry this
            // operation's marker.
            if(Views.Count != 1 || !Operation.Matches(Views[0].InstantiationData)) throw new InvalidOperationException($"A Peak statue reward spawned {Views.Count} marked room items instead of one.");
            PeakRoomItemOperations.Track(Current.Tracker, Views[0]);
            RemoveStatueGemWhenComplete(Current);
        }

        private void RemoveStatueGemWhenComplete(PeakStatueReward Current)
        {
            // The gem is destroyed unless honor is required and still incomplete.
            if(!Owner.Peak.HonorRequired(Current.Index) || Owner.Peak.HonorComplete(Current.Index)) RemoveStatueGem(Current);
        }

        private static void RaiseNativeEvents(PeakStatueReward Current, int Actor)
        {
            // Raised at most once per reward, and only on a client with a local character.
            if(Current.NativeEventsRaised || !Character.localCharacter) return;
            var LocalActor = PhotonNetwork.LocalPlayer?.ActorNumber ?? 0;
            // Actor 0 matches any client. Otherwise only the opener raises the events; for
            // example, actor 3 on a client whose local actor is 5 returns here.
            if(Actor != 0 && Actor != LocalActor) return;
            Current.NativeEventsRaised = true;
            GlobalEvents.TriggerLuggageOpened(Current.Chest, Character.localCharacter);
            GlobalEvents.TriggerRespawnChestOpened(Current.Chest, Character.localCharacter);
        }

        private static void RemoveStatueGem(PeakStatueReward Current)
        {
            // Destroys the gem over the network, then clears the statue's reference so a later
            // call finds nothing to destroy.
            var Gem = Current.Statue.spawnedGem_master;
            if(!Gem) return;
            PhotonNetwork.Destroy(Gem);
            Current.Statue.spawnedGem_master = null;
        }

        /// <summary>
        /// Runtime record for one configured statue reward and the cloned chest that serves it.
        /// </summary>
        private sealed class PeakStatueReward
        {
            internal PeakStatueReward(int Index, ScoutStatue Statue, Transform Root, RespawnChest Chest, SpawnedItemTracker Tracker)
            {
                this.Index = Index;
                this.Statue = Statue;
                this.Root = Root;
                this.Chest = Chest;
                this.Tracker = Tracker;
            }

            internal int Index { get; }
            internal ScoutStatue Statue { get; }
            internal Transform Root { get; }
            internal RespawnChest Chest { get; }
            internal SpawnedItemTracker Tracker { get; }
            internal PeakRoomItemOperation? ItemOperation { get; set; }
            /// <summary>
            /// Derived from the operation that Publish assigns; no separate flag exists.
            /// </summary>
            internal bool Published => ItemOperation.HasValue;
            /// <summary>
            /// Keeps RaiseNativeEvents from firing the native opening events twice.
            /// </summary>
            internal bool NativeEventsRaised { get; set; }
        }
    }
}
