// Stands in for the game's static class Peak.Quicksave: writes the run's progress (the history of each spawner that has spawned) to a file at a campfire and reads it back to continue.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

namespace Peak
{
    public static partial class Quicksave
    {
        [Serializable]
        public class RunProgress
        {
            [Serializable]
            public class SpawnHistory
            {
                public Hash128 spawnerId;
                public SpawnedItemTracker.SpawnRecord[] spawnedItems = Array.Empty<SpawnedItemTracker.SpawnRecord>();
            }

            public string runId;
            public string levelName;
            public Segment biomeReached;
            public bool previousStatueSpent;
            public int ascent;
            public List<int> openLuggageViewIds = new List<int>();
            public List<SpawnHistory> spawnHistory = new List<SpawnHistory>();
            [NonSerialized]
            public Dictionary<Hash128, SpawnHistory> _spawnHistoryLookup;

            // Records the run and the base camp luggage already opened at the reached segment.
            [MethodImpl(MethodImplOptions.NoInlining)]
            public RunProgress(Guid run, string level, Segment reached, bool statueSpent)
            {
                runId = run.ToString();
                levelName = level;
                biomeReached = reached;
                previousStatueSpent = statueSpent;
                ascent = Ascents.currentAscent;
                foreach (Luggage luggage in MapHandler.GetBaseCampLuggage(reached))
                {
                    PhotonView view = luggage != null ? luggage.GetComponent<PhotonView>() : null;
                    if (view != null && luggage.IsOpen)
                        openLuggageViewIds.Add(view.ViewID);
                }
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static RunProgress Create()
            {
                MapHandler handler = Singleton<MapHandler>.Instance;
                Segment reached = handler.GetCurrentSegment();
                bool statueSpent = MapHandler.PreviousScoutStatue != null && MapHandler.PreviousScoutStatue.IsSpent;
                RunProgress progress = new RunProgress(CurrentRunId, UnityEngine.SceneManagement.SceneManager.GetActiveScene().name, reached, statueSpent);
                foreach (SpawnedItemTracker tracker in handler._spawnTrackers)
                {
                    if (tracker != null && tracker.HasSpawnHistory)
                        progress.spawnHistory.Add(new SpawnHistory { spawnerId = tracker.SpawnerId, spawnedItems = tracker.GetHistory().ToArray() });
                }
                return progress;
            }

            public Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> SpawnRecords()
            {
                Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>> records = new Dictionary<Hash128, List<SpawnedItemTracker.SpawnRecord>>();
                foreach (SpawnHistory history in spawnHistory)
                    records[history.spawnerId] = new List<SpawnedItemTracker.SpawnRecord>(history.spawnedItems ?? Array.Empty<SpawnedItemTracker.SpawnRecord>());
                return records;
            }

            public Dictionary<Hash128, SpawnHistory> SpawnHistoryLookup()
            {
                if (_spawnHistoryLookup == null)
                {
                    _spawnHistoryLookup = new Dictionary<Hash128, SpawnHistory>();
                    foreach (SpawnHistory history in spawnHistory)
                        _spawnHistoryLookup[history.spawnerId] = history;
                }
                return _spawnHistoryLookup;
            }
        }

        [Serializable]
        public class SaveData
        {
            public int version = 1;
            public RunProgress run;
        }

        public static bool ShouldUseSaveData;
        public static SaveData _loadedData;
        public static bool _hasLoadedData;
        public static Guid CurrentRunId = Guid.NewGuid();

        public static string FilePath => Path.Combine(Application.persistentDataPath, "Quicksave.json");

        public static bool Exists => File.Exists(FilePath);

        public static RunProgress SavedRun => _hasLoadedData && _loadedData != null ? _loadedData.run : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SaveNow()
        {
            SaveData data = new SaveData { run = RunProgress.Create() };
            File.WriteAllText(FilePath, JsonUtility.ToJson(data));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void LoadSaveData(Action<bool> onLoaded)
        {
            bool loaded = false;
            if (Exists)
            {
                try
                {
                    _loadedData = JsonUtility.FromJson<SaveData>(File.ReadAllText(FilePath));
                    loaded = _loadedData != null && _loadedData.run != null;
                }
                catch (Exception error)
                {
                    Debug.LogError(error.Message);
                }
            }
            _hasLoadedData = loaded;
            onLoaded?.Invoke(loaded);
        }

        // Reads the file, if there is one, and tells whether it holds a run to continue.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void TryLoadSave(Action<bool> onLoaded)
        {
            LoadSaveData(success => onLoaded?.Invoke(success && _hasLoadedData));
        }
    }
}
