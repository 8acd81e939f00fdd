// Stands in for the game's class StatusEmitter: gives the local scout a status (heat, spores, cold...) each tick while inside its radius, fading towards the edge.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class StatusEmitter : MonoBehaviour
{
    public static Dictionary<string, StatusEmitter> overlapPreventedStatusEmitters = new Dictionary<string, StatusEmitter>();

    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount = 0.05f;
    public float minAmount;
    public float radius = 5f;
    public float innerFade = 1f;
    public float outerFade = 1f;
    public float tickTime = 0.5f;
    public float randomStart;
    public float extraWarningTime;
    public bool inZoneWarning;
    public bool preventOverlap;
    public string overlapIdentifier = string.Empty;
    public float timeSinceLastTick;

    public virtual void OnEnable()
    {
        timeSinceLastTick = UnityEngine.Random.value * randomStart;
        if (preventOverlap && !string.IsNullOrEmpty(overlapIdentifier))
            overlapPreventedStatusEmitters.TryAdd(overlapIdentifier, this);
    }

    public virtual void OnDisable()
    {
        if (preventOverlap && !string.IsNullOrEmpty(overlapIdentifier)
            && overlapPreventedStatusEmitters.TryGetValue(overlapIdentifier, out StatusEmitter registered) && registered == this)
            overlapPreventedStatusEmitters.Remove(overlapIdentifier);
    }

    // Strength falls from full inside the inner fade to the minimum at the radius.
    public float AmountAt(Vector3 position)
    {
        float distance = Vector3.Distance(position, transform.position);
        if (distance > radius)
            return 0f;
        float t = Mathf.InverseLerp(radius - outerFade, innerFade, distance);
        return Mathf.Lerp(minAmount, amount, t);
    }

    public virtual void FixedUpdate()
    {
        Character character = Character.localCharacter;
        if (character == null)
            return;
        if (preventOverlap && !string.IsNullOrEmpty(overlapIdentifier)
            && overlapPreventedStatusEmitters.TryGetValue(overlapIdentifier, out StatusEmitter owner) && owner != this)
            return;
        timeSinceLastTick += Time.fixedDeltaTime;
        if (timeSinceLastTick < tickTime)
            return;
        timeSinceLastTick = 0f;
        float value = AmountAt(character.Center);
        if (value > 0f && character.refs.afflictions != null)
            character.refs.afflictions.AddStatus(statusType, value, false, false, true, true, false);
    }
}
