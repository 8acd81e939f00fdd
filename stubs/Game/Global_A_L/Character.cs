// Stands in for the game's class Character: a scout in the world, with its data, parts and network view.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Character : MonoBehaviour
{
    [Serializable]
    public class CharacterRefs
    {
        public CharacterItems items;
        public CharacterAfflictions afflictions;
        public CharacterClimbing climbing;
        public CharacterRopeHandling ropeHandling;
        public CharacterAnimations animations;
        public Transform hip;
    }

    public static List<Character> AllCharacters = new List<Character>();
    public static Character localCharacter;
    public static Character observedCharacter;

    public PhotonView photonView;
    public Player player;
    public CharacterData data;
    public CharacterRefs refs = new CharacterRefs();
    public bool isBot;
    public Rigidbody body;
    public Vector3 lookDirection = Vector3.forward;
    public Vector3 lookDirection_Flat = Vector3.forward;
    public Vector3 lookDirection_Right = Vector3.right;
    public Vector3 lookDirection_Up = Vector3.up;

    public bool IsLocal => photonView == null || photonView.IsMine;

    public Vector3 Center => refs.hip != null ? refs.hip.position : transform.position + Vector3.up;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (photonView == null) photonView = GetComponent<PhotonView>();
        if (data == null) data = GetComponent<CharacterData>() ?? gameObject.AddComponent<CharacterData>();
        if (refs.items == null) refs.items = GetComponent<CharacterItems>() ?? gameObject.AddComponent<CharacterItems>();
        if (refs.afflictions == null) refs.afflictions = GetComponent<CharacterAfflictions>() ?? gameObject.AddComponent<CharacterAfflictions>();
        if (refs.climbing == null) refs.climbing = GetComponent<CharacterClimbing>() ?? gameObject.AddComponent<CharacterClimbing>();
        if (refs.ropeHandling == null) refs.ropeHandling = GetComponent<CharacterRopeHandling>() ?? gameObject.AddComponent<CharacterRopeHandling>();
        if (refs.animations == null) refs.animations = GetComponent<CharacterAnimations>() ?? gameObject.AddComponent<CharacterAnimations>();
        refs.items.character = this;
        refs.afflictions.character = this;
        refs.climbing.character = this;
        refs.ropeHandling.character = this;
        if (body == null) body = GetComponent<Rigidbody>();
        AllCharacters.Add(this);
        if (IsLocal && !isBot)
        {
            localCharacter = this;
            observedCharacter = this;
        }
    }

    private void OnDestroy()
    {
        AllCharacters.Remove(this);
        if (localCharacter == this) localCharacter = null;
        if (observedCharacter == this) observedCharacter = null;
    }

    public void RecalculateLookDirections()
    {
        Quaternion look = Quaternion.Euler(data.lookValues.y, data.lookValues.x, 0f);
        lookDirection = look * Vector3.forward;
        lookDirection_Flat = Vector3.ProjectOnPlane(lookDirection, Vector3.up).normalized;
        if (lookDirection_Flat == Vector3.zero) lookDirection_Flat = Vector3.forward;
        lookDirection_Right = Vector3.Cross(Vector3.up, lookDirection_Flat).normalized;
        lookDirection_Up = Vector3.Cross(lookDirection, lookDirection_Right).normalized;
    }

    public static bool PlayerIsDeadOrDown()
    {
        return localCharacter == null || localCharacter.data.dead || localCharacter.data.fullyPassedOut;
    }

    public void AddForce(Vector3 force)
    {
        if (body != null) body.AddForce(force, ForceMode.VelocityChange);
        else transform.position += force * Time.fixedDeltaTime;
    }

    // Brings a dead or passed-out scout back at a position; reviving past segments one has not
    // reached marks that segment's biome as skipped.
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position, bool applyStatus, int segmentToRevive)
    {
        data.dead = false;
        data.fullyPassedOut = false;
        data.passedOut = false;
        transform.position = position;
        if (applyStatus) refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hunger, 0.3f, true, true, true, true, false);
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map != null && segmentToRevive > map.currentSegment)
            MountainProgressHandler.MarkBiomeSkipped(MapHandler.GetBiomeForSegment(segmentToRevive));
    }

    public bool gameEnded;

    // The run is over for this scout (the summit was reached or the run was ended).
    public void EndGame()
    {
        gameEnded = true;
    }
}
