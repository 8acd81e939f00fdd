// Stands in for the game's class ClimbModifierSurface: a climbable surface that changes climbing speed, stamina, slip or status.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class ClimbModifierSurface : MonoBehaviour
{
    public bool onlySlideDown;
    public float slipModifier;
    public bool applyStatus;
    public CharacterAfflictions.STATUSTYPE statusType;
    public bool applyPetrify;
    public float statusAmount = 0.5f;
    public float statusCooldown = 0.5f;
    public bool staticClimbCost;
    public Action<Character> onClimbAction;
    public bool hasAlwaysClimbableRange;
    public float alwaysClimbableRange;
    public float speedMultiplier = 1f;
    public float staminaUsageMultiplier = 1f;
    public float lastStatusTime = float.NegativeInfinity;

    // Called while a scout climbs on this surface.
    public void OnClimb(Character character)
    {
        onClimbAction?.Invoke(character);
        if (!applyStatus || character == null || Time.time - lastStatusTime < statusCooldown) return;
        lastStatusTime = Time.time;
        character.refs.afflictions.AddStatus(statusType, statusAmount, false, true, true, false, false);
    }
}
