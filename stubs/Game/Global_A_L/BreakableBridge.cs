// Stands in for the game's class BreakableBridge: a hanging bridge that shakes and falls when too many people stand on it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;


public class BreakableBridge : MonoBehaviour
{
    public PhotonView photonView;
    public Transform fullMesh;
    public SFX_Instance[] breakSfx = Array.Empty<SFX_Instance>();
    public float fallTime = 3f;
    public float startShakeDistance = 10f;
    public float startShakeAmount = 5f;
    public float climbingScreenShake = 2f;
    public float screenShakeTickTime = 0.2f;
    public int holdsPeople = 2;
    public int peopleOnBridge;
    public bool isShaking;
    public bool fallen;
    public float shakeTime;
    public float nextScreenShake;
    public readonly Dictionary<Character, float> touching = new Dictionary<Character, float>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        foreach (CollisionModifier modifier in GetComponentsInChildren<CollisionModifier>(true))
            modifier.onCollide += OnBridgeCollision;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void NetworkStart()
    {
        if (PhotonNetwork.IsMasterClient && photonView != null)
            photonView.RPC(nameof(SyncHoldsPeopleRPC), RpcTarget.Others, holdsPeople);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (fallen || !isShaking) return;
        shakeTime += Time.deltaTime;
        if (fullMesh != null) fullMesh.localPosition = UnityEngine.Random.insideUnitSphere * 0.05f * shakeTime;
        if (Character.localCharacter != null && Time.time >= nextScreenShake &&
            Vector3.Distance(Character.localCharacter.Center, transform.position) < startShakeDistance)
        {
            nextScreenShake = Time.time + screenShakeTickTime;
            if (GamefeelHandler.instance != null) GamefeelHandler.instance.AddPerlinShake(climbingScreenShake, 0.2f, 15f);
        }
        if (shakeTime >= fallTime && PhotonNetwork.IsMasterClient)
        {
            if (photonView != null) photonView.RPC(nameof(Fall_Rpc), RpcTarget.All);
            else Fall_Rpc();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        List<Character> gone = new List<Character>();
        foreach (KeyValuePair<Character, float> contact in touching)
            if (contact.Key == null || Time.time - contact.Value > 0.25f) gone.Add(contact.Key);
        foreach (Character character in gone) touching.Remove(character);
        peopleOnBridge = touching.Count;
        if (!isShaking && !fallen && peopleOnBridge > holdsPeople && PhotonNetwork.IsMasterClient)
        {
            if (photonView != null) photonView.RPC(nameof(ShakeBridge_Rpc), RpcTarget.All);
            else ShakeBridge_Rpc();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnBridgeCollision(Character character, CollisionModifier modifier, Collision collision, Bodypart bodypart)
    {
        if (character != null) touching[character] = Time.time;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShakeBridge_Rpc()
    {
        isShaking = true;
        shakeTime = 0f;
        if (GamefeelHandler.instance != null && Character.localCharacter != null &&
            Vector3.Distance(Character.localCharacter.Center, transform.position) < startShakeDistance)
            GamefeelHandler.instance.AddPerlinShake(startShakeAmount, 0.5f, 15f);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall_Rpc()
    {
        fallen = true;
        isShaking = false;
        foreach (SFX_Instance sound in breakSfx)
            if (sound != null) sound.Play(transform.position);
        gameObject.SetActive(false);
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncHoldsPeopleRPC(int holds)
    {
        holdsPeople = holds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (PhotonNetwork.IsMasterClient && photonView != null)
            photonView.RPC(nameof(SyncHoldsPeopleRPC), newPlayer, holdsPeople);
    }
}
