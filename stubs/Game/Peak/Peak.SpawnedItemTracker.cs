// Stands in for the game's class Peak.SpawnedItemTracker: remembers what the spawner beside it spawned, so a continued run spawns the same again.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class SpawnedItemTracker : MonoBehaviour
    {
        [Serializable]
        public class SpawnRecord
        {
            public ushort itemID;
            public Vector3 position;
            public Quaternion rotation;
        }

        public List<SpawnRecord> _historyFromSave;
        public List<PhotonView> _spawnedItems = new List<PhotonView>();
        public Hash128 SpawnerId { get; set; }
        public bool HasSpawnHistory { get; set; }

        public IEnumerable<Item> SpawnedItems
        {
            get
            {
                foreach (PhotonView view in _spawnedItems)
                {
                    if (view != null && view.TryGetComponent(out Item item))
                        yield return item;
                }
            }
        }

        public void Awake()
        {
            Init();
        }

        // The id comes from the tracker's place in the scene, so the same spawner gets the same id on every load.
        public void Init()
        {
            string path = name;
            for (Transform parent = transform.parent; parent != null; parent = parent.parent)
                path = parent.name + "/" + path;
            SpawnerId = Hash128.Compute(path + "@" + transform.position.ToString("F3"));
        }

        public void PopulateHistory(List<SpawnRecord> records)
        {
            _historyFromSave = new List<SpawnRecord>(records);
            HasSpawnHistory = true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrackSpawnedItems(List<PhotonView> views)
        {
            foreach (PhotonView view in views)
            {
                if (view != null && !_spawnedItems.Contains(view))
                    _spawnedItems.Add(view);
            }
            HasSpawnHistory = true;
        }

        public List<SpawnRecord> GetHistory()
        {
            List<SpawnRecord> records = new List<SpawnRecord>();
            foreach (Item item in SpawnedItems)
                records.Add(new SpawnRecord { itemID = item.itemID, position = item.transform.position, rotation = item.transform.rotation });
            return records;
        }

        // Spawns the saved items where they lay; the saved list is used once.
        public List<PhotonView> SpawnFromHistory()
        {
            List<PhotonView> views = new List<PhotonView>();
            List<SpawnRecord> history = _historyFromSave;
            _historyFromSave = null;
            if (history == null || !PhotonNetwork.IsMasterClient)
                return views;
            foreach (SpawnRecord record in history)
            {
                if (!ItemDatabase.TryGetItem(record.itemID, out Item prefab))
                    continue;
                GameObject spawned = PhotonNetwork.InstantiateItemRoom(prefab.name, record.position, record.rotation, true);
                PhotonView view = spawned != null ? spawned.GetComponent<PhotonView>() : null;
                if (view != null)
                    views.Add(view);
            }
            TrackSpawnedItems(views);
            return views;
        }
    }
}
