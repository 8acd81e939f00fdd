/*
 * Component that configures a breakable prop: its intact and broken models, support colliders,
 * break trigger, thresholds for impact speed, capacity and overload time, break effects, bridge
 * capacity and an emit hook. All values are authored in the inspector and exposed read-only, and
 * only the emit hook is guarded against null.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Props/Breakable Prop")]
    public sealed class JalletixBreakablePropAuthoring : MonoBehaviour
    {
        /// <summary>
        /// Hidden from the inspector, so its value comes only from serialized data.
        /// </summary>
        [SerializeField, HideInInspector]
        private string IdValue = string.Empty;

        [SerializeField]
        private bool InitiallyEnabledValue = true;

        [SerializeField]
        private GameObject IntactModelValue;

        [SerializeField]
        private Collider[] SupportCollidersValue = Array.Empty<Collider>();

        [SerializeField]
        private JalletixPropBreakTrigger TriggerValue = JalletixPropBreakTrigger.Manual;

        /// <summary>
        /// The Min attributes here and below clamp inspector input only; the getters return
        /// whatever value was serialized.
        /// </summary>
        [Min(0)]
        [SerializeField]
        private float ImpactSpeedValue = 5;

        [Min(1)]
        [SerializeField]
        private int CapacityValue = 1;

        [Min(0)]
        [SerializeField]
        private float OverloadSecondsValue;

        [SerializeField]
        private GameObject BrokenModelValue;

        [SerializeField]
        private ParticleSystem BreakParticlesValue;

        [SerializeField]
        private AudioClip BreakClipValue;

        [SerializeField]
        private JalletixBridgeCapacity BridgeCapacityValue;

        /// <summary>
        /// Defaults to 5 people, and the inspector does not accept fewer than 2.
        /// </summary>
        [Min(2)]
        [SerializeField]
        private int NativeMaximumPeopleValue = 5;

        [SerializeField]
        private string EmitHookValue = string.Empty;

        public string Id => IdValue;
        public bool InitiallyEnabled => InitiallyEnabledValue;
        public GameObject IntactModel => IntactModelValue;
        /// <summary>
        /// Returns the serialized array itself rather than a copy, and it can be null, unlike the
        /// null-guarded lists on other components.
        /// </summary>
        public Collider[] SupportColliders => SupportCollidersValue;
        public JalletixPropBreakTrigger Trigger => TriggerValue;
        public float ImpactSpeed => ImpactSpeedValue;
        public int Capacity => CapacityValue;
        public float OverloadSeconds => OverloadSecondsValue;
        public GameObject BrokenModel => BrokenModelValue;
        public ParticleSystem BreakParticles => BreakParticlesValue;
        public AudioClip BreakClip => BreakClipValue;
        public JalletixBridgeCapacity BridgeCapacity => BridgeCapacityValue;
        public int NativeMaximumPeople => NativeMaximumPeopleValue;
        public string EmitHook => EmitHookValue ?? string.Empty;
    }
}
