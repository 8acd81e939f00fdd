// Stands in for the game's class JungleVine: a climbable vine (or rope bridge) strung between two points, built over the network.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class JungleVine : MonoBehaviour, IInteractible
{
    public enum ColliderType
    {
        Straight,
        Smooth
    }

    public PhotonView photonView;
    public float meshLength = 1f;
    public int vineType;
    public string displayName = "Vine";
    public bool connectsPlatforms;
    public ColliderType colliderType = ColliderType.Smooth;
    public float minDown = 1f;
    public float maxDown = 3f;
    public float colliderOffset;
    public Vector2 boxShape = new Vector2(0.3f, 0.3f);
    public Material[] bannedMaterial = Array.Empty<Material>();
    public float minDist = 5f;
    public float maxDist = 30f;
    public float maxHeightDifference = 10f;
    public TreePlatform startTreePlatform;
    public TreePlatform endTreePlatform;
    public Transform colliderRoot;
    public Vector3 start;
    public Vector3 end;
    public float hang;
    public bool built;

    private void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    // A vine may span from one point to another when nothing blocks the sagging line between them.
    public static bool CheckVinePath(Vector3 from, Vector3 to, float hang, ref Vector3 mid, int layerMask)
    {
        mid = (from + to) * 0.5f + Vector3.up * hang;
        int mask = layerMask != 0 ? layerMask : HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap).value;
        Vector3 first = mid - from;
        Vector3 second = to - mid;
        return !Physics.Raycast(from, first.normalized, first.magnitude, mask) && !Physics.Raycast(mid, second.normalized, second.magnitude, mask);
    }

    // Builds the vine here, on this client, as the level's generation does on each client.
    public void ForceBuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid) => BuildVine(from, to, hang, mid);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ForceBuildVine_RPC(Vector3 from, Vector3 to, float hang, Vector3 mid) => BuildVine(from, to, hang, mid);

    private void BuildVine(Vector3 from, Vector3 to, float hang, Vector3 mid)
    {
        start = from;
        end = to;
        this.hang = hang;
        if (colliderRoot == null)
        {
            colliderRoot = new GameObject("Colliders").transform;
            colliderRoot.SetParent(transform, false);
        }
        for (int index = colliderRoot.childCount - 1; index >= 0; index--) DestroyImmediate(colliderRoot.GetChild(index).gameObject);
        float length = Vector3.Distance(from, to);
        int segments = Mathf.Max(2, Mathf.CeilToInt(length / Mathf.Max(0.1f, meshLength)));
        Vector3 previous = from;
        for (int index = 1; index <= segments; index++)
        {
            float t = (float)index / segments;
            Vector3 point = Vector3.Lerp(Vector3.Lerp(from, mid, t), Vector3.Lerp(mid, to, t), t);
            if (connectsPlatforms && (index == 1 || index == segments)) { previous = point; continue; }
            GameObject piece = new GameObject("Collider " + index);
            piece.transform.SetParent(colliderRoot, false);
            piece.transform.position = (previous + point) * 0.5f + Vector3.up * colliderOffset;
            if (point != previous) piece.transform.rotation = Quaternion.LookRotation(point - previous);
            BoxCollider box = piece.AddComponent<BoxCollider>();
            box.size = new Vector3(boxShape.x, boxShape.y, Vector3.Distance(previous, point));
            previous = point;
        }
        built = true;
    }

    // Picks the two closest platforms that a vine can span and builds the vine between them.
    public void PickTreePlatforms(List<TreePlatform> platforms)
    {
        float best = float.MaxValue;
        for (int a = 0; a < platforms.Count; a++)
        {
            for (int b = a + 1; b < platforms.Count; b++)
            {
                if (platforms[a] == null || platforms[b] == null || platforms[a].connectedPlatforms.Contains(platforms[b])) continue;
                Vector3 from = platforms[a].transform.position;
                Vector3 to = platforms[b].transform.position;
                float distance = Vector3.Distance(from, to);
                Vector3 mid = default;
                if (distance < minDist || distance > maxDist || distance >= best || Mathf.Abs(from.y - to.y) > maxHeightDifference) continue;
                if (!CheckVinePath(from, to, -UnityEngine.Random.Range(minDown, maxDown), ref mid, 0)) continue;
                best = distance;
                startTreePlatform = platforms[a];
                endTreePlatform = platforms[b];
            }
        }
        if (startTreePlatform == null || endTreePlatform == null) return;
        startTreePlatform.connectedPlatforms.Add(endTreePlatform);
        endTreePlatform.connectedPlatforms.Add(startTreePlatform);
        Vector3 start = startTreePlatform.transform.position;
        Vector3 stop = endTreePlatform.transform.position;
        transform.position = start;
        BuildVine(start, stop, -minDown, (start + stop) * 0.5f - Vector3.up * minDown);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return built && interactor != null && !interactor.data.dead;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor)) return;
        interactor.data.isRopeClimbing = true;
    }
}
