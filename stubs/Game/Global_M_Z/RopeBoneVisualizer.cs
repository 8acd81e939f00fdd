// Stands in for the game's class RopeBoneVisualizer: bends a skinned rope's bones along the synced rope segments, curling the rest in the spool.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using pworld.Scripts.Extensions;

public partial class RopeBoneVisualizer : MonoBehaviour
{
    public PhotonView view;
    public Transform StartTransform;
    public GameObject boneRoot;
    public Transform[] bones = Array.Empty<Transform>();
    public List<RopeSyncData.SegmentData> fullPositionData = new List<RopeSyncData.SegmentData>();
    public Material ropeMaterial;
    public Material ghostMaterial;
    public float segmentMod = 1f;
    public bool withRotOfStartPos;
    public float spoolRadius = 0.2f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (bones.Length > 0 && StartTransform != null)
            RenderInSpool();
    }

    // Bones with synced data follow their segment; the remaining bones coil around the spool under the start point.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RenderInSpool()
    {
        float turn = segmentMod * 30f;
        for (int i = 0; i < bones.Length; i++)
        {
            Transform bone = bones[i];
            Vector3 y = withRotOfStartPos ? StartTransform.up : Vector3.up;
            if (i >= fullPositionData.Count)
            {
                Quaternion around = Quaternion.AngleAxis(turn * i, y);
                y = around * Vector3.forward;
                bone.position = StartTransform.position + y * spoolRadius;
                bone.rotation = ExtQuaternion.LookRotationPrioUp(Vector3.up, -y);
                continue;
            }
            bone.position = fullPositionData[i].position;
            y = i + 1 < fullPositionData.Count ? fullPositionData[i + 1].position - bone.position : bone.forward;
            bone.rotation = ExtQuaternion.LookRotationPrioUp(y, -ExtQuaternion.GetUp(fullPositionData[i].rotation));
        }
    }
}
