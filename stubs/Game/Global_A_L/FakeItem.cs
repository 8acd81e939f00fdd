// Stands in for the game's class FakeItem: a placed item model that becomes the real item in the hand of whoever picks it up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FakeItem : MonoBehaviour, IInteractible
{
    public int index = -1;
    public string itemName;
    public Item realItemPrefab;
    public bool pickedUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor)
    {
        return !pickedUp && gameObject.activeInHierarchy;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        if (!IsInteractible(interactor)) return;
        PickUpVisibly();
        if (interactor != null && realItemPrefab != null && interactor.IsLocal)
            PhotonNetwork.Instantiate("0_Items/" + realItemPrefab.name, transform.position, transform.rotation);
        FakeItemManager manager = FakeItemManager.Instance;
        if (manager != null) manager.HideItem(index);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PickUpVisibly()
    {
        pickedUp = true;
        gameObject.SetActive(false);
    }
}
