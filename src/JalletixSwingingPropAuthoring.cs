/*
 * Stores the serialized settings of a swinging prop and exposes them read-only, covering the
 * moving transform and rotation axis, the swing's center angle, amplitude, period and starting
 * phase, and whether it starts running. It also holds the names of hooks for start and pause, a
 * bridge response profile, a warning time and clip, and shake amounts and intervals for starting
 * and climbing. No motion is computed here. The two hook getters return an empty string for a null
 * field, and the other getters return their fields unchanged.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>Source bundle content for a swinging prop.</summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Props/Swinging Prop")]
    public sealed class JalletixSwingingPropAuthoring : MonoBehaviour
    {
        /// <summary>
        /// The identifier is hidden from the Inspector, so it is only set through serialized data
        /// or code.
        /// </summary>
        [SerializeField, HideInInspector] string IdValue = string.Empty;
        [SerializeField] JalletixPropMotion ProfileValue;
        [SerializeField] Transform MotionRootValue;
        /// <summary>
        /// The axis defaults to forward and is not normalized here, so a zero or scaled vector
        /// reaches consumers as stored.
        /// </summary>
        [SerializeField] Vector3 AxisValue = Vector3.forward;
        [SerializeField] float CenterDegreesValue;
        [SerializeField, Min(0f)] float AmplitudeDegreesValue = 15f;
        /// <summary>
        /// Min only limits Inspector input, so a serialized period of 0 or less still comes through
        /// PeriodSeconds.
        /// </summary>
        [SerializeField, Min(0f)] float PeriodSecondsValue = 4f;
        /// <summary>
        /// The Range attribute keeps Inspector values within 0 to 1 but does not clamp values set
        /// any other way.
        /// </summary>
        [SerializeField, Range(0f, 1f)] float InitialPhaseValue;
        [SerializeField] bool InitiallyRunningValue = true;
        [SerializeField] string StartedHookValue = string.Empty;
        [SerializeField] string PausedHookValue = string.Empty;
        [SerializeField] JalletixBridgeResponseProfile BridgeResponseValue;
        [SerializeField, Min(0f)] float WarningSecondsValue = 5f;
        [SerializeField] AudioClip WarningClipValue;
        [SerializeField, Min(0f)] float StartShakeDistanceValue = 10f;
        [SerializeField, Min(0f)] float StartShakeAmountValue = 400f;
        [SerializeField, Min(0f)] float ClimbingShakeAmountValue = 240f;
        [SerializeField, Min(0f)] float ClimbingShakeIntervalValue = 0.2f;

        public string Id => IdValue;
        public JalletixPropMotion Profile => ProfileValue;
        public Transform MotionRoot => MotionRootValue;
        public Vector3 Axis => AxisValue;
        public float CenterDegrees => CenterDegreesValue;
        public float AmplitudeDegrees => AmplitudeDegreesValue;
        public float PeriodSeconds => PeriodSecondsValue;
        public float InitialPhase => InitialPhaseValue;
        public bool InitiallyRunning => InitiallyRunningValue;
        /// <summary>
        /// A null hook name becomes an empty string, so callers can test for length instead of
        /// null.
        /// </summary>
        public string StartedHook => StartedHookValue ?? string.Empty;
        public string PausedHook => PausedHookValue ?? string.Empty;
        public JalletixBridgeResponseProfile BridgeResponse => BridgeResponseValue;
        public float WarningSeconds => WarningSecondsValue;
        public AudioClip WarningClip => WarningClipValue;
        public float StartShakeDistance => StartShakeDistanceValue;
        public float StartShakeAmount => StartShakeAmountValue;
        public float ClimbingShakeAmount => ClimbingShakeAmountValue;
        public float ClimbingShakeInterval => ClimbingShakeIntervalValue;
    }
}
