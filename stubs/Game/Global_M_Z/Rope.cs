// Stands in for the game's class Rope: a networked rope of jointed segments that scouts climb; it can hang from an anchor or detach.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Rope : MonoBehaviour
{
    public enum ATTACHMENT
    {
        NONE = 0,
        None = 0,
        Anchored,
        Held
    }

    public PhotonView photonView;
    public GameObject ropeSegmentPrefab;
    public GameObject remoteSegmentPrefab;
    public int MaxSegments = 40;
    public float Segments;
    public float spacing = 0.5f;
    public float climberGravity = 10f;
    public float slurpTime = 0.5f;
    public bool antigrav;
    public bool isHelicopterRope;
    public bool creatorLeft;
    public ATTACHMENT attachmenState;
    public List<Character> charactersClimbing = new List<Character>();
    public List<Transform> segments = new List<Transform>();
    public RopeAnchor attachedToAnchor;
    public float detachTimer = -1f;

    public void Awake()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
    }

    public List<Transform> GetRopeSegments()
    {
        return segments;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (detachTimer < 0f)
            return;
        detachTimer -= Time.deltaTime;
        if (detachTimer <= 0f)
        {
            detachTimer = -1f;
            attachmenState = ATTACHMENT.NONE;
            attachedToAnchor = null;
        }
    }

    // Pulls the first segment to the anchor and keeps the rest no further than the spacing apart.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (attachmenState == ATTACHMENT.Anchored && attachedToAnchor != null && segments.Count > 0 && attachedToAnchor.anchorPoint != null)
            segments[0].position = attachedToAnchor.anchorPoint.position;
        for (int i = 1; i < segments.Count; i++)
        {
            Vector3 offset = segments[i].position - segments[i - 1].position;
            if (offset.magnitude > spacing)
                segments[i].position = segments[i - 1].position + offset.normalized * spacing;
        }
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AttachToAnchor_Rpc(PhotonView anchorView)
    {
        attachedToAnchor = anchorView != null ? anchorView.GetComponent<RopeAnchor>() : null;
        attachmenState = attachedToAnchor != null ? ATTACHMENT.Anchored : ATTACHMENT.NONE;
    }

    [PunRPC]
    public void Detach_Rpc(float segmentLength)
    {
        detachTimer = Mathf.Max(0.01f, segmentLength * slurpTime);
    }

    // Removes every segment; a networked clear also forgets who is climbing.
    public void Clear(bool alsoClimbers)
    {
        foreach (Transform segment in segments)
        {
            if (segment != null)
                UnityEngine.Object.Destroy(segment.gameObject);
        }
        segments.Clear();
        if (alsoClimbers)
            charactersClimbing.Clear();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient)
    {
        if (creatorLeft && PhotonNetwork.IsMasterClient)
            creatorLeft = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnOwnershipTransfered(PhotonView targetView, Photon.Realtime.Player previousOwner)
    {
        if (targetView == photonView)
            creatorLeft = false;
    }
}
