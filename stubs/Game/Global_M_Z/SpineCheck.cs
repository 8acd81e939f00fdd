// Stands in for the game's class SpineCheck: drops each bone of a spine onto the ground below it so a creature lies on the terrain.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class SpineCheck : MonoBehaviour
{
    public Transform spine;
    public HelperFunctions.LayerType layerType;
    public float checkHeight = 5f;

    public void Start()
    {
        if (spine == null)
            return;
        for (int i = 0; i < spine.childCount; i++)
        {
            Transform bone = spine.GetChild(i);
            RaycastHit hit = HelperFunctions.LineCheck(bone.position + Vector3.up * checkHeight, bone.position - Vector3.up * checkHeight, layerType, 0f, QueryTriggerInteraction.Ignore);
            if (hit.transform != null)
                bone.position = hit.point;
        }
    }
}
