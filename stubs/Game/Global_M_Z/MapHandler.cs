// Stands in for the game's class MapHandler: the island's segments in climbing order, which one is current, and the moves between them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Peak;
using Zorro.Core;

public partial class MapHandler : Singleton<MapHandler>
{
    [Serializable]
    public class MapSegment
    {
        public Biome.BiomeType _biome;
        public GameObject _segmentParent;
        public GameObject _segmentCampfire;
        public GameObject wallNext;
        public GameObject wallPrevious;
        public Transform reconnectSpawnPos;
        public DayNightProfile _dayNightProfile;
        public bool hasVariant;
        public bool isVariant;
        public int variantBiomeIndex;

        public GameObject segmentParent => _segmentParent;

        public Biome.BiomeType biome => _biome;

        public GameObject segmentCampfire => _segmentCampfire;
    }

    public MapSegment[] segments = Array.Empty<MapSegment>();
    public MapSegment[] variantSegments = Array.Empty<MapSegment>();
    public List<Biome.BiomeType> biomes = new List<Biome.BiomeType>();
    public int currentSegment;
    public Transform globalParent;
    public Transform respawnThePeak;
    public bool voidInitialized;
    public List<SpawnedItemTracker> _spawnTrackers = new List<SpawnedItemTracker>();
    public List<PhotonView> trackedViews = new List<PhotonView>();
    public bool hasSpawnedInitialItems;
    public int lastRevivedSegment;

    public int LastRevivedSegment
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return lastRevivedSegment; }
        set { lastRevivedSegment = value; }
    }

    public static bool ExistsAndInitialized
    {
        get
        {
            MapHandler handler = _instance;
            return handler != null && handler.segments != null && handler.segments.Length > 0;
        }
    }

    public static Segment CurrentSegmentNumber
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Instance != null ? Instance.GetCurrentSegment() : Segment.Beach; }
    }

    public static bool BaseCampHasRevived
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Instance != null && Instance.LastRevivedSegment == Instance.currentSegment; }
    }

    public static RespawnChest CurrentScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Instance != null ? ScoutStatueOf(Instance.currentSegment) : null; }
    }

    public static RespawnChest BaseCampScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Instance != null ? ScoutStatueOf(Instance.currentSegment) : null; }
    }

    public static RespawnChest PreviousScoutStatue
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Instance != null ? ScoutStatueOf(Instance.currentSegment - 1) : null; }
    }

    public static Transform CurrentBaseCampSpawnPoint
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            MapHandler handler = Instance;
            if (handler.currentSegment == 0 && SpawnPoint.LocalSpawnPoint != null)
                return SpawnPoint.LocalSpawnPoint.transform;
            return handler.segments[handler.currentSegment].reconnectSpawnPos;
        }
    }

    public static Campfire PreviousCampfire
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            MapHandler handler = Instance;
            int index = handler.currentSegment - 1;
            if (index < 0 || index >= handler.segments.Length || handler.segments[index].segmentCampfire == null)
                return null;
            return handler.segments[index].segmentCampfire.GetComponentInChildren<Campfire>(true);
        }
    }

    public static bool LastSeenCampfireIsSafe
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            Campfire campfire = PreviousCampfire;
            return campfire != null && campfire.gameObject.activeInHierarchy;
        }
    }

    public static bool PreviousSegmentIsStillBaseCamp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get { return Instance.currentSegment == 0 || !BaseCampHasRevived; }
    }

    public static IEnumerable<Item> ItemsAroundCampfire
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get
        {
            MapHandler handler = Instance;
            GameObject campfire = handler.segments[handler.currentSegment].segmentCampfire;
            if (campfire == null)
                return Array.Empty<Item>();
            Vector3 center = campfire.transform.position;
            return UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude, FindObjectsSortMode.None)
                .Where(item => Vector3.Distance(item.transform.position, center) < 40f).ToList();
        }
    }

    public static RespawnChest ScoutStatueOf(int index)
    {
        MapHandler handler = Instance;
        if (handler == null || index < 0 || index >= handler.segments.Length || handler.segments[index].segmentCampfire == null)
            return null;
        return handler.segments[index].segmentCampfire.GetComponentInChildren<RespawnChest>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Segment GetCurrentSegment()
    {
        return (Segment)currentSegment;
    }

    public Biome.BiomeType GetCurrentBiome()
    {
        return segments[currentSegment]._biome;
    }

    public static Biome.BiomeType GetBiomeForSegment(int segment)
    {
        return Instance.segments[segment]._biome;
    }

    public bool BiomeIsPresent(Biome.BiomeType biome)
    {
        return biomes.Contains(biome);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Luggage[] GetBaseCampLuggage(Segment segment)
    {
        GameObject campfire = Instance.segments[(int)segment].segmentCampfire;
        return campfire != null ? campfire.GetComponentsInChildren<Luggage>(true) : Array.Empty<Luggage>();
    }

    // Every spawner under the map gets a tracker, and the map lists them all.
    public static void EnsureSpawnTrackersAttached()
    {
        MapHandler handler = Instance;
        handler._spawnTrackers ??= new List<SpawnedItemTracker>();
        foreach (MonoBehaviour behaviour in handler.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (behaviour is not ISpawner)
                continue;
            SpawnedItemTracker tracker = behaviour.GetComponent<SpawnedItemTracker>();
            if (tracker == null)
                tracker = behaviour.gameObject.AddComponent<SpawnedItemTracker>();
            if (!handler._spawnTrackers.Contains(tracker))
                handler._spawnTrackers.Add(tracker);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PopulateSpawnHistories(Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> spawnRecords)
    {
        foreach (SpawnedItemTracker tracker in _spawnTrackers)
        {
            if (tracker != null && spawnRecords.TryGetValue(tracker.SpawnerId, out List<SpawnedItemTracker.SpawnRecord> records))
                tracker.PopulateHistory(records);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void ForceEnablePeak()
    {
        PeakHandler peak = Singleton<PeakHandler>.Instance;
        if (peak != null)
            peak.gameObject.SetActive(true);
    }

    // Lists the biomes present, starts at the first segment, gives every spawner its tracker (with its saved history when a
    // saved run is continued) and starts the progress points over.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeMap()
    {
        biomes.Clear();
        foreach (MapSegment segment in segments)
        {
            if (segment != null && !biomes.Contains(segment._biome))
                biomes.Add(segment._biome);
        }
        currentSegment = 0;
        ActivateCurrentSegment();
        EnsureSpawnTrackersAttached();
        Quicksave.RunProgress saved = Quicksave.ShouldUseSaveData ? Quicksave.SavedRun : null;
        if (saved != null)
        {
            PopulateSpawnHistories(saved.SpawnRecords());
            foreach (int viewID in saved.openLuggageViewIds)
            {
                PhotonView view = PhotonNetwork.GetPhotonView(viewID);
                Luggage luggage = view != null ? view.GetComponent<Luggage>() : null;
                if (luggage != null)
                    luggage.isOpen = true;
            }
        }
        MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
        if (progress != null)
            progress.InitProgressPoints();
    }

    public void ActivateCurrentSegment()
    {
        for (int i = 0; i < segments.Length; i++)
        {
            bool current = i == currentSegment;
            if (segments[i].segmentParent != null)
                segments[i].segmentParent.SetActive(current);
            if (segments[i].segmentCampfire != null)
                segments[i].segmentCampfire.SetActive(current || i == currentSegment - 1);
        }
    }

    // The first frame after the run has started spawns the items of the starting segment and of the objects outside any segment.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (hasSpawnedInitialItems || RunManager.Instance == null || !RunManager.Instance.runStarted || !ExistsAndInitialized
            || !PhotonNetwork.IsMasterClient || segments[currentSegment].segmentParent == null)
            return;
        hasSpawnedInitialItems = true;
        List<ISpawner> spawners = new List<ISpawner>();
        spawners.AddRange(segments[currentSegment].segmentParent.GetComponentsInChildren<ISpawner>());
        if (globalParent != null)
            spawners.AddRange(globalParent.GetComponentsInChildren<ISpawner>());
        foreach (ISpawner spawner in spawners)
            trackedViews.AddRange(spawner.TrySpawnItems());
    }

    // Moves the run on to the next segment when s lies ahead of the current one; s names the segment's role, the handler counts segments.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GoToSegment(Segment s)
    {
        if (s <= (Segment)currentSegment)
            return;
        if (currentSegment + 1 >= segments.Length)
            return;
        StartCoroutine(Transition());

        IEnumerator Transition()
        {
            int previous = currentSegment;
            if (segments[previous].segmentParent != null)
                segments[previous].segmentParent.SetActive(false);
            currentSegment++;
            segments[currentSegment].segmentParent.SetActive(true);
            ActivateCurrentSegment();
            if (DayNightManager.instance != null)
                DayNightManager.instance.BlendProfiles(segments[currentSegment]._dayNightProfile);
            if (s != Segment.TheKiln && segments[currentSegment].wallPrevious != null)
                segments[currentSegment].wallPrevious.SetActive(true);
            if (s != Segment.TheKiln && Singleton<OrbFogHandler>.Instance != null)
                Singleton<OrbFogHandler>.Instance.SetFogOrigin(currentSegment);
            trackedViews.Clear();
            if (PhotonNetwork.IsMasterClient)
            {
                List<ISpawner> spawners = new List<ISpawner>(segments[currentSegment].segmentParent.GetComponentsInChildren<ISpawner>());
                if (s == Segment.TheKiln)
                    spawners.AddRange(Singleton<PeakHandler>.Instance.gameObject.GetComponentsInChildren<ISpawner>());
                foreach (ISpawner spawner in spawners)
                    trackedViews.AddRange(spawner.TrySpawnItems());
            }
            yield return null;
            ActivateCurrentSegment();
            yield return ShowSegmentTitle();
        }

        IEnumerator ShowSegmentTitle()
        {
            yield return new WaitForSeconds(1f);
            MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
            if (progress != null && s != Segment.Void)
                progress.SetSegmentComplete(currentSegment);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JumpToSegment(Segment segment)
    {
        JumpToSegmentLogic(segment, new HashSet<int>(), true, true);
    }

    // Puts the run at the given segment at once: players are moved there and the map around it is switched.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void JumpToSegmentLogic(Segment segment, HashSet<int> playersToTeleport, bool sendEveryone, bool updateFog)
    {
        MapHandler handler = Singleton<MapHandler>.Instance;
        int index = (int)segment;
        if (segment == Segment.Peak)
            index--;
        if (segment == Segment.Void)
            index = handler.segments.Length - 1;
        MapSegment target = handler.segments[index];
        for (int i = 0; i < handler.segments.Length; i++)
        {
            if (i == index)
                continue;
            if (handler.segments[i].segmentParent != null)
                handler.segments[i].segmentParent.SetActive(false);
            if (handler.segments[i].wallNext != null)
                handler.segments[i].wallNext.gameObject.SetActive(false);
        }
        handler.currentSegment = index;
        if (target.segmentParent != null)
            target.segmentParent.SetActive(true);
        if (target.segmentCampfire != null)
            target.segmentCampfire.SetActive(true);
        if (segment == Segment.Void)
            Singleton<MapHandler>.Instance.segments[3].segmentParent.transform.parent.gameObject.SetActive(false);
        if (MapHandler.PreviousScoutStatue != null)
            MapHandler.PreviousScoutStatue.Break();
        if (PhotonNetwork.IsMasterClient)
        {
            List<ISpawner> spawners = new List<ISpawner>(target.segmentParent.GetComponentsInChildren<ISpawner>());
            if (segment == Segment.TheKiln)
                spawners.AddRange(Singleton<PeakHandler>.Instance.gameObject.GetComponentsInChildren<ISpawner>());
            foreach (ISpawner spawner in spawners)
                handler.trackedViews.AddRange(spawner.TrySpawnItems());
        }
        Vector3 position = target.reconnectSpawnPos != null ? target.reconnectSpawnPos.position : handler.transform.position;
        if (segment == Segment.Peak)
            position = Singleton<MapHandler>.Instance.respawnThePeak.position;
        List<Character> characters = PlayerHandler.GetAllPlayerCharacters();
        for (int i = 0; i < characters.Count; i++)
        {
            Character character = characters[i];
            if (!sendEveryone && !playersToTeleport.Contains(character.photonView.OwnerActorNr))
                continue;
            Vector3 destination = position;
            if (segment == Segment.Void)
                destination = VoidBiome.instance.GetSpawnPosition(i);
            character.transform.position = destination;
        }
        if (updateFog && segment != Segment.Void && Singleton<OrbFogHandler>.Instance != null)
            Singleton<OrbFogHandler>.Instance.SetFogOrigin(index);
        if (Singleton<MountainProgressHandler>.Instance != null)
            Singleton<MountainProgressHandler>.Instance.JumpToSegment(index, 0f);
    }

    public IEnumerator GoToVoidRoutine()
    {
        yield return new WaitForSeconds(2f);
        voidInitialized = true;
        JumpToSegment(Segment.Void);
    }
}
