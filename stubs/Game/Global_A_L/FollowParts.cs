// Stands in for the game's classes FollowTransform and FollowBodypart: keep an object on a target transform or a scout's body part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FollowTransform : MonoBehaviour
{
    public Transform target;

    private void LateUpdate()
    {
        if (target != null) transform.SetPositionAndRotation(target.position, target.rotation);
    }
}

public class FollowBodypart : MonoBehaviour
{
    public Bodypart bodypart;

    private void LateUpdate()
    {
        if (bodypart != null) transform.SetPositionAndRotation(bodypart.transform.position, bodypart.transform.rotation);
    }
}
