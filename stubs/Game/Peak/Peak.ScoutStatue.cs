// Stands in for the game's class Peak.ScoutStatue: the statue that takes the four amulets; once full it plays its effect and the master spawns a gem.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

namespace Peak
{
    public partial class ScoutStatue : MonoBehaviour, IInteractible
    {
        public Transform gemSpot;
        public GameObject scoutsHonorActivateFX;
        public GameObject spawnedGem_master;
        public GameObject[] amuletSlots = Array.Empty<GameObject>();
        public int[] hasAmulets = { -1, -1, -1, -1 };
        public PhotonView view;
        public float interactTime = 2f;

        public void Awake()
        {
            if (view == null)
                view = GetComponent<PhotonView>();
        }

        // -2 plays the activation effect; -1 inserts nothing but checks whether the statue is full; any other index goes
        // into the first empty slot.
        [PunRPC]
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RPC_InsertAmulet(int amuletIndex)
        {
            if (amuletIndex == -2)
            {
                if (scoutsHonorActivateFX == null || !scoutsHonorActivateFX.activeSelf)
                    StartCoroutine(ActivateScoutsHonorFXRoutine());
                return;
            }
            if (amuletIndex < -1)
                return;
            for (int i = 0; i < hasAmulets.Length && amuletIndex >= 0; i++)
            {
                if (hasAmulets[i] != -1)
                    continue;
                hasAmulets[i] = amuletIndex;
                OnAmuletsChanged();
                break;
            }
            if (Array.IndexOf(hasAmulets, -1) < 0)
                StartCoroutine(ActivateScoutsHonorFXRoutine());
        }

        public void OnAmuletsChanged()
        {
            for (int i = 0; i < amuletSlots.Length && i < hasAmulets.Length; i++)
            {
                if (amuletSlots[i] != null)
                    amuletSlots[i].SetActive(hasAmulets[i] != -1);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerator ActivateScoutsHonorFXRoutine()
        {
            if (scoutsHonorActivateFX != null)
                scoutsHonorActivateFX.SetActive(true);
            yield return new WaitForSeconds(2f);
            if (PhotonNetwork.IsMasterClient)
                SpawnGem_Master();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnGem_Master()
        {
            if (spawnedGem_master != null || gemSpot == null)
                return;
            spawnedGem_master = PhotonNetwork.InstantiateRoomObject("StrangeGem", gemSpot.position, gemSpot.rotation);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsConstantlyInteractable(Character interactor)
        {
            return false;
        }

        public bool IsInteractible(Character interactor)
        {
            return interactor != null && interactor.data.currentItem != null && interactor.data.currentItem.GetComponent<AmuletBase>() != null;
        }

        // The amulet the scout holds goes into the statue.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Interact_CastFinished(Character interactor)
        {
            AmuletBase amulet = interactor != null && interactor.data.currentItem != null ? interactor.data.currentItem.GetComponent<AmuletBase>() : null;
            if (amulet == null)
                return;
            if (view != null && PhotonNetwork.InRoom)
                view.RPC(nameof(RPC_InsertAmulet), RpcTarget.All, amulet.amuletIndex);
            else
                RPC_InsertAmulet(amulet.amuletIndex);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetInteractionText()
        {
            return LocalizedText.GetText("INSERT AMULET");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetName()
        {
            return LocalizedText.GetText("SCOUT STATUE");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public float GetInteractTime(Character interactor)
        {
            return interactTime;
        }
    }
}
