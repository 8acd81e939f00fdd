// Stands in for the game's class Item: a pick-up-able item with its network view, state and body.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Item : MonoBehaviour, IInteractible
{
    [Serializable]
    public class ItemUIData
    {
        public string itemName;
        public Texture2D icon;
        public bool canDrop = true;
    }

    public static List<Item> ALL_ITEMS = new List<Item>();

    public ushort itemID;
    public PhotonView view;
    public Rigidbody rig;
    public ItemState itemState = ItemState.Ground;
    public Character holderCharacter;
    public ItemInstanceData data;
    public ItemCooking cooking;
    public ItemUIData UIData = new ItemUIData();
    public float overrideProgress;
    public float totalUses = 1f;
    public bool consumed;

    public PhotonView photonView => view;

    private void Awake()
    {
        if (view == null) view = GetComponent<PhotonView>();
        if (rig == null) rig = GetComponent<Rigidbody>();
        if (cooking == null) cooking = GetComponent<ItemCooking>();
        ALL_ITEMS.Add(this);
    }

    private void OnDestroy()
    {
        ALL_ITEMS.Remove(this);
    }

    // Items that fall off the world below the island or fly above the map's ceiling are removed.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (itemState != ItemState.Ground || view == null || !view.IsMine) return;
        float height = transform.position.y;
        if (height < -500f || height > 4000f) PhotonNetwork.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(ItemState setState, Character character = null)
    {
        itemState = setState;
        holderCharacter = setState == ItemState.Ground ? null : character;
        if (rig != null) rig.isKinematic = setState != ItemState.Ground;
        bool visible = setState != ItemState.InBackpack;
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true)) renderer.enabled = visible;
    }

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
    {
        transform.SetPositionAndRotation(position, rotation);
        if (rig != null) rig.isKinematic = value;
    }

    public bool IsValidToSpawn()
    {
        return itemID != ushort.MaxValue && gameObject != null;
    }

    // Uses the item up over its use time, then removes it from the holder.
    public IEnumerator ConsumeDelayed(bool ignoreActions)
    {
        float elapsed = 0f;
        while (elapsed < totalUses && !ignoreActions)
        {
            elapsed += Time.deltaTime;
            yield return null;
        }
        consumed = true;
        if (holderCharacter != null && holderCharacter.data.currentItem == this)
        {
            holderCharacter.data.currentItem = null;
            holderCharacter.refs.items.EquipSlot(Optionable<byte>.None);
        }
        if (view != null && view.IsMine) PhotonNetwork.Destroy(gameObject);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer)
    {
        if (view != null && view.IsMine)
            view.RPC(nameof(SetItemInstanceDataRPC), newPlayer, itemState == ItemState.Ground);
    }

    [PunRPC]
    public void SetItemInstanceDataRPC(bool onGround)
    {
        if (onGround) SetState(ItemState.Ground, null);
    }
}
