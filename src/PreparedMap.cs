/*
 * Holds everything one map preparation needs: the generated slots, the objects and gloom profiles
 * it created, and the handler, level and biome values it replaced. Restoring the handler writes
 * the saved values back. Nullable and settable "Original" properties stay null until a caller
 * records a value. Restore skips any that were never recorded.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    sealed internal class PreparedMap
    {
        /// <summary>
        /// Rejects a count outside 1..Slots.Length, or one whose last initial slot is not at its
        /// expected batch index. For example, a count of 3 requires Slots[2].Occurrence.BatchIndex
        /// to be 2. The void controller is configured only after every field is assigned.
        /// </summary>
        internal PreparedMap(MapHandler Handler, LevelGeneration Level, MapSlot[] Slots, int InitialGenerationSlotCount, OriginalMapSources Originals, Dictionary<Transform,Vector3> Positions, HashSet<Transform> Reused, GameObject[] WaterObjects, bool[] WaterStates, Vector3[] WaterPositions, MapEnvironmentProjection.EnvironmentState Environment, Transform TerminalRespawn, HashSet<MapHandler.MapSegment> NativeCatalogSegments, NativeFixtures.StartKit StartKit, List<GameObject> CreatedObjects, List<GloomVoiceRuntime.GloomProfileClone> CreatedGloomProfiles) { if(InitialGenerationSlotCount<1||InitialGenerationSlotCount>Slots.Length||Slots[InitialGenerationSlotCount-1].Occurrence.BatchIndex!=InitialGenerationSlotCount-1) throw new InvalidOperationException("Initial generation must end at an ordinary occurrence boundary."); this.Handler=Handler; this.Level=Level; this.Slots=Slots; this.InitialGenerationSlotCount=InitialGenerationSlotCount; this.Originals=Originals; this.Positions=Positions; this.Reused=Reused; this.WaterObjects=WaterObjects; this.WaterStates=WaterStates; this.WaterPositions=WaterPositions; this.Environment=Environment; this.TerminalRespawn=TerminalRespawn; this.NativeCatalogSegments=NativeCatalogSegments; this.StartKit=StartKit; this.CreatedObjects=CreatedObjects; this.CreatedGloomProfiles=CreatedGloomProfiles; Originals.ConfigureVoidController(Slots,Reused); }

        internal List<PropGrouper> GeneratedGroupers { get; } = new List<PropGrouper>();
        internal List<PropGrouper> AddedGroupers { get; } = new List<PropGrouper>();
        internal List<Peak.SpawnedItemTracker> DeferredTrackerDestruction { get; } = new List<Peak.SpawnedItemTracker>();
        internal MapHandler Handler { get; }
        internal LevelGeneration Level { get; }
        /// <summary>
        /// Null means no seed was recorded, so restore leaves Level.seed unchanged.
        /// </summary>
        internal int? OriginalLevelSeed { get; set; }
        internal MapSlot[] Slots { get; }
        internal int InitialGenerationSlotCount { get; }
        internal MapHandler.MapSegment[] OriginalSegments { get; set; }
        internal OriginalMapSources Originals { get; }
        internal List<Biome.BiomeType> OriginalBiomeTypes { get; set; }
        internal Transform OriginalPeakRespawn { get; set; }
        internal PeakHandler OriginalPeakHandler { get; set; }
        internal PeakHandler EndCutscenePeakHandler { get; set; }
        internal Dictionary<Transform, Vector3> Positions { get; }
        internal HashSet<Transform> Reused { get; }
        internal GameObject[] WaterObjects { get; }
        internal bool[] WaterStates { get; }
        internal Vector3[] WaterPositions { get; }
        internal MapEnvironmentProjection.EnvironmentState Environment { get; }
        internal Transform TerminalRespawn { get; }
        /// <summary>
        /// Null means the flag was never captured, so voidInitialized is not written back.
        /// </summary>
        internal bool? OriginalVoidInitialized { get; set; }
        internal HashSet<MapHandler.MapSegment> NativeCatalogSegments { get; }
        internal NativeFixtures.StartKit StartKit { get; }
        internal List<Peak.SpawnedItemTracker> OriginalSpawnTrackers { get; set; }
        internal HashSet<int> OriginalTrackerIds { get; set; }
        internal FakeItemTransaction FakeItems { get; set; }
        internal List<GameObject> CreatedObjects { get; }
        internal List<GloomVoiceRuntime.GloomProfileClone> CreatedGloomProfiles { get; }
        internal bool Committed { get; set; }

        /// <summary>
        /// Each of the three restore steps goes through ApplyRestore as its own action, in a fixed
        /// order: handler fields, then biomes, then spawn trackers. A destroyed or missing handler
        /// skips all three.
        /// </summary>
        internal void RestoreHandler(Action<Action> ApplyRestore, bool ResumeNativeSources = true)
        {
            if(!Handler) return;
            MapHandler CurrentHandler=Handler;
            // The seed is written back only if it was recorded and Level still exists.
            // respawnThePeak and the PeakHandler singleton are assigned even when their saved
            // values are null.
            ApplyRestore(()=>{ if(OriginalLevelSeed.HasValue&&Level) Level.seed=OriginalLevelSeed.Value; if(OriginalSegments!=null) CurrentHandler.segments=OriginalSegments; if(OriginalVoidInitialized.HasValue) CurrentHandler.voidInitialized=OriginalVoidInitialized.Value; Originals.RestoreVoidController(ResumeNativeSources); CurrentHandler.respawnThePeak=OriginalPeakRespawn; Zorro.Core.Singleton<PeakHandler>._instance=OriginalPeakHandler; });
            // The list is cleared and refilled rather than replaced, so the handler keeps the same
            // list instance.
            ApplyRestore(()=>{ if(OriginalBiomeTypes==null) return; CurrentHandler.biomes.Clear(); CurrentHandler.biomes.AddRange(OriginalBiomeTypes); });
            // Passes this object so tracker restoration can read the saved tracker state held
            // here.
            ApplyRestore(()=>SpawnTrackerTransaction.RestoreSpawnTrackers(this));
        }
    }
}
