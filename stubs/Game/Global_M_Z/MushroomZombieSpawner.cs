// Stands in for the game's class MushroomZombieSpawner: spawns one mushroom zombie once a player comes near enough.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MushroomZombieSpawner : MonoBehaviour
{
    public MushroomZombie mushroomZombiePrefab;
    public MushroomZombie spawnedZombie;
    public bool spawned;
    public bool cullRandomly;
    public float cullChance = 0.5f;
    public float spawnDistance = 50f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (cullRandomly && UnityEngine.Random.value < cullChance)
            spawned = true;
    }

    public void Update()
    {
        if (!spawned && PhotonNetwork.IsMasterClient && ReadyToSpawn())
            Spawn();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool ReadyToSpawn()
    {
        if (spawned || mushroomZombiePrefab == null)
            return false;
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character != null && Vector3.Distance(character.Center, transform.position) < spawnDistance)
                return true;
        }
        return false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        spawned = true;
        GameObject zombie = PhotonNetwork.InstantiateRoomObject(mushroomZombiePrefab.gameObject.name, transform.position, transform.rotation);
        if (zombie == null)
            return;
        spawnedZombie = zombie.GetComponent<MushroomZombie>();
        if (spawnedZombie != null)
            spawnedZombie.spawner = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (spawnedZombie != null)
            spawnedZombie.spawner = null;
    }
}
