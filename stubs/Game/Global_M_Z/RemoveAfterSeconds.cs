// Stands in for the game's class RemoveAfterSeconds: removes its object (over the network if asked) after a time, optionally shrinking away.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f;
    public bool photonRemove;
    public bool shrink;
    public float age;
    public Vector3 startScale;

    public void Start()
    {
        startScale = transform.localScale;
    }

    public void Update()
    {
        age += Time.deltaTime;
        if (shrink)
            transform.localScale = startScale * Mathf.Clamp01(1f - age / Mathf.Max(0.01f, seconds));
        if (age < seconds)
            return;
        PhotonView view = GetComponent<PhotonView>();
        if (photonRemove && view != null)
        {
            if (view.IsMine)
                PhotonNetwork.Destroy(gameObject);
        }
        else
        {
            UnityEngine.Object.Destroy(gameObject);
        }
    }
}
