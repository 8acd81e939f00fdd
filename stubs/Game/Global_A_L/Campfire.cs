// Stands in for the game's class Campfire: the fire at the end of a segment; lighting it cheers everyone near and moves the run on.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Campfire : MonoBehaviour, IInteractible
{
    public enum FireState
    {
        Off,
        Lit,
        Spent
    }

    public static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();

    public PhotonView view;
    public Segment advanceToSegment;
    public FireState state;
    public ParticleSystem fireParticles;
    public ParticleSystem smokeParticlesOff;
    public ParticleSystem smokeParticlesLit;
    public Transform logRoot;
    public GameObject enableWhenLit;
    public GameObject disableWhenLit;
    public AudioSource loop;
    public SFX_Instance fireStart;
    public SFX_Instance extinguish;
    public SFX_Instance moraleBoost;
    public float moraleBoostRadius = 15f;
    public float moraleBoostBaseline = 0.5f;
    public float moraleBoostPerAdditionalScout = 0.1f;
    public float cookTime = 5f;
    public Item currentlyCookingItem;
    public bool disableFogFakeMountain;
    public bool endsMiniRun;
    public float burnsFor = 180f;
    public float beenBurningFor;

    public bool Lit => state == FireState.Lit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
        ALL_CAMPFIRES.Add(this);
        UpdateLit();
    }

    private void OnDestroy()
    {
        ALL_CAMPFIRES.Remove(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (state != FireState.Lit) return;
        beenBurningFor += Time.deltaTime;
        if (beenBurningFor >= burnsFor && PhotonNetwork.IsMasterClient)
        {
            if (view != null) view.RPC(nameof(Extinguish_Rpc), RpcTarget.AllBuffered);
            else Extinguish_Rpc();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsConstantlyInteractable(Character interactor)
    {
        return state == FireState.Off;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (state != FireState.Off || !EveryoneInRange()) return;
        if (view != null) view.RPC(nameof(Light_Rpc), RpcTarget.AllBuffered, true, 0f);
        else Light_Rpc(true, 0f);
    }

    public bool EveryoneInRange()
    {
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || character.data.dead) continue;
            if (Vector3.Distance(character.Center, transform.position) > moraleBoostRadius) return false;
        }
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsMiniRunEndingCampfire()
    {
        return endsMiniRun;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment, float moraleBoostDelay)
    {
        state = FireState.Lit;
        beenBurningFor = 0f;
        UpdateLit();
        if (fireStart != null) fireStart.Play(transform.position);
        if (loop != null) loop.Play();
        MoraleBoost();
        if (!updateSegment) return;
        if (PhotonNetwork.IsMasterClient)
        {
            Peak.Quicksave.SaveNow();
            GUIManager.instance.Quicksave();
        }
        MapHandler map = Singleton<MapHandler>.Instance;
        if (map != null) map.GoToSegment(advanceToSegment);
    }

    [PunRPC]
    public void Extinguish_Rpc()
    {
        state = FireState.Spent;
        UpdateLit();
        if (loop != null) loop.Stop();
        if (extinguish != null) extinguish.Play(transform.position);
    }

    private void MoraleBoost()
    {
        int scouts = 0;
        foreach (Character character in Character.AllCharacters)
            if (character != null && Vector3.Distance(character.Center, transform.position) <= moraleBoostRadius) scouts++;
        if (scouts == 0) return;
        float boost = moraleBoostBaseline + moraleBoostPerAdditionalScout * (scouts - 1);
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || Vector3.Distance(character.Center, transform.position) > moraleBoostRadius) continue;
            character.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Hunger, boost);
        }
        if (moraleBoost != null) moraleBoost.Play(transform.position);
    }

    private void UpdateLit()
    {
        bool lit = state == FireState.Lit;
        if (enableWhenLit != null) enableWhenLit.SetActive(lit);
        if (disableWhenLit != null) disableWhenLit.SetActive(!lit);
        if (fireParticles != null) { if (lit) fireParticles.Play(); else fireParticles.Stop(); }
        if (smokeParticlesLit != null) { if (lit) smokeParticlesLit.Play(); else smokeParticlesLit.Stop(); }
        if (smokeParticlesOff != null) { if (state == FireState.Off) smokeParticlesOff.Play(); else smokeParticlesOff.Stop(); }
    }

    public static Campfire GetClosestCampfire(Vector3 position)
    {
        Campfire closest = null;
        float best = float.MaxValue;
        foreach (Campfire campfire in ALL_CAMPFIRES)
        {
            if (campfire == null) continue;
            float distance = Vector3.Distance(position, campfire.transform.position);
            if (distance < best)
            {
                best = distance;
                closest = campfire;
            }
        }
        return closest;
    }

    public static Segment GetClosestCampfireNextSegment(Vector3 position)
    {
        Campfire closest = GetClosestCampfire(position);
        return closest != null ? closest.advanceToSegment : default(Segment);
    }

    public static Biome.BiomeType GetClosestCampfireNextBiome(Vector3 position)
    {
        return MapHandler.GetBiomeForSegment((int)GetClosestCampfireNextSegment(position));
    }
}
