// Stands in for the game's class Mob: a networked creature that wakes up, moves with its rigidbody and is removed with its view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Mob : MonoBehaviour
{
    public enum MobState
    {
        Dormant,
        Idle,
        Chasing,
        Attacking,
        Dead
    }

    public MobState _mobState;
    public PhotonView photonView;
    public Rigidbody rig;
    public bool started;
    public float lifetime;

    // The mob holds its rigidbody from the moment it exists.
    public void Awake()
    {
        rig = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
        started = true;
        MobManager manager = MobManager.instance;
        if (manager != null && !manager.mobs.Contains(this))
            manager.mobs.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (started)
            lifetime += Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (rig != null && !rig.isKinematic && rig.position.y < -1000f)
            rig.isKinematic = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        MobManager manager = MobManager.instance;
        if (manager != null)
            manager.mobs.Remove(this);
    }
}
