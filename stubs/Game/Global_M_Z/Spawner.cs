// Stands in for the game's class Spawner: places networked items at its spawn spots, chosen from a prefab, a list, a pool or a height table.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Peak;

public partial class Spawner : MonoBehaviour, ISpawner
{
    public enum SpawnMode
    {
        SpawnedObjectPrefab = 0,
        Single = 0,
        ForceFixedSpawnPrefab = 0,
        FromPool = 1,
        Random = 1,
        FromListByHeight = 2,
        HEIGHT_BASED = 2,
        FromGuidebook = 3,
        ItemList = 4,
        SpawnPoolEntryPrefab = 5,
        immediate = 6
    }

    public enum SpawnPointMode
    {
        Normal = 0,
        plainSpawnPoints = 0,
        RandomTransformInList = 1,
        weightedSpawnPoints = 2,
        AllSpots = 3,
        ItemSpawner = 4
    }

    [Serializable]
    public class WeightedSpawnPointEntry
    {
        public List<Transform> spawnSpots = new List<Transform>();
        public int weight = 1;
        public float percentageOdds;
    }

    [Serializable]
    public class HeightBasedSpawnListEntry
    {
        public SpawnPool spawnPool;
        public float minimumHeight;
        public float minimumZ;
        public bool hasBiomeRequirement;
        public Biome.BiomeType biomeRequirement;
    }

    public SpawnMode spawnMode;
    public SpawnPointMode spawnPointMode;
    public GameObject spawnedObjectPrefab;
    public SpawnList spawns;
    public SpawnPool spawnPool;
    public List<HeightBasedSpawnListEntry> heightBasedSpawnPools = new List<HeightBasedSpawnListEntry>();
    public GameObject fallbackSpawn;
    public List<Transform> spawnSpots = new List<Transform>();
    public List<WeightedSpawnPointEntry> weightedSpawnSpots = new List<WeightedSpawnPointEntry>();
    public Transform spawnUpTowardsTarget;
    public bool spawnTransformIsSpawnerTransform;
    public bool spawnAwayFromUpTarget;
    public bool centerItemsVisually;
    public bool spawnOnStart;
    public bool isKinematic;
    public bool spawnWithForce;
    public float spawnForce;
    public float spawnTorque;
    public float baseSpawnChance = 1f;
    public int playersInRoomRequirement;
    public int belowAscentRequirement = -1;
    public bool normalRunsOnly;
    public bool canRepeatSpawns;

    public virtual void Start()
    {
        if (spawnOnStart && PhotonNetwork.IsMasterClient)
            TrySpawnItems();
    }

    // Spawns once the room, ascent and run kind allow it; a tracker that carries saved history decides the items instead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<PhotonView> TrySpawnItems()
    {
        List<PhotonView> views = new List<PhotonView>();
        if (playersInRoomRequirement > (PhotonNetwork.CurrentRoom?.PlayerCount ?? 0))
            return views;
        if (belowAscentRequirement != -1 && Ascents.currentAscent >= belowAscentRequirement)
            return views;
        if (normalRunsOnly && RunSettings.IsCustomRun)
            return views;
        SpawnedItemTracker tracker = GetComponent<SpawnedItemTracker>();
        if (tracker != null && tracker.HasSpawnHistory)
            return tracker.SpawnFromHistory();
        if (UnityEngine.Random.value > baseSpawnChance)
            return views;
        views = SpawnItems(ChooseSpawnSpots());
        if (tracker != null)
            tracker.TrackSpawnedItems(views);
        return views;
    }

    public List<Transform> ChooseSpawnSpots()
    {
        if (spawnTransformIsSpawnerTransform)
            return new List<Transform> { transform };
        switch (spawnPointMode)
        {
            case SpawnPointMode.RandomTransformInList:
                return spawnSpots.Count == 0 ? new List<Transform>() : new List<Transform> { spawnSpots[UnityEngine.Random.Range(0, spawnSpots.Count)] };
            case SpawnPointMode.weightedSpawnPoints:
            {
                int total = 0;
                foreach (WeightedSpawnPointEntry entry in weightedSpawnSpots)
                    total += Mathf.Max(0, entry.weight);
                int roll = UnityEngine.Random.Range(0, total);
                foreach (WeightedSpawnPointEntry entry in weightedSpawnSpots)
                {
                    roll -= Mathf.Max(0, entry.weight);
                    if (roll < 0)
                        return new List<Transform>(entry.spawnSpots);
                }
                return new List<Transform>();
            }
            case SpawnPointMode.ItemSpawner:
                return new List<Transform> { transform };
            default:
                return new List<Transform>(spawnSpots);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual List<PhotonView> SpawnItems(List<Transform> spawnSpots)
    {
        List<PhotonView> views = new List<PhotonView>();
        if (!PhotonNetwork.IsMasterClient || spawnSpots.Count == 0)
            return views;
        List<GameObject> objects = GetObjectsToSpawn(spawnSpots.Count, canRepeatSpawns);
        for (int i = 0; i < objects.Count && i < spawnSpots.Count; i++)
        {
            if (objects[i] == null || spawnSpots[i] == null)
                continue;
            Transform spot = spawnSpots[i];
            Vector3 up = spot.up;
            if (spawnUpTowardsTarget != null)
                up = (spawnUpTowardsTarget.position - spot.position).normalized * (spawnAwayFromUpTarget ? -1f : 1f);
            Quaternion rotation = Quaternion.FromToRotation(Vector3.up, up) * spot.rotation;
            GameObject spawned = PhotonNetwork.InstantiateItemRoom(objects[i].name, spot.position, rotation, true);
            if (spawned == null)
                continue;
            Item item = spawned.GetComponent<Item>();
            if (item != null)
            {
                if (isKinematic)
                    item.SetKinematicNetworked(true, spawned.transform.position, spawned.transform.rotation);
                Rigidbody body = spawned.GetComponent<Rigidbody>();
                if (spawnWithForce && body != null)
                {
                    body.AddForce(up * spawnForce, ForceMode.Impulse);
                    body.AddTorque(UnityEngine.Random.onUnitSphere * spawnTorque, ForceMode.Impulse);
                }
            }
            PhotonView view = spawned.GetComponent<PhotonView>();
            if (view != null)
                views.Add(view);
        }
        return views;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetObjectsToSpawn(int spawnCount, bool canRepeat)
    {
        switch (spawnMode)
        {
            case SpawnMode.SpawnedObjectPrefab:
            {
                List<GameObject> single = new List<GameObject>();
                for (int i = 0; i < spawnCount; i++)
                    single.Add(spawnedObjectPrefab);
                return single;
            }
            case SpawnMode.FromPool:
                return LootData.GetRandomItems(spawnPool, spawnCount, canRepeat, fallbackSpawn);
            case SpawnMode.FromListByHeight:
            {
                SpawnPool pool = spawnPool;
                foreach (HeightBasedSpawnListEntry entry in heightBasedSpawnPools)
                {
                    if (entry == null || transform.position.y < entry.minimumHeight || transform.position.z < entry.minimumZ)
                        continue;
                    if (entry.hasBiomeRequirement && MapHandler.Instance != null && !MapHandler.Instance.BiomeIsPresent(entry.biomeRequirement))
                        continue;
                    pool = entry.spawnPool;
                }
                return LootData.GetRandomItems(pool, spawnCount, canRepeat, fallbackSpawn);
            }
            case SpawnMode.ItemList:
            case SpawnMode.SpawnPoolEntryPrefab:
            case SpawnMode.immediate:
                return spawns != null ? spawns.GetSpawns(spawnCount, canRepeat) : new List<GameObject>();
            default:
                return new List<GameObject>();
        }
    }
}
