// Stands in for the game's class Beetle: the rolling beetle mob that bonks nearby characters.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Beetle : Mob
{
    public Transform mesh;
    public Transform visuals;
    public Animator anim;
    public Transform bonkPoint;
    public float bonkForce = 50f;
    public float bonkForceUp = 20f;
    public float bonkRange = 1.5f;
    public float ragdollTime = 1f;
    public Vector2 allBeetlesIgnoreAfterAttackTime = new Vector2(1f, 2f);
    public float movementSpeed = 3f;
    public float turnRate = 5f;
    public float aggroDistance = 15f;
    public float targetSwitchCooldown = 2f;
    public float targetCheckCooldown = 0.5f;
    public float closeToTargetFactor = 1f;
    public float overShootFactor = 1f;
    public float attackStartDistance = 4f;
    public float attackDistance = 2f;
    public float attackCooldown = 2f;
    public float postAttackRest = 1f;
    public float whiffRefund = 0.5f;
    public float maxVelocityToStartFlipping = 1f;
    public float minTimeToStartFlipping = 1f;
    public float maxStandingAngle = 60f;
    public float moveTimeBeforeAttack = 0.5f;
    public float spring = 10f;
    public float drag = 1f;
    public float attackTime = 0.5f;
    public float attackAngle = 30f;
    public float sleepDistance = 60f;
    public bool sleeping;
    public bool attacking;
    public bool hasBrain = true;
    public bool forceNoMovement;
    public float inRangeForAttackTime;
}
