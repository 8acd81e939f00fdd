// Stands in for the game's class PropSpawner: casts rays over an area, checks each hit against its constraints, and places props there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class PropSpawner : LevelGenStep
{
    [Serializable]
    public class SpawnData
    {
        public Vector3 pos;
        public Vector3 normal;
        public Vector3 rayDir;
        public RaycastHit hit;
        public Transform spawnerTransform;
    }

    public GameObject[] props = Array.Empty<GameObject>();
    public bool overrideProps;
    public PropList overridePropsList;
    public int nrOfSpawns = 10;
    public bool randomSpawns;
    public int minSpawnCount;
    public float chanceToUseSpawner = 1f;
    public int currentSpawns;
    public Vector2 area = new Vector2(10f, 10f);
    public bool raycastPosition = true;
    public float rayLength = 100f;
    public float rayNearCutoff;
    public Vector3 rayDirectionOffset;
    public HelperFunctions.LayerType layerType;
    public bool syncTransforms;
    [SerializeReference]
    public List<PropSpawnerMod> modifiers = new List<PropSpawnerMod>();
    [SerializeReference]
    public List<PropSpawnerConstraint> constraints = new List<PropSpawnerConstraint>();
    [SerializeReference]
    public List<PropSpawnerConstraintPost> postConstraints = new List<PropSpawnerConstraintPost>();
    [SerializeReference]
    public List<PostSpawnBehavior> postSpawnBehaviors = new List<PostSpawnBehavior>();
    [SerializeReference]
    public List<IValidationConstraint> validationConstraints = new List<IValidationConstraint>();
    public List<GameObject> SpawnedProps = new List<GameObject>();

    public override IEnumerator Execute()
    {
        return SpawnNew(true);
    }

    public override void ExecuteImmediately()
    {
        IEnumerator routine = SpawnNew(true);
        while (routine.MoveNext())
        {
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Clear()
    {
        foreach (GameObject spawned in SpawnedProps)
        {
            if (spawned != null)
                UnityEngine.Object.DestroyImmediate(spawned);
        }
        SpawnedProps.Clear();
        currentSpawns = 0;
    }

    // Tries up to 1500 random points until the wanted number of props stands; each success waits a frame.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SpawnNew(bool clear)
    {
        if (clear)
            Clear();
        int targetSpawns = randomSpawns ? UnityEngine.Random.Range(minSpawnCount, nrOfSpawns + 1) : nrOfSpawns;
        List<GameObject> spawnedThisRun = new List<GameObject>();
        int successfulSpawns = 0;
        int attempts = 0;
        if (UnityEngine.Random.value > chanceToUseSpawner)
            yield break;
        while (attempts < 1500)
        {
            attempts++;
            if (successfulSpawns >= targetSpawns)
                break;
            if (TryToSpawn(successfulSpawns))
            {
                yield return null;
                successfulSpawns++;
                currentSpawns = successfulSpawns;
                GameObject latest = SpawnedProps.Count > 0 ? SpawnedProps[SpawnedProps.Count - 1] : null;
                if (latest != null && !spawnedThisRun.Contains(latest))
                    spawnedThisRun.Add(latest);
                if (syncTransforms && latest != null && latest.activeSelf)
                    Physics.SyncTransforms();
                if (successfulSpawns >= targetSpawns && spawnedThisRun.Count >= minSpawnCount)
                    attempts = int.MaxValue - 1;
            }
        }
        // A copy of an inactive prop stays inactive for its owner to activate; each such copy takes a frame.
        foreach (GameObject spawned in spawnedThisRun)
        {
            if (spawned == null || spawned.activeSelf)
                continue;
            yield return null;
        }
        yield return null;
        currentSpawns = successfulSpawns;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryToSpawn(int spawnIndex)
    {
        SpawnData spawnData = GetRandomPoint();
        if (spawnData == null)
            return false;
        foreach (PropSpawnerConstraint constraint in constraints)
        {
            if (constraint != null && !constraint.mute && !constraint.CheckConstraint(spawnData))
                return false;
        }
        foreach (IValidationConstraint validation in validationConstraints)
        {
            if (validation is PropSpawnerConstraint constraint && !constraint.mute && !constraint.CheckConstraint(spawnData))
                return false;
        }
        GameObject spawned = Spawn(spawnData);
        if (spawned == null)
            return false;
        foreach (PropSpawnerConstraintPost constraint in postConstraints)
        {
            if (constraint != null && !constraint.mute && !constraint.CheckConstraint(spawned, spawnData))
            {
                UnityEngine.Object.DestroyImmediate(spawned);
                return false;
            }
        }
        SpawnedProps.Add(spawned);
        foreach (PostSpawnBehavior behavior in postSpawnBehaviors)
        {
            if (behavior != null && !behavior.mute)
                behavior.RunBehavior(spawned);
        }
        if (syncTransforms)
            Physics.SyncTransforms();
        return true;
    }

    // A point in the area across the spawner's forward axis, cast forward onto whatever the layer mask hits.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual SpawnData GetRandomPoint()
    {
        Vector3 local = new Vector3(UnityEngine.Random.Range(-area.x, area.x) * 0.5f, UnityEngine.Random.Range(-area.y, area.y) * 0.5f, 0f);
        Vector3 origin = transform.TransformPoint(local);
        Vector3 direction = (transform.forward + transform.forward * rayNearCutoff + rayDirectionOffset).normalized;
        if (!raycastPosition)
            return new SpawnData { pos = origin, normal = -transform.forward, rayDir = direction, spawnerTransform = transform };
        RaycastHit hit = HelperFunctions.LineCheck(origin, origin + direction * (rayLength - rayNearCutoff), layerType, 0f, QueryTriggerInteraction.Ignore);
        if (hit.transform == null)
            return null;
        return new SpawnData { pos = hit.point, normal = hit.normal, rayDir = direction, hit = hit, spawnerTransform = transform };
    }

    public virtual GameObject GetPropToSpawn()
    {
        GameObject[] choices = overrideProps && overridePropsList != null ? overridePropsList.gameObjects : props;
        if (choices == null || choices.Length == 0)
            return null;
        return choices[UnityEngine.Random.Range(0, choices.Length)];
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject Spawn(SpawnData spawnData)
    {
        GameObject prefab = GetPropToSpawn();
        if (prefab == null)
            return null;
        GameObject spawned = HelperFunctions.SpawnPrefab(prefab, spawnData.pos, HelperFunctions.GetRandomRotationWithUp(Vector3.up), transform);
        foreach (PropSpawnerMod modifier in modifiers)
        {
            if (modifier != null && !modifier.mute)
                modifier.ModifyObject(spawned, spawnData);
        }
        return spawned;
    }
}
