// Stands in for the game's class MushroomZombie: a shambling mushroom-covered scout that wakes near players, chases and bites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MushroomZombie : MonoBehaviour
{
    public PhotonView view;
    public MushroomZombieSpawner spawner;
    public bool isNPCZombie = true;
    public float distanceToEnable = 60f;
    public float distanceBeforeWakeup = 15f;
    public float lookAngleBeforeWakeup = 45f;
    public float initialWakeUpTime = 2f;
    public float distanceBeforeChase = 25f;
    public float chaseTimeBeforeSprint = 3f;
    public float zombieSprintDistance = 10f;
    public float zombieLungeDistance = 3f;
    public float lungeTime = 0.5f;
    public float lungeRecoveryTime = 1.5f;
    public float reachForce = 10f;
    public float biteInitialInjury = 0.1f;
    public float biteInitialSpores = 0.1f;
    public float biteSporesPerSecond = 0.05f;
    public float biteDelayBeforeSpores = 1f;
    public float totalBiteSporesTime = 5f;
    public float biteStunTime = 1f;
    public float lifetime = 300f;
    public Vector2 minMaxMushroomGrowTime = new Vector2(10f, 20f);
    public float age;
    public bool awake;

    public void Awake()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
    }

    // Wakes when a living scout comes close; despawns after its lifetime on the owner.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        age += Time.deltaTime;
        if (!awake)
        {
            foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
            {
                if (character != null && !character.data.dead && Vector3.Distance(character.Center, transform.position) < distanceBeforeWakeup)
                    awake = true;
            }
        }
        if (age > lifetime && view != null && view.IsMine)
            PhotonNetwork.Destroy(gameObject);
    }
}
