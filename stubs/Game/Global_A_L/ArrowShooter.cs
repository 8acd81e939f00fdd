// Stands in for the game's class ArrowShooter: a wall trap that fires an arrow down its line at the first character in range, which it injures and knocks back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class ArrowShooter : MonoBehaviour
{
    public PhotonView view;
    public Transform shooter;
    public Vector3 pos;
    public Vector3 forward;
    public float range = 30f;
    public float reloadTime = 3f;
    public float knockback = 20f;
    public GameObject arrowPrefab;
    public ParticleSystem trailParticles;
    public ParticleSystem firedParticles;
    public ParticleSystem emptyParticles;
    public LineRenderer lineRenderer;
    public Material colorblindLineMaterial;
    public SFX_Instance[] shotSFX = Array.Empty<SFX_Instance>();
    public int ammo = -1;
    public bool reloading;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
        if (shooter == null) shooter = transform;
        pos = shooter.position;
        forward = shooter.forward;
        DrawWarningLine();
        SpawnWarningArrow();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (reloading || !PhotonNetwork.IsMasterClient) return;
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null) continue;
            Vector3 offset = character.Center - pos;
            float along = Vector3.Dot(offset, forward);
            if (along < 0f || along > range || (offset - forward * along).magnitude > 0.5f) continue;
            if (ammo == 0)
            {
                if (emptyParticles != null) emptyParticles.Play();
                return;
            }
            if (ammo > 0) ammo--;
            if (view != null) view.RPC(nameof(FireArrowVisuals_RPC), RpcTarget.All, along);
            else FireArrowVisuals_RPC(along);
            character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Injury, 0.25f);
            character.AddForce(forward * knockback);
            StartCoroutine(Reload());
            return;
        }
    }

    private IEnumerator Reload()
    {
        reloading = true;
        yield return new WaitForSeconds(reloadTime);
        reloading = false;
        SpawnWarningArrow();
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FireArrowVisuals_RPC(float distance)
    {
        if (firedParticles != null) firedParticles.Play();
        if (trailParticles != null)
        {
            ParticleSystem trail = Instantiate(trailParticles, pos, Quaternion.LookRotation(forward));
            trail.Play();
        }
        foreach (SFX_Instance sound in shotSFX)
            if (sound != null) sound.Play(pos);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SpawnWarningArrow()
    {
        if (arrowPrefab == null) return;
        GameObject arrow = Instantiate(arrowPrefab, pos, Quaternion.LookRotation(forward));
        arrow.transform.SetParent(transform, true);
    }

    public void DrawWarningLine()
    {
        if (lineRenderer == null) return;
        Transform space = lineRenderer.transform;
        lineRenderer.positionCount = 2;
        lineRenderer.SetPosition(0, lineRenderer.useWorldSpace ? pos : space.InverseTransformPoint(pos));
        Vector3 end = pos + forward * range;
        lineRenderer.SetPosition(1, lineRenderer.useWorldSpace ? end : space.InverseTransformPoint(end));
    }
}
