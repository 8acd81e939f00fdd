// Stands in for the game's classes CollisionModifier and CollisionMod: a collider that hurts, afflicts, knocks back or bounces scouts who touch it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

[Serializable]
public class CollisionMod
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float amount;
    public float knockback;
}

public class CollisionModifier : MonoBehaviour
{
    public bool applyEffects = true;
    public bool applyPetrify;
    public CharacterAfflictions.STATUSTYPE statusType;
    public float damage;
    public float cooldown = 1f;
    public float knockback;
    public float ragdolledKnockback;
    public float knockbackTowardsFwdVector;
    public bool knockbackOnlyWhenStanding;
    public bool standable = true;
    public bool preventFallDamageIfKnockback;
    public List<CollisionMod> additionalMods = new List<CollisionMod>();
    public bool useBounceCoroutine;
    public float superBouncePow = 1f;
    public float sinceGroundedOffset;
    public float bounceDotMinimum = 0.5f;
    public float staminaBackOnBounce;
    public Animator bounceAnimator;
    public SFX_Instance bounceSFX;
    public Action<Character, CollisionModifier, Collision, Bodypart> onCollide;
    public readonly Dictionary<Character, float> lastHit = new Dictionary<Character, float>();

    private void OnCollisionEnter(Collision collision)
    {
        if (collision == null || collision.collider == null) return;
        Bodypart bodypart = collision.collider.GetComponentInParent<Bodypart>();
        Character character = bodypart != null ? bodypart.character : collision.collider.GetComponentInParent<Character>();
        if (character != null) Collide(character, collision, bodypart);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Collide(Character character, Collision collision, Bodypart bodypart)
    {
        onCollide?.Invoke(character, this, collision, bodypart);
        if (!applyEffects || character == null) return;
        if (lastHit.TryGetValue(character, out float last) && Time.time - last < cooldown) return;
        lastHit[character] = Time.time;
        if (damage > 0f) character.refs.afflictions.AddStatus(statusType, damage, false, true, true, false, false);
        foreach (CollisionMod mod in additionalMods)
        {
            if (mod.amount > 0f) character.refs.afflictions.AddStatus(mod.statusType, mod.amount, false, true, true, false, false);
            if (mod.knockback > 0f) character.AddForce((character.Center - transform.position).normalized * mod.knockback);
        }
        if (knockback > 0f)
        {
            Vector3 away = (character.Center - transform.position).normalized;
            Vector3 direction = Vector3.Lerp(away, transform.forward, knockbackTowardsFwdVector).normalized;
            character.AddForce(direction * (character.data.passedOut ? ragdolledKnockback : knockback));
        }
        if (bounceAnimator != null) bounceAnimator.SetTrigger("Bounce");
        if (bounceSFX != null) bounceSFX.Play(transform.position);
    }
}
