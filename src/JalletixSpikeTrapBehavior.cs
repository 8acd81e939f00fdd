/*
 * Holds the serialized settings of a spike trap: moving spikes, three phase poses, a solid support
 * collider, a detection trigger, phase timings and sounds. SpikeFailure keeps the poses and
 * colliders outside the spikes.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public sealed class JalletixSpikeTrapBehavior : JalletixHazardBehavior
{
    public Transform Spikes;
    public Transform ActivePose;
    public Transform ReadyPose;
    public Transform RestPose;
    public Collider SupportCollider;
    public Collider DetectionTrigger;
    [Min(0f)] public float SpikeWaitSeconds = 1f;
    [Min(0f)] public float AttackWaitSeconds = 1f;
    [Min(0f)] public float ReadyTweenSeconds = 0.3f;
    [Min(0f)] public float AttackTweenSeconds = 0.2f;
    [Min(0f)] public float ReturnTweenSeconds = 1f;
    /// <summary>
    /// SpikeFailure rejects a window longer than AttackWaitSeconds; the defaults of 0.1 and 1 pass.
    /// </summary>
    [Min(0f)] public float HitboxActiveSeconds = 0.1f;
    /// <summary>
    /// Both clip arrays must be non-null with no missing entries, though they may be empty.
    /// </summary>
    public AudioClip[] AttackClips = Array.Empty<AudioClip>();
    public AudioClip[] RestClips = Array.Empty<AudioClip>();
}
