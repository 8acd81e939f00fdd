// Stands in for the game's class Rotate: spins a transform about an axis.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Rotate : MonoBehaviour
{
    public Transform tf;
    public Vector3 axis = Vector3.up;
    public float speed = 90f;

    public void Update()
    {
        Transform target = tf != null ? tf : transform;
        target.Rotate(axis, speed * Time.deltaTime);
    }
}
