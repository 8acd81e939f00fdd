// Stands in for the game's class MovingLava: lava whose surface rises and falls over time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MovingLava : MonoBehaviour
{
    public float amplitude = 1f;
    public float period = 10f;
    public Vector3 start;

    public void Start()
    {
        start = transform.position;
    }

    public void Update()
    {
        transform.position = start + Vector3.up * Mathf.Sin(Time.time * Mathf.PI * 2f / Mathf.Max(0.01f, period)) * amplitude;
    }
}
