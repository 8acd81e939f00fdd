// Stands in for the game's class PlayerTrackParticles: keeps a particle effect over the observed scout on the chosen axes, inside its bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class PlayerTrackParticles : MonoBehaviour
{
    public GameObject fx;
    public Bounds bounds;
    public bool x = true;
    public bool y;
    public bool z = true;
    public Vector3 positionOffset;
    public float repositionDelta = 5f;

    public void LateUpdate()
    {
        Character observed = Character.observedCharacter;
        if (fx == null || observed == null)
            return;
        Vector3 target = observed.Center + positionOffset;
        fx.SetActive(bounds.size == Vector3.zero || bounds.Contains(target));
        Vector3 current = fx.transform.position;
        Vector3 wanted = new Vector3(x ? target.x : current.x, y ? target.y : current.y, z ? target.z : current.z);
        if (Vector3.Distance(current, wanted) > repositionDelta)
            fx.transform.position = wanted;
    }
}
