// Stands in for the game's class FakeItemManager: numbers the scene's fake items and keeps which were taken in step across clients.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class FakeItemManager : MonoBehaviour
{
    [Serializable]
    public class FakeItemData
    {
        public List<int> hiddenItems = new List<int>();
    }

    public static FakeItemManager Instance;

    public PhotonView photonView;
    public List<FakeItem> allFakeItems = new List<FakeItem>();
    public FakeItemData fakeItemData = new FakeItemData();

    private void Awake()
    {
        Instance = this;
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }

    private void Start()
    {
        RefreshList();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RefreshList()
    {
        FakeItem[] found = FindObjectsByType<FakeItem>(FindObjectsInactive.Include, FindObjectsSortMode.InstanceID);
        allFakeItems = new List<FakeItem>(found);
        for (int index = 0; index < allFakeItems.Count; index++) allFakeItems[index].index = index;
    }

    public void HideItem(int index)
    {
        if (index < 0 || fakeItemData.hiddenItems.Contains(index)) return;
        fakeItemData.hiddenItems.Add(index);
        if (photonView != null && PhotonNetwork.InRoom)
            photonView.RPC(nameof(RPC_SyncFakeItems), RpcTarget.Others, Serialize(fakeItemData.hiddenItems));
    }

    public static byte[] Serialize(List<int> hidden)
    {
        byte[] data = new byte[4 + hidden.Count * 4];
        BitConverter.GetBytes(hidden.Count).CopyTo(data, 0);
        for (int index = 0; index < hidden.Count; index++) BitConverter.GetBytes(hidden[index]).CopyTo(data, 4 + index * 4);
        return data;
    }

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SyncFakeItems(byte[] data)
    {
        int count = BitConverter.ToInt32(data, 0);
        List<int> hidden = new List<int>(count);
        for (int index = 0; index < count; index++) hidden.Add(BitConverter.ToInt32(data, 4 + index * 4));
        fakeItemData.hiddenItems = hidden;
        foreach (int index in hidden)
            if (index >= 0 && index < allFakeItems.Count && allFakeItems[index] != null) allFakeItems[index].PickUpVisibly();
    }
}
