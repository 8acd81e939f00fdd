// Stands in for the game's class MultipleGroundPoints: settles an object on the ground using several feet at once.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class MultipleGroundPoints : MonoBehaviour
{
    public HelperFunctions.LayerType layerType;
    public Transform[] points = Array.Empty<Transform>();

    public void Start()
    {
        float lowest = float.MaxValue;
        foreach (Transform point in points)
        {
            RaycastHit hit = HelperFunctions.LineCheck(point.position + Vector3.up * 2f, point.position - Vector3.up * 10f, layerType, 0f, QueryTriggerInteraction.Ignore);
            if (hit.transform != null)
                lowest = Mathf.Min(lowest, point.position.y - hit.point.y);
        }
        if (lowest != float.MaxValue)
            transform.position -= Vector3.up * lowest;
    }
}
