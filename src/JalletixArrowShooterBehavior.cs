/*
 * Holds the serialized settings of an arrow-shooting hazard: the muzzle, arrow prefab, range,
 * reload, knockback, starting ammo, particles, warning line materials and shot sounds, which
 * ArrowFailure in JalletixMechanicalHazardValueContract checks.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public sealed class JalletixArrowShooterBehavior : JalletixHazardBehavior
{
    public Transform Muzzle;
    public GameObject ArrowPrefab;
    /// <summary>
    /// Unlike the other floats here, a range of zero is rejected by ArrowFailure, so this must be
    /// strictly positive.
    /// </summary>
    [Min(0f)] public float Range = 80f;
    [Min(0f)] public float ReloadSeconds = 8f;
    [Min(0f)] public float Knockback = 30f;
    [Min(0)] public int InitialAmmo = 3;
    public ParticleSystem TrailParticles;
    public ParticleSystem FiredParticles;
    public ParticleSystem EmptyParticles;
    public Material WarningLineMaterial;
    public Material ColorblindLineMaterial;
    public AudioClip[] ShotClips = Array.Empty<AudioClip>();
}
