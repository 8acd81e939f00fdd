// Stands in for the game's class WindChillZone: a storm zone whose wind switches on and off, pushes scouts and items, and chills the ones out in the open.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WindChillZone : MonoBehaviour
{
    public static WindChillZone instance;

    public PhotonView view;
    public Bounds windZoneBounds;
    public RunSettings.SETTINGTYPE disableIfSettingDisabled;
    public bool debubEnable;
    public Vector2 windTimeRangeOn = new Vector2(10f, 20f);
    public Vector2 windTimeRangeOff = new Vector2(20f, 40f);
    public float delayBeforeForce = 1f;
    public float windForce = 10f;
    public float forceRadius = 100f;
    public float ragdolledWindForceMult = 1f;
    public float grabStaminaMultiplierDuringWind = 1f;
    public float windItemFactor = 1f;
    public bool windMovesItems;
    public float statusApplicationPerSecond = 0.01f;
    public CharacterAfflictions.STATUSTYPE statusType;
    public bool setSlippy;
    public bool useRaycast = true;
    public float minRaycastDistance = 1f;
    public float maxRaycastDistance = 100f;
    public float lightVolumeSampleThreshold_lower = 0.2f;
    public float lightVolumeSampleThreshold_margin = 0.1f;
    public bool useIntensityCurve;
    public AnimationCurve windIntensityCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    public bool windActive;
    public float windIntensity;
    public float windPlayerFactor;
    public Vector3 currentWindDirection = Vector3.forward;
    public float currentForceMult;
    public float hasBeenActiveFor;
    public float untilSwitch;
    public float timeUntilNextWind;
    public float timeUntilStorm;
    public float StormProgress;
    public bool localCharacterInsideBounds;
    public bool observedCharacterInsideBounds;
    public RaycastHit hitInfo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        if (view == null)
            view = GetComponent<PhotonView>();
        untilSwitch = UnityEngine.Random.Range(windTimeRangeOff.x, windTimeRangeOff.y);
    }

    // The master flips the wind on and off after random spells and picks a new direction each time it starts.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        Character local = Character.localCharacter;
        Character observed = Character.observedCharacter;
        localCharacterInsideBounds = local != null && windZoneBounds.Contains(local.Center);
        observedCharacterInsideBounds = observed != null && windZoneBounds.Contains(observed.Center);
        if (windActive)
            hasBeenActiveFor += Time.deltaTime;
        windIntensity = windActive ? (useIntensityCurve ? windIntensityCurve.Evaluate(Mathf.Clamp01(hasBeenActiveFor / Mathf.Max(0.01f, windTimeRangeOn.y))) : 1f) : 0f;
        if (!PhotonNetwork.IsMasterClient && !debubEnable)
            return;
        untilSwitch -= Time.deltaTime;
        if (untilSwitch > 0f)
            return;
        bool next = !windActive;
        Vector3 direction = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
        if (view != null && PhotonNetwork.InRoom)
            view.RPC(nameof(RPCA_ToggleWind), RpcTarget.All, next, direction);
        else
            RPCA_ToggleWind(next, direction);
        untilSwitch = next ? UnityEngine.Random.Range(windTimeRangeOn.x, windTimeRangeOn.y) : UnityEngine.Random.Range(windTimeRangeOff.x, windTimeRangeOff.y);
    }

    [PunRPC]
    public void RPCA_ToggleWind(bool active, Vector3 direction)
    {
        windActive = active;
        currentWindDirection = direction;
        hasBeenActiveFor = 0f;
    }

    // Pushes the local scout with the wind, and chills them while nothing between them and the wind shelters them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        Character local = Character.localCharacter;
        if (!windActive || local == null || !localCharacterInsideBounds)
        {
            currentForceMult = 0f;
            return;
        }
        currentForceMult = hasBeenActiveFor < delayBeforeForce ? 0f : windIntensity;
        bool sheltered = useRaycast && Physics.Raycast(local.Center, -currentWindDirection, out hitInfo, maxRaycastDistance) && hitInfo.distance > minRaycastDistance;
        windPlayerFactor = sheltered ? 0f : currentForceMult;
        Rigidbody body = local.GetComponent<Rigidbody>();
        if (body != null)
            body.AddForce(currentWindDirection * windForce * windPlayerFactor, ForceMode.Acceleration);
        if (!sheltered && local.refs.afflictions != null)
            local.refs.afflictions.AddStatus(statusType, statusApplicationPerSecond * Time.fixedDeltaTime * windPlayerFactor, false, true, true, false, false);
    }
}
