/*
 * Holds the serialized settings of a saw blade that travels along a rail between two endpoints.
 * SawFailure requires the endpoints to differ only in rail-local Y, a positive TraceSpeed and a
 * Buffer from zero to one.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public sealed class JalletixMovingSawBehavior : JalletixHazardBehavior
{
    public Transform Rail;
    public Transform RailStart;
    public Transform RailEnd;
    public Transform Blade;
    public Transform BladeVisual;
    public Collider Hitbox;
    public AudioClip HitClip;
    [Min(0f)] public float TimeoutSeconds = 0.25f;
    /// <summary>
    /// No Min attribute here; validation only requires an encodable value, so negative speeds are
    /// accepted.
    /// </summary>
    public float OscillateSpeed = 99f;
    [Min(0f)] public float TraceSpeed = 10f;
    [Min(0f)] public float ConstantInjury = 0.025f;
    [Min(0f)] public float InitialInjury = 0.15f;
    [Min(0f)] public float InitialInjuryCooldownSeconds = 2f;
    [Range(0f, 1f)] public float Buffer = 0.3f;
}
