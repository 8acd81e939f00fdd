// Stands in for the game's class PhysicsSyncer: sends a rigidbody's pose to the other clients and eases remote copies towards it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class PhysicsSyncer : MonoBehaviour
{
    public bool shouldSync = true;
    public bool overrideTargetRigTransform;
    public Transform targetRigTransformOverride;
    public float maxAngleChangePerSecond = 360f;
    public Vector3 targetPosition;
    public Quaternion targetRotation = Quaternion.identity;

    public Transform Target => overrideTargetRigTransform && targetRigTransformOverride != null ? targetRigTransformOverride : transform;

    public void FixedUpdate()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (!shouldSync || view == null || view.IsMine)
            return;
        Target.position = Vector3.Lerp(Target.position, targetPosition, 0.5f);
        Target.rotation = Quaternion.RotateTowards(Target.rotation, targetRotation, maxAngleChangePerSecond * Time.fixedDeltaTime);
    }
}
