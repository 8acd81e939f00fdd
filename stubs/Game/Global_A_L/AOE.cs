// Stands in for the game's class AOE: an area effect that knocks back and afflicts characters in range when it explodes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class AOE : MonoBehaviour
{
    public bool auto;
    public bool onEnable = true;
    public bool useSingleDirection;
    public Transform singleDirectionForwardTF;
    public bool hasAffliction;
    public Peak.Afflictions.Affliction affliction;
    public bool procCollisionEvents;
    public bool cooksItems;
    public bool canLaunchItems;
    public bool worksOnCarriedScout;
    public string illegalStatus = string.Empty;
    public CharacterAfflictions.STATUSTYPE[] addtlStatus = Array.Empty<CharacterAfflictions.STATUSTYPE>();
    public List<float> addlStatusAmountOverrides = new List<float>();
    public LayerMask mask;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float range = 5f;
    public float fallTime;
    public float knockback;
    public float additionalVerticalKnockback;
    public bool capFallDamage;
    public float fallDamageCap;
    public float fallDamageCapTime;
    public float minFactor;
    public float factorPow = 1f;
    public float itemKnockbackMultiplier = 1f;
    public float statusAmount;
    public bool requireLineOfSigh;
    public bool ignoreFactor;

    private void Start()
    {
        if (auto) Explode();
    }

    private void OnEnable()
    {
        if (onEnable) Explode();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        Vector3 origin = transform.position;
        foreach (Character character in Character.AllCharacters)
        {
            if (!character) continue;
            Vector3 offset = character.Center - origin;
            float distance = offset.magnitude;
            if (distance > range) continue;
            float factor = ignoreFactor ? 1f : Mathf.Max(minFactor, Mathf.Pow(1f - distance / range, factorPow));
            if (statusAmount > 0f) character.refs.afflictions.AddStatus(statusType, statusAmount * factor, false, true, true, false, false);
            for (int index = 0; index < addtlStatus.Length; index++)
            {
                float amount = index < addlStatusAmountOverrides.Count ? addlStatusAmountOverrides[index] : statusAmount;
                character.refs.afflictions.AddStatus(addtlStatus[index], amount * factor, false, true, true, false, false);
            }
            Vector3 direction = useSingleDirection && singleDirectionForwardTF ? singleDirectionForwardTF.forward : offset.normalized;
            character.AddForce(direction * knockback * factor + Vector3.up * additionalVerticalKnockback * factor);
        }
    }
}
