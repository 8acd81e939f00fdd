// Stands in for the game's class Tornado: wanders between its spawner's points, pulls scouts in and lifts them, then dies out.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Tornado : MonoBehaviour
{
    public PhotonView view;
    public Transform targetParent;
    public Transform target;
    public GameObject tornadoSFX;
    public float force = 20f;
    public float range = 30f;
    public float captureDistance = 5f;
    public float tornadoLifetimeMin = 30f;
    public float tornadoLifetimeMax = 60f;
    public AnimationCurve inStrC = AnimationCurve.Linear(0f, 1f, 1f, 0f);
    public AnimationCurve upStrC = AnimationCurve.Linear(0f, 1f, 1f, 0f);
    public float lifetime;
    public float speed = 5f;

    public void Awake()
    {
        if (view == null)
            view = GetComponent<PhotonView>();
        lifetime = UnityEngine.Random.Range(tornadoLifetimeMin, tornadoLifetimeMax);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_InitTornado(int targetViewID)
    {
        PhotonView spawnerView = PhotonNetwork.GetPhotonView(targetViewID);
        if (spawnerView != null)
            targetParent = spawnerView.transform.Find("TornadoPoints");
    }

    [PunRPC]
    public void RPCA_SyncTornado(Vector3 position, float remaining)
    {
        transform.position = position;
        lifetime = remaining;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TargetSelection()
    {
        if (targetParent == null || targetParent.childCount == 0)
            return;
        target = targetParent.GetChild(UnityEngine.Random.Range(0, targetParent.childCount));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (target == null || Vector3.Distance(transform.position, target.position) < 2f)
            TargetSelection();
        if (target != null)
            transform.position = Vector3.MoveTowards(transform.position, target.position, speed * Time.deltaTime);
        if (view == null || !view.IsMine)
            return;
        lifetime -= Time.deltaTime;
        if (lifetime <= 0f)
            PhotonNetwork.Destroy(gameObject);
    }

    // Scouts in range are pulled in by the inward curve and lifted by the upward one, both by distance.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            if (character == null)
                continue;
            Vector3 offset = transform.position - character.Center;
            float distance = offset.magnitude;
            if (distance > range)
                continue;
            float t = distance / range;
            Rigidbody body = character.GetComponent<Rigidbody>();
            if (body != null)
                body.AddForce((offset.normalized * inStrC.Evaluate(t) + Vector3.up * upStrC.Evaluate(t)) * force, ForceMode.Acceleration);
        }
    }
}
