// Stands in for the game's class RopeAnchor: the point a rope hangs from, shown as a ghost until placed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RopeAnchor : MonoBehaviour
{
    public PhotonView photonView;
    public Transform anchorPoint;
    public GameObject normalPart;
    public GameObject ghostPart;
    public bool ghost;

    public void Awake()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
        if (anchorPoint == null)
            anchorPoint = transform;
    }

    public void SetGhost(bool value)
    {
        ghost = value;
        if (normalPart != null)
            normalPart.SetActive(!value);
        if (ghostPart != null)
            ghostPart.SetActive(value);
    }
}
