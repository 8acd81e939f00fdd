using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class PeakRoomItemOperations
    {
        private static PeakRoomItemOperation? ActiveOperation;

        internal static PeakRoomItemOperation Create(MapRun Owner, PeakRoomItemKind Kind, int Slot, byte Output)
        {
            return new PeakRoomItemOperation(Owner.GenerationEpoch, Owner.LayoutRevision, Kind, Slot, Output);
        }

        internal static bool TryAdopt(PeakRoomItemOperation Operation, out PhotonView View)
        {
            View = null;
            foreach(var Candidate in PhotonNetwork.PhotonViewCollection)
            {
                if(!Candidate || !Operation.Matches(Candidate.InstantiationData) || !Candidate.TryGetComponent(out Item _)) continue;
                // An operation owns at most one item, so a second match throws and no match
                // returns false.
                if(View) throw new InvalidOperationException("A Peak room-item operation produced multiple room items.");
                View = Candidate;
            }
            return View;
        }

        internal static bool TryAdopt(PeakRoomItemOperation Operation, IReadOnlyDictionary<PeakRoomItemOperation, PhotonView> Inventory, out PhotonView View)
        {
            if(!Inventory.TryGetValue(Operation, out View) || !View) { View = null; return false; }
            return true;
        }

        // Native chest retries can run in a later frame; world-owned per-(epoch, layout) inventory lets the originating
        // operation adopt an item first made visible to another client without restoring it twice.
        internal static Dictionary<PeakRoomItemOperation, PhotonView> CaptureInventory(MapRun Owner)
        {
            var Inventory = new Dictionary<PeakRoomItemOperation, PhotonView>();
            foreach(var Candidate in PhotonNetwork.PhotonViewCollection)
            {
                // Views that lack a readable tag or come from another epoch or layout revision are
                // left out.
                if(!Candidate || !Candidate.TryGetComponent(out Item _) || !PeakRoomItemOperation.TryRead(Candidate.InstantiationData, out var Operation) || Operation.GenerationEpoch != Owner.GenerationEpoch || Operation.LayoutRevision != Owner.LayoutRevision) continue;
                if(!Inventory.TryAdd(Operation, Candidate)) throw new InvalidOperationException("A Peak room-item operation produced multiple room items.");
            }
            return Inventory;
        }

        internal static void Track(Peak.SpawnedItemTracker Tracker, PhotonView View)
        {
            // Native loading restore/replay skips native tracking. A restore already read its native marker and must
            // not clear newer gameplay history, while every later native tracker call remains unchanged.
            Tracker._historyFromSave = null;
            // If the view is already tracked, return so that repeated adoption adds no duplicate.
            foreach(var Existing in Tracker.SpawnedItems)
                if(Existing && Existing.photonView && Existing.photonView == View) return;
            Tracker.TrackSpawnedItems(new List<PhotonView>{ View });
        }

        // First-ever native load can construct this candidate tracker's one-shot history list. JALLETIX's blessed restore
        // consumes that native JSON exactly once; later mid-run checkpoint invalidation may call this delegate repeatedly.
        internal static bool RestoreLoadedHistory(Peak.SpawnedItemTracker Tracker, PeakRoomItemOperation Operation, Func<List<PhotonView>> Restore)
        {
            // No saved history means nothing to restore. Otherwise the history is cleared in
            // finally whether Restore succeeds or throws, so it is consumed once.
            if(Tracker._historyFromSave == null) return false;
            List<PhotonView> Restored;
            try { Restored = Execute(Operation, Restore); }
            finally { Tracker._historyFromSave = null; }
            // Restore may return nothing, but a single returned item must carry this operation's
            // tag.
            if(Restored.Count > 1 || Restored.Count == 1 && !Operation.Matches(Restored[0].InstantiationData)) throw new InvalidOperationException("A saved Peak room-item operation restored multiple or unmarked items.");
            if(Restored.Count == 1) Track(Tracker, Restored[0]);
            return true;
        }

        internal static List<PhotonView> Execute(PeakRoomItemOperation Operation, Func<List<PhotonView>> Spawn)
        {
            // Only one operation may be active, so a nested Execute throws rather than tag its
            // items with the outer operation. The finally clears it even when Spawn throws, so
            // later unrelated instantiations stay untagged.
            if(ActiveOperation.HasValue) throw new InvalidOperationException("A Peak room-item operation is already active.");
            ActiveOperation = Operation;
            try { return Spawn(); }
            finally { ActiveOperation = null; }
        }

        /// <summary>
        /// While Execute has an operation active, the instantiation-data argument (parameter index
        /// 4) is replaced with the operation's Append result. Outside Execute it is left as is.
        /// </summary>
        [HarmonyPatch(typeof(PhotonNetwork), nameof(PhotonNetwork.InstantiateRoomObject), new Type[] { typeof(string), typeof(Vector3), typeof(Quaternion), typeof(byte), typeof(object[]) })]
        private static class InstantiationDataPatch
        {
            [HarmonyPrefix]
            private static void Prefix(ref object[] __4)
            {
                if(ActiveOperation is PeakRoomItemOperation Operation) __4 = Operation.Append(__4);
            }
        }
    }
}
