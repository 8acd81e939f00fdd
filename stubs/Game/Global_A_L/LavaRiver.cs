// Stands in for the game's class LavaRiver: simulates a flow down the terrain from its source, then builds the river along the path.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class LavaRiver : CustomSpawnCondition
{
    [Serializable]
    public struct RiverFrame
    {
        public Vector3 position;
        public Vector3 forward;
        public Vector3 up;
    }

    public float spawnVel = 5f;
    public float gravity = 9.81f;
    public float wallStick = 0.1f;
    public float drag = 0.1f;
    public float timeStep = 0.05f;
    public float maxLength = 200f;
    public float prefDistancePerFrame = 2f;
    public int maxSteps = 2000;
    public bool spawnLights = true;
    public int stepsAlongSpline = 10;
    public GameObject endRock;
    public GameObject splash;
    public GameObject spawnAlongSpline;
    public GameObject[] detailsAlongSpline = Array.Empty<GameObject>();
    public GameObject lightPrefab;
    public Transform splineObjectParent;
    public List<RiverFrame> frames = new List<RiverFrame>();

    // Runs the flow down the terrain; the spawn is allowed when the flow found a path.
    public override bool CheckCondition(PropSpawner.SpawnData data)
    {
        frames.Clear();
        Vector3 position = transform.position;
        Vector3 velocity = transform.forward * spawnVel;
        Vector3 up = Vector3.up;
        float travelled = 0f;
        float sinceFrame = float.MaxValue;
        for (int step = 0; step < maxSteps && travelled < maxLength; step++)
        {
            velocity += Vector3.down * gravity * timeStep;
            velocity *= 1f - Mathf.Clamp01(drag * timeStep);
            Vector3 next = position + velocity * timeStep;
            RaycastHit hit = HelperFunctions.LineCheck(position + up * wallStick, next - up * wallStick, HelperFunctions.LayerType.TerrainMap, 0f, QueryTriggerInteraction.Ignore);
            if (hit.collider != null)
            {
                up = hit.normal;
                next = hit.point + up * wallStick;
                velocity = Vector3.ProjectOnPlane(velocity, up);
            }
            float moved = Vector3.Distance(position, next);
            travelled += moved;
            sinceFrame += moved;
            position = next;
            if (sinceFrame >= prefDistancePerFrame && velocity.sqrMagnitude > 1e-6f)
            {
                frames.Add(new RiverFrame { position = position, forward = velocity.normalized, up = up });
                sinceFrame = 0f;
            }
        }
        return frames.Count >= 2;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Apply()
    {
        Clear();
        if (frames.Count < 2) return;
        addAlongSpline();
        SpawnItemsAlongSpline();
        if (spawnLights) AddLights();
        RiverFrame last = frames[frames.Count - 1];
        if (endRock != null) Instantiate(endRock, last.position, Quaternion.LookRotation(last.forward, last.up), splineObjectParent);
        if (splash != null) Instantiate(splash, last.position, Quaternion.LookRotation(last.forward, last.up), splineObjectParent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void addAlongSpline()
    {
        if (spawnAlongSpline == null) return;
        for (int index = 0; index < frames.Count; index += Mathf.Max(1, stepsAlongSpline))
            Instantiate(spawnAlongSpline, frames[index].position, Quaternion.LookRotation(frames[index].forward, frames[index].up), splineObjectParent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnItemsAlongSpline()
    {
        if (detailsAlongSpline.Length == 0) return;
        for (int index = 0; index < frames.Count; index += Mathf.Max(1, stepsAlongSpline))
        {
            GameObject detail = detailsAlongSpline[index % detailsAlongSpline.Length];
            if (detail != null) Instantiate(detail, frames[index].position, Quaternion.LookRotation(frames[index].forward, frames[index].up), splineObjectParent);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddLights()
    {
        if (lightPrefab == null) return;
        for (int index = 0; index < frames.Count; index += Mathf.Max(1, stepsAlongSpline * 2))
            Instantiate(lightPrefab, frames[index].position + frames[index].up, Quaternion.identity, splineObjectParent);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear()
    {
        if (splineObjectParent == null) return;
        for (int index = splineObjectParent.childCount - 1; index >= 0; index--)
            DestroyImmediate(splineObjectParent.GetChild(index).gameObject);
    }
}
