// Stands in for the game's class RopeAnchorWithRope: an anchor that spools its own rope out when spawned.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RopeAnchorWithRope : MonoBehaviour
{
    public RopeAnchor anchor;
    public GameObject ropePrefab;
    public GameObject ropeInstance;
    public Rope rope;
    public float ropeSegmentLength = 10f;
    public float spoolOutTime = 2f;

    public void Start()
    {
        if (anchor == null)
            anchor = GetComponent<RopeAnchor>();
        if (PhotonNetwork.IsMasterClient && rope == null)
            SpawnRope();
    }

    // Binds the rope this anchor spawned on every client and hangs it from the anchor.
    [PunRPC]
    public void AttachToAnchor_Rpc(PhotonView ropeView)
    {
        rope = ropeView != null ? ropeView.GetComponent<Rope>() : null;
        ropeInstance = rope != null ? rope.gameObject : null;
        if (rope != null && anchor != null)
            rope.AttachToAnchor_Rpc(anchor.photonView);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnRope()
    {
        if (ropePrefab == null || anchor == null)
            return;
        Vector3 position = anchor.anchorPoint != null ? anchor.anchorPoint.position : transform.position;
        ropeInstance = PhotonNetwork.Instantiate(ropePrefab.name, position, transform.rotation);
        rope = ropeInstance != null ? ropeInstance.GetComponent<Rope>() : null;
        if (rope == null || rope.photonView == null)
            return;
        rope.photonView.RPC(nameof(Rope.AttachToAnchor_Rpc), RpcTarget.AllBuffered, anchor.photonView);
    }
}
