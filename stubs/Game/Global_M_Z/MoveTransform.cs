// Stands in for the game's class MoveTransform: moves its object at a constant velocity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MoveTransform : MonoBehaviour
{
    public Vector3 velocity;

    public void Update()
    {
        transform.position += velocity * Time.deltaTime;
    }
}
