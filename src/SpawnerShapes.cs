/*
 * Turns food and content spawner authoring components into validated, immutable selections, then
 * builds or rechecks the matching game spawner components from them. Capture checks counts,
 * entries, points and zone size and clones the arrays it keeps, so later edits to the authoring
 * component do not reach the selection. Configure adds and fills a berry, ground or item spawner
 * on the source object, or a prop spawner on a new child. Require checks that such a shape still
 * matches a selection and throws on any difference. The spawner subclasses return nothing on
 * non-master clients and choose their prefabs just before delegating to the base spawner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace JALLETIX.Library;

public sealed class JalletixNativeSpawnerSelection
{
    /// <summary>
    /// 0x100 is 256, the bound that the exception messages quote for counts, spawn points and
    /// custom entries.
    /// </summary>
    internal const int MaximumEntries = 0x100;

    /// <summary>
    /// Reachable only through the Capture methods, which pass in cloned arrays; these are wrapped
    /// as read-only views.
    /// </summary>
    JalletixNativeSpawnerSelection(JalletixNativeSpawnerKind Kind, SpawnPool Pool, JalletixNativeSpawnEntry[] Entries, Transform[] Points, Transform UpTowards, int Minimum, int Maximum, float Bias, float Chance, Vector3 ZoneSize)
    {
        this.Kind = Kind;
        this.Pool = Pool;
        this.Entries = Array.AsReadOnly(Entries);
        this.Points = Array.AsReadOnly(Points);
        this.UpTowards = UpTowards;
        this.Minimum = Minimum;
        this.Maximum = Maximum;
        this.Bias = Bias;
        // Turns negative zero into positive zero, since -0f == 0f holds; WriteManifest writes the
        // raw float, so both zeros then produce the same bytes.
        this.Chance = Chance == 0f ? 0f : Chance;
        this.ZoneSize = ZoneSize;
    }

    public JalletixNativeSpawnerKind Kind { get; }
    public SpawnPool Pool { get; }
    public IReadOnlyList<JalletixNativeSpawnEntry> Entries { get; }
    public IReadOnlyList<Transform> Points { get; }
    public Transform UpTowards { get; }
    public int Minimum { get; }
    public int Maximum { get; }
    public float Bias { get; }
    public float Chance { get; }
    public Vector3 ZoneSize { get; }

    internal static JalletixNativeSpawnerSelection Capture(JalletixFoodSpawnerAuthoring Source)
    {
        // The source needs exactly one JalletixNativeSpawnerAuthoring on its GameObject, non-null
        // point and item arrays, and Attached or Ground placement.
        if(!Source.enabled || Source.GetComponents<JalletixNativeSpawnerAuthoring>().Length != 1 || Source.SpawnPoints == null
            || Source.CustomItems == null || (Source.Placement != JalletixFoodPlacement.Attached && Source.Placement != JalletixFoodPlacement.Ground))
            throw new ArgumentException("Food Spawner needs an enabled component and a supported placement.");

        ValidateCounts(Source.MinimumCount, Source.MaximumCount, Source.Chance);
        // Only Attached placement needs a positive, encodable bias. Points must number at least
        // MaximumCount and at most 256, so a maximum of 5 with 4 points is rejected.
        if((Source.Placement == JalletixFoodPlacement.Attached && (!JalletixAuthoringValueContract.CanEncode(Source.CountBias) || Source.CountBias <= 0f))
            || Source.SpawnPoints.Length < Source.MaximumCount || Source.SpawnPoints.Length > MaximumEntries)
            throw new ArgumentException("Food Spawner needs a positive count bias and enough spawn points for its maximum count (at most 256).");
        // Rejects destroyed or null points, duplicates (Add returns false) and points outside the
        // source's own hierarchy.
        var points = new HashSet<Transform>();
        foreach(var point in Source.SpawnPoints)
            if(!point || !points.Add(point) || !TransformOwnership.Contains(Source.transform, point)) throw new ArgumentException("Food Spawner points must be unique children of its GameObject.");
        // UpTowards is optional, but a destroyed reference fails; a set target must lie inside the
        // hierarchy, and Ground placement may not have one.
        if(JalletixAuthoringValueContract.DestroyedReference(Source.UpTowards) || (Source.UpTowards && (!TransformOwnership.Contains(Source.transform, Source.UpTowards) || Source.Placement == JalletixFoodPlacement.Ground)))
            throw new ArgumentException("Food Spawner's up target must belong to an Attached spawner.");
        // Only these native pools are accepted, and only when the custom list is off.
        if((!Source.UseCustomList && Source.NativePool is not (JalletixFoodPool.Mushrooms or JalletixFoodPool.BeachBerries or JalletixFoodPool.JungleBerries or JalletixFoodPool.SpikyVine or JalletixFoodPool.Coconuts or JalletixFoodPool.JungleWillow or JalletixFoodPool.JungleVine or JalletixFoodPool.Winterberries or JalletixFoodPool.Nest or JalletixFoodPool.Cactus or JalletixFoodPool.Redwood)))
            throw new ArgumentException("Food Spawner has an unsupported native food pool.");
        // The two modes exclude each other: a custom list must pass ValidateEntries, and a native
        // pool needs an empty custom list.
        if(Source.UseCustomList) ValidateEntries(Source.CustomItems);
        else if(Source.CustomItems.Length != 0) throw new ArgumentException("Food Spawner's custom list must be empty when using a native pool.");

        // A custom list gets pool 0; Ground placement gets bias 1 whatever was authored; food
        // selections get a zero zone size.
        return new(Source.Placement == JalletixFoodPlacement.Attached ? JalletixNativeSpawnerKind.AttachedFood : JalletixNativeSpawnerKind.GroundFood,
            Source.UseCustomList ? 0 : (SpawnPool)Source.NativePool, (JalletixNativeSpawnEntry[])Source.CustomItems.Clone(), (Transform[])Source.SpawnPoints.Clone(),
            Source.UpTowards, Source.MinimumCount, Source.MaximumCount, Source.Placement == JalletixFoodPlacement.Attached ? Source.CountBias : 1f, Source.Chance, default);
    }

    internal static JalletixNativeSpawnerSelection Capture(JalletixContentSpawnerAuthoring Source)
    {
        // Content accepts only the Items and Props kinds; it has no spawn points, no up target,
        // pool 0 and bias 1.
        if(!Source.enabled || Source.GetComponents<JalletixNativeSpawnerAuthoring>().Length != 1 || Source.Content == null || (Source.Kind != JalletixContentKind.Items && Source.Kind != JalletixContentKind.Props))
            throw new ArgumentException("Content Spawner needs an enabled component and a supported content kind.");
        ValidateCounts(Source.MinimumCount, Source.MaximumCount, Source.Chance);
        ValidateEntries(Source.Content);
        // Each zone dimension must be encodable and above zero, and the object's world scale must
        // equal one.
        if(!JalletixAuthoringValueContract.CanEncode(Source.ZoneSize.x) || !JalletixAuthoringValueContract.CanEncode(Source.ZoneSize.y) || !JalletixAuthoringValueContract.CanEncode(Source.ZoneSize.z)
            || Source.ZoneSize.x <= 0f || Source.ZoneSize.y <= 0f || Source.ZoneSize.z <= 0f || Source.transform.lossyScale != Vector3.one)
            throw new ArgumentException("Content Spawner needs positive zone dimensions and unit world scale.");
        return new(Source.Kind == JalletixContentKind.Items ? JalletixNativeSpawnerKind.Items : JalletixNativeSpawnerKind.Props, 0, (JalletixNativeSpawnEntry[])Source.Content.Clone(),
            Array.Empty<Transform>(), null, Source.MinimumCount, Source.MaximumCount, 1f, Source.Chance, Source.ZoneSize);
    }

    /// <summary>
    /// Example: minimum 0, maximum 1 and chance 0.5 pass; maximum 0, minimum 3 with maximum 2, or
    /// chance 1.2 throw.
    /// </summary>
    static void ValidateCounts(int Minimum, int Maximum, float Chance)
    {
        if(Minimum < 0 || Maximum < 1 || Maximum > MaximumEntries || Minimum > Maximum || !JalletixAuthoringValueContract.CanEncode(Chance) || Chance < 0f || Chance > 1f)
            throw new ArgumentException("Spawner counts must fit 0..256, with a positive maximum and a chance in 0..1.");
    }

    static void ValidateEntries(JalletixNativeSpawnEntry[] Entries)
    {
        // A list must hold 1 to 256 entries; an empty list throws here before any names are read.
        if(Entries.Length == 0 || Entries.Length > MaximumEntries) throw new ArgumentException($"A custom spawn list needs 1..{MaximumEntries} entries.");
        // Ordinal comparison, so names that differ only in case count as distinct.
        var names = new HashSet<string>(StringComparer.Ordinal);
        // A long sum cannot overflow over 256 int weights; for example, two weights of
        // int.MaxValue sum to 4294967294, which the check below rejects.
        long total = 0;
        foreach(var entry in Entries)
        {
            if(!ForceObjectNameContract.IsValid(entry.Name)) throw new ArgumentException("Native content names must be 1 to 256 UTF-16 code units, contain a non-whitespace character, contain no control characters, and use only well-formed surrogate pairs.");
            if(!names.Add(entry.Name) || entry.Weight < 1) throw new ArgumentException("Native content names must be unique, with positive weights.");
            total += entry.Weight;
        }
        if(total > int.MaxValue) throw new ArgumentException("Spawn weights exceed the supported total.");
    }

    /// <summary>
    /// Compares kind, pool, counts, bias, chance, zone size and entries (name and weight, in order)
    /// exactly; points are compared only by count, and UpTowards is not compared.
    /// </summary>
    public bool HasSameSettings(JalletixNativeSpawnerSelection Other)
    {
        if(Kind != Other.Kind || Pool != Other.Pool || Minimum != Other.Minimum || Maximum != Other.Maximum || Bias != Other.Bias
            || Chance != Other.Chance || ZoneSize != Other.ZoneSize || Entries.Count != Other.Entries.Count || Points.Count != Other.Points.Count) return false;
        for(var i = 0; i < Entries.Count; i++)
            if(Entries[i].Name != Other.Entries[i].Name || Entries[i].Weight != Other.Entries[i].Weight) return false;
        return true;
    }

    /// <summary>
    /// Writes kind as a byte, then pool, minimum, maximum, bias, chance, zone X/Y/Z, the entry
    /// count, then a length-prefixed name and weight for each entry. Points and UpTowards are not
    /// written, and a reader must follow this order.
    /// </summary>
    public void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write((byte)Kind); Writer.Write((int)Pool); Writer.Write(Minimum); Writer.Write(Maximum); Writer.Write(Bias); Writer.Write(Chance);
        Writer.Write(ZoneSize.x); Writer.Write(ZoneSize.y); Writer.Write(ZoneSize.z); Writer.Write(Entries.Count);
        foreach(var entry in Entries) { Writer.Write(entry.Name); Writer.Write(entry.Weight); }
    }
}

[AddComponentMenu("")]
public sealed class JalletixFoodBerrySpawner : BerryBush
{
    /// <summary>
    /// With pool 0 the prefab comes from the spawn list; otherwise a random pool item is used, and
    /// an empty pool yields no spawns. The mode is then forced so the base spawner uses that chosen
    /// prefab.
    /// </summary>
    public override System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(List<Transform> Points)
    {
        if(!Photon.Pun.PhotonNetwork.IsMasterClient) return new();
        if(spawnPool == 0) spawnedObjectPrefab = spawns.GetSingleSpawn();
        else
        {
            spawnedObjectPrefab = LootData.GetRandomItem(spawnPool);
            if(!spawnedObjectPrefab) return new();
        }
        spawnMode = SpawnMode.ForceFixedSpawnPrefab;
        return base.SpawnItems(Points);
    }
}

[AddComponentMenu("")]
public sealed class JalletixFoodGroundSpawner : GroundPlaceSpawner
{
    /// <summary>
    /// For a native pool, overwrites the prefab of the first spawn list entry, which is the
    /// weight-1 placeholder that Configure adds for GroundFood with a nonzero pool.
    /// </summary>
    public override System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(List<Transform> Points)
    {
        if(!Photon.Pun.PhotonNetwork.IsMasterClient) return new();
        if(spawnPool != 0)
        {
            var prefab = LootData.GetRandomItem(spawnPool);
            if(!prefab) return new();
            spawns.items[0].prefab = prefab;
        }
        return base.SpawnItems(Points);
    }
}

[AddComponentMenu("")]
public sealed class JalletixContentItemSpawner : Spawner
{
    /// <summary>
    /// ZoneSize, MinimumCount and MaximumCount are filled in by Configure and checked by Require.
    /// </summary>
    public Vector3 ZoneSize;
    public int MinimumCount;
    public int MaximumCount;

    /// <summary>
    /// Ignores the given points. Random.Range on ints excludes its upper bound, hence the +1:
    /// minimum 2 and maximum 4 give 2, 3 or 4 spawns.
    /// </summary>
    public override System.Collections.Generic.List<Photon.Pun.PhotonView> SpawnItems(List<Transform> Points)
    {
        var views = new List<Photon.Pun.PhotonView>();
        if(!Photon.Pun.PhotonNetwork.IsMasterClient) return views;
        var count = UnityEngine.Random.Range(MinimumCount, MaximumCount + 1);
        if(count == 0) return views;
        var prefabs = spawns.GetSpawns(count, true);
        for(var i = 0; i < count; i++)
        {
            // Picks a random point in the zone's X/Z rectangle, centered on the spawner and at its
            // local height.
            var local = new Vector3(UnityEngine.Random.Range(-ZoneSize.x * 0.5f, ZoneSize.x * 0.5f), 0f, UnityEngine.Random.Range(-ZoneSize.z * 0.5f, ZoneSize.z * 0.5f));
            // Casts down along the spawner's -up for ZoneSize.y; a miss skips that spawn, so fewer
            // than count items may appear.
            if(!UnityEngine.Physics.Raycast(transform.TransformPoint(local), -transform.up, out var hit, ZoneSize.y, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMapMovingAndDecor), QueryTriggerInteraction.Ignore)) continue;
            // Instantiates the prefab by name as a room item at the hit point, turned to face the
            // surface normal, then makes it kinematic across the network at its spawned pose.
            var item = Photon.Pun.PhotonNetwork.InstantiateItemRoom(prefabs[i].name, hit.point, HelperFunctions.GetRandomRotationWithUp(hit.normal), true).GetComponent<Item>();
            views.Add(item.GetComponent<Photon.Pun.PhotonView>());
            item.SetKinematicNetworked(true, item.transform.position, item.transform.rotation);
        }
        return views;
    }
}

[AddComponentMenu("")]
public sealed class JalletixContentPropSpawner : PropSpawner
{
    /// <summary>
    /// Must be assigned before GetPropToSpawn runs; otherwise that call throws.
    /// </summary>
    internal System.Func<GameObject> SelectPrefab;

    /// <summary>
    /// A chance of zero returns an empty enumerator, so the base spawner never runs.
    /// </summary>
    public override System.Collections.IEnumerator Execute()
        => chanceToUseSpawner == 0f ? Array.Empty<object>().GetEnumerator() : base.Execute();

    public override void ExecuteImmediately()
    {
        if(chanceToUseSpawner != 0f) base.ExecuteImmediately();
    }

    public override GameObject GetPropToSpawn()
        => (SelectPrefab ?? throw new InvalidOperationException("Content Spawner has no sealed native selection."))();
}

public static class JalletixNativeSpawnerShape
{
    /// <summary>
    /// Returns the spawner it creates: a child prop spawner for Props, or a spawner on the source
    /// object for the other kinds.
    /// </summary>
    public static Component Configure(MonoBehaviour Source, JalletixNativeSpawnerSelection Selection)
    {
        var go = Source.gameObject;
        if(Selection.Kind == JalletixNativeSpawnerKind.Props)
        {
            var propObject = new GameObject("NativeContent");
            propObject.transform.SetParent(go.transform, false);
            // The child is turned 90° about X and raycasts from its position; Require checks this
            // rotation to within 0.001°.
            propObject.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            var props = propObject.AddComponent<JalletixContentPropSpawner>();
            props.area = new(Selection.ZoneSize.x, Selection.ZoneSize.z);
            props.rayLength = Selection.ZoneSize.y;
            props.rayNearCutoff = 0f;
            props.rayDirectionOffset = Vector3.zero;
            props.raycastPosition = true;
            // Spawn count is the maximum, and randomSpawns is on only when minimum and maximum
            // differ, with minSpawnCount as the lower bound.
            props.nrOfSpawns = Selection.Maximum;
            props.randomSpawns = Selection.Minimum != Selection.Maximum;
            props.minSpawnCount = Selection.Minimum;
            props.chanceToUseSpawner = Selection.Chance;
            props.currentSpawns = 0;
            // The prop list stays empty, because GetPropToSpawn gets its prefabs from
            // SelectPrefab.
            props.props = Array.Empty<GameObject>();
            props.overrideProps = false;
            props.overridePropsList = null;
            props.syncTransforms = true;
            props.layerType = HelperFunctions.LayerType.TerrainMapMovingAndDecor;
            // One modifier aligns each prop fully to the surface normal, and a single custom
            // post-constraint follows; Require demands exactly these.
            props.modifiers = new() { new PSM_SetUpRotationToNormal { minEffect = 1f, maxEffect = 1f, randomPow = 1f, flipNormal = false } };
            props.constraints = new();
            props.postConstraints = new() { new PSCP_Custom() };
            props.postSpawnBehaviors = new();
            return props;
        }

        // Props returned above, so any other kind reaching the default arm throws.
        Spawner spawner = Selection.Kind switch
        {
            JalletixNativeSpawnerKind.AttachedFood => go.AddComponent<JalletixFoodBerrySpawner>(),
            JalletixNativeSpawnerKind.GroundFood => go.AddComponent<JalletixFoodGroundSpawner>(),
            JalletixNativeSpawnerKind.Items => go.AddComponent<JalletixContentItemSpawner>(),
            _ => throw new InvalidOperationException("Native spawner kind is unsupported.")
        };
        // spawnMode and spawnedObjectPrefab are set here, but Require does not check them; the
        // berry spawner rewrites both in SpawnItems.
        spawner.spawnMode = Spawner.SpawnMode.SpawnPoolEntryPrefab;
        spawner.spawnPool = Selection.Pool;
        spawner.spawnPointMode = Spawner.SpawnPointMode.AllSpots;
        spawner.spawnedObjectPrefab = null;
        // The spawn list sits on the same object, and Require checks it is there.
        spawner.spawns = go.AddComponent<SpawnList>();
        spawner.spawns.items = new();
        // Adds the placeholder entry whose prefab JalletixFoodGroundSpawner fills at spawn time;
        // without it, items[0] would be out of range there.
        if(Selection.Kind == JalletixNativeSpawnerKind.GroundFood && Selection.Pool != 0) spawner.spawns.items.Add(new() { weight = 1 });
        // Copies the selection's points in order, and Require compares them in that order.
        spawner.spawnSpots = new(Selection.Points);
        spawner.weightedSpawnSpots = new();
        spawner.spawnUpTowardsTarget = Selection.UpTowards;
        spawner.spawnTransformIsSpawnerTransform = false;
        spawner.spawnAwayFromUpTarget = false;
        spawner.centerItemsVisually = false;
        // A chance of zero turns spawning on start off, while the chance itself is still stored as
        // the base chance.
        spawner.spawnOnStart = Selection.Chance != 0f;
        spawner.isKinematic = true;
        spawner.spawnWithForce = false;
        spawner.spawnForce = 0f;
        spawner.spawnTorque = 0f;
        spawner.baseSpawnChance = Selection.Chance;
        spawner.playersInRoomRequirement = 0;
        spawner.belowAscentRequirement = -1;
        spawner.normalRunsOnly = false;
        spawner.canRepeatSpawns = false;
        spawner.heightBasedSpawnPools = new();
        spawner.fallbackSpawn = null;
        // Each type stores the count range as a (minimum, maximum) vector, and only the berry
        // spawner takes the bias, as randomPow.
        if(spawner is JalletixFoodBerrySpawner berries) { berries.possibleBerries = new(Selection.Minimum, Selection.Maximum); berries.randomPow = Selection.Bias; }
        else if(spawner is JalletixFoodGroundSpawner ground) ground.possibleItems = new(Selection.Minimum, Selection.Maximum);
        else if(spawner is JalletixContentItemSpawner item) { item.ZoneSize = Selection.ZoneSize; item.MinimumCount = Selection.Minimum; item.MaximumCount = Selection.Maximum; }
        // Require expects exactly one tracker on the source object.
        go.AddComponent<global::Peak.SpawnedItemTracker>();
        return spawner;
    }

    /// <summary>
    /// Throws rather than repairs when the existing components differ from what Configure would
    /// build for this selection.
    /// </summary>
    public static Component Require(MonoBehaviour Source, JalletixNativeSpawnerSelection Selection)
    {
        if(Selection.Kind == JalletixNativeSpawnerKind.Props)
        {
            // Includes inactive children. Exactly one prop spawner must exist, as a direct child
            // with zero local position and unit scale.
            var props = Source.GetComponentsInChildren<JalletixContentPropSpawner>(true);
            if(props.Length != 1 || props[0].transform.parent != Source.transform || props[0].transform.localPosition != Vector3.zero || props[0].transform.localScale != Vector3.one
                || Quaternion.Angle(props[0].transform.localRotation, Quaternion.Euler(90f, 0f, 0f)) > 0.001f
                || props[0].area != new Vector2(Selection.ZoneSize.x, Selection.ZoneSize.z)
                || props[0].rayLength != Selection.ZoneSize.y || !props[0].raycastPosition || props[0].nrOfSpawns != Selection.Maximum
                || props[0].minSpawnCount != Selection.Minimum || props[0].chanceToUseSpawner != Selection.Chance || props[0].overrideProps || props[0].randomSpawns != (Selection.Minimum != Selection.Maximum)
                || props[0].rayNearCutoff != 0f || props[0].rayDirectionOffset != Vector3.zero || !props[0].syncTransforms || props[0].layerType != HelperFunctions.LayerType.TerrainMapMovingAndDecor
                || props[0].modifiers is not { Count: 1 } || props[0].modifiers[0] is not PSM_SetUpRotationToNormal { mute: false, minEffect: 1f, maxEffect: 1f, randomPow: 1f, flipNormal: false }
                || props[0].postConstraints is not { Count: 1 } || props[0].postConstraints[0] is not PSCP_Custom { mute: false }
                || props[0].postSpawnBehaviors is not { Count: 0 } || props[0].overridePropsList) throw new InvalidOperationException("Content Spawner's native prop shape changed.");
            return props[0];
        }
        // Exactly one Spawner, SpawnList and tracker must sit on the source object itself.
        var spawners = Source.GetComponents<Spawner>();
        if(spawners.Length != 1 || Source.GetComponents<SpawnList>().Length != 1 || Source.GetComponents<global::Peak.SpawnedItemTracker>().Length != 1) throw new InvalidOperationException("Native item spawner shape is missing or duplicated.");
        var value = spawners[0];
        // The spawner must be enabled, and each setting Configure fixed must still hold, apart
        // from the checks by type below.
        if(!value.enabled || value.spawnOnStart != (Selection.Chance != 0f) || !value.isKinematic || value.canRepeatSpawns || value.spawnPool != Selection.Pool
            || value.baseSpawnChance != Selection.Chance || value.spawnPointMode != Spawner.SpawnPointMode.AllSpots || value.spawnSpots.Count != Selection.Points.Count || value.spawnUpTowardsTarget != Selection.UpTowards
            || !value.spawns || value.spawns.gameObject != Source.gameObject
            || value.playersInRoomRequirement != 0 || value.belowAscentRequirement != -1 || value.normalRunsOnly || value.spawnWithForce || value.spawnForce != 0f || value.spawnTorque != 0f
            || value.spawnTransformIsSpawnerTransform || value.spawnAwayFromUpTarget || value.centerItemsVisually
            || value.weightedSpawnSpots is not { Count: 0 }
            || value.heightBasedSpawnPools is not { Count: 0 } || value.fallbackSpawn) throw new InvalidOperationException("Native item spawner settings changed.");
        // Compares points by reference in order; the counts were already matched above.
        for(var i = 0; i < Selection.Points.Count; i++)
            if(value.spawnSpots[i] != Selection.Points[i]) throw new InvalidOperationException("Native food spawn points changed.");
        var expectedRange = new Vector2(Selection.Minimum, Selection.Maximum);
        // Each guarded case accepts only when both the kind and the component type match, along
        // with its count settings.
        switch(Selection.Kind)
        {
            case JalletixNativeSpawnerKind.AttachedFood when value is JalletixFoodBerrySpawner berries && berries.possibleBerries == expectedRange && berries.randomPow == Selection.Bias: break;
            case JalletixNativeSpawnerKind.GroundFood when value is JalletixFoodGroundSpawner ground && ground.possibleItems == expectedRange: break;
            case JalletixNativeSpawnerKind.Items when value is JalletixContentItemSpawner item && item.ZoneSize == Selection.ZoneSize && item.MinimumCount == Selection.Minimum && item.MaximumCount == Selection.Maximum: break;
            // Reached when the kind is supported but the type or values differ, for example an
            // AttachedFood selection over a JalletixFoodGroundSpawner.
            case JalletixNativeSpawnerKind.AttachedFood or JalletixNativeSpawnerKind.GroundFood or JalletixNativeSpawnerKind.Items: throw new InvalidOperationException("Native item spawner type or count settings changed.");
            default: throw new InvalidOperationException("Native spawner kind is unsupported.");
        }
        return value;
    }
}
