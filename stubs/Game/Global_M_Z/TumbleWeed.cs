// Stands in for the game's class TumbleWeed: a rolling weed pushed by the wind that knocks scouts over.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TumbleWeed : MonoBehaviour
{
    public PhotonView photonView;
    public float rollForce = 10f;
    public float powerMultiplier = 1f;
    public float collisionForce = 5f;
    public bool testFullPower;
    public Rigidbody rig;

    public void Awake()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
        if (rig == null)
            rig = GetComponent<Rigidbody>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (rig == null || photonView == null || !photonView.IsMine)
            return;
        WindChillZone wind = WindChillZone.instance;
        Vector3 direction = wind != null && wind.windActive ? wind.currentWindDirection : transform.forward;
        float power = testFullPower ? 1f : powerMultiplier;
        rig.AddForce(direction * rollForce * power, ForceMode.Acceleration);
    }
}
