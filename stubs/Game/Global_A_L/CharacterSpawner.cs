// Stands in for the game's class CharacterSpawner: spawns the scouts on the island (host, new, reconnecting and mini-run players) and revives the dead at the base camp.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;


public class CharacterSpawner : MonoBehaviour
{
    public PhotonView view;
    public Transform[] spawnPoints = Array.Empty<Transform>();
    public bool hasSpawnedHost;
    public Segment revivedAtSegment = (Segment)(-1);

    public bool ScoutsWereRevivedAtCurrentBaseCamp
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        get => MapHandler.BaseCampHasRevived;
    }

    private void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
    }

    private void Start()
    {
        if (PhotonNetwork.IsMasterClient || !PhotonNetwork.InRoom) SpawnHostCharacter();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (PhotonNetwork.IsMasterClient) UpdateBaseCampRevival();
    }

    // Host only: while a scout is dead and the scouts have moved on from the base camp's segment, the dead are brought
    // back at its scout statue. Nothing is revived in the last segment of a mini-run.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateBaseCampRevival()
    {
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map == null || MapHandler.BaseCampScoutStatue == null) return;
        bool anyDead = false;
        foreach (Character character in Character.AllCharacters)
            if (character != null && character.data.dead) anyDead = true;
        if (!anyDead) return;
        if (map.GetCurrentSegment() == Segment.Peak) return;
        Segment baseCamp = MapHandler.BaseCampScoutStatue.SegmentNumber;
        if (revivedAtSegment == baseCamp || ScoutsWereRevivedAtCurrentBaseCamp) return;
        revivedAtSegment = baseCamp;
        MapHandler.BaseCampScoutStatue.RespawnAllPlayersHere();
    }

    public Vector3 SpawnPosition(int index)
    {
        if (spawnPoints.Length == 0) return transform.position;
        Transform point = spawnPoints[Mathf.Abs(index) % spawnPoints.Length];
        return point != null ? point.position : transform.position;
    }

    public Character SpawnLocalCharacter(Vector3 position)
    {
        GameObject body = new GameObject("Character");
        body.transform.position = position;
        PhotonView characterView = body.AddComponent<PhotonView>();
        if (PhotonNetwork.InRoom) PhotonNetwork.AllocateViewID(characterView);
        // The scout's body: its rigidbody and the capsule that touches what it walks into.
        body.AddComponent<Rigidbody>();
        body.AddComponent<CapsuleCollider>().center = Vector3.up;
        return body.AddComponent<Character>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnHostCharacter()
    {
        if (hasSpawnedHost) return;
        hasSpawnedHost = true;
        SpawnLocalCharacter(SpawnPosition(0));
    }

    // Master: a player who joined mid-run is told where to spawn.
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (!PhotonNetwork.IsMasterClient || view == null) return;
        MapHandler map = Singleton<MapHandler>.Instance;
        Segment current = map != null ? map.GetCurrentSegment() : default(Segment);
        view.RPC(nameof(RPC_NewPlayerSpawn), newPlayer, current);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_NewPlayerSpawn(Segment segment, PhotonMessageInfo info)
    {
        if (Character.localCharacter != null) return;
        SpawnLocalCharacter(SpawnPosition((int)segment));
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ReconnectingPlayerSpawn(Segment segment, Vector3 position, bool dead, PhotonMessageInfo info)
    {
        if (Character.localCharacter != null) return;
        Character character = SpawnLocalCharacter(position);
        if (dead) SpawnDeadAtBaseCamp(true);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_MiniRunPlayerSpawn(Segment segment)
    {
        if (Character.localCharacter != null) return;
        SpawnLocalCharacter(SpawnPosition((int)segment));
    }

    // A scout who comes back dead waits at the base camp statue; the progress bar shows the
    // segment before the base camp as reached.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnDeadAtBaseCamp(bool reconnecting)
    {
        StartCoroutine(Routine());

        IEnumerator Routine()
        {
            while (Character.localCharacter == null || MapHandler.BaseCampScoutStatue == null) yield return null;
            Segment baseCamp = MapHandler.BaseCampScoutStatue.SegmentNumber;
            Segment previous = baseCamp - 1;
            Character local = Character.localCharacter;
            local.data.dead = true;
            local.transform.position = MapHandler.BaseCampScoutStatue.transform.position + Vector3.up * 2f;
            if (reconnecting && previous >= 0)
            {
                MountainProgressHandler progress = Singleton<MountainProgressHandler>.Instance;
                if (progress != null) progress.JumpToSegment((int)previous, 0f);
            }
        }
    }
}
