// Stands in for the game's class Condor: the bird that circles, swoops on a scout, carries them off and drops them at its nest.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Condor : MonoBehaviour
{
    public enum CondorState
    {
        Looping,
        Swooping,
        Carrying,
        Returning
    }

    public PhotonView view;
    public Rigidbody rb;
    public Animator anim;
    public GameObject nest;
    public Transform dragToPoint;
    public Collider carryTrigger;
    public float radius = 30f;
    public float loopDuration = 20f;
    public float noiseStrength = 2f;
    public int seed;
    public float extraDrag = 1f;
    public float grabForce = 50f;
    public float swoopTime = 2f;
    public float scanCharacterSuccessDistance = 40f;
    public float headGrabMult = 1f;
    public float bodyGrabMult = 1f;
    public float carryTime = 5f;
    public float moveToNestSpeed = 10f;
    public float nestDropHeight = 5f;
    public float nestDropDistance = 3f;
    public float returnToLoopDistance = 5f;
    public float letGoForceFalloffTime = 1f;
    public AnimationCurve swoopCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);
    public CondorState state;
    public Vector3 _initPos;
    public Vector3 _lastPos;
    public Character _targetChar;
    public float stateTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (view == null) view = GetComponent<PhotonView>();
        if (rb == null) rb = GetComponent<Rigidbody>();
        _initPos = transform.position;
        _lastPos = _initPos;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        stateTime += Time.fixedDeltaTime;
        _lastPos = transform.position;
        switch (state)
        {
            case CondorState.Looping:
            {
                float angle = (Time.time + seed) / loopDuration * Mathf.PI * 2f;
                transform.position = _initPos + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                Character local = Character.localCharacter;
                if (local != null && view != null && view.IsMine && Vector3.Distance(local.Center, transform.position) < scanCharacterSuccessDistance)
                {
                    _targetChar = local;
                    SetState(CondorState.Swooping);
                }
                break;
            }
            case CondorState.Swooping:
                if (_targetChar == null) { GiveUp(); break; }
                transform.position = Vector3.Lerp(_lastPos, _targetChar.Center, swoopCurve.Evaluate(Mathf.Clamp01(stateTime / swoopTime)));
                if (stateTime >= swoopTime)
                {
                    _targetChar.data.carrierCondor = this;
                    SetState(CondorState.Carrying);
                }
                break;
            case CondorState.Carrying:
                if (_targetChar == null) { GiveUp(); break; }
                Vector3 target = nest != null ? nest.transform.position + Vector3.up * nestDropHeight : _initPos;
                transform.position = Vector3.MoveTowards(transform.position, target, moveToNestSpeed * Time.fixedDeltaTime);
                if (dragToPoint != null) _targetChar.transform.position = dragToPoint.position;
                if (stateTime >= carryTime || Vector3.Distance(transform.position, target) < nestDropDistance) GiveUp();
                break;
            case CondorState.Returning:
                transform.position = Vector3.MoveTowards(transform.position, _initPos, moveToNestSpeed * Time.fixedDeltaTime);
                if (Vector3.Distance(transform.position, _initPos) < returnToLoopDistance) SetState(CondorState.Looping);
                break;
        }
    }

    public void GiveUp()
    {
        if (_targetChar != null && _targetChar.data.carrierCondor == this) _targetChar.data.carrierCondor = null;
        _targetChar = null;
        SetState(CondorState.Returning);
    }

    private void SetState(CondorState next)
    {
        state = next;
        stateTime = 0f;
    }
}
