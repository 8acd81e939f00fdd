// Stands in for the game's class Player: a scout's player object with its item slots; leaving the game goes back to the title.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class Player : MonoBehaviour
{
    public PhotonView photonView;
    public ItemSlot[] itemSlots = new ItemSlot[3];

    public void Awake()
    {
        if (photonView == null)
            photonView = GetComponent<PhotonView>();
    }

    public ItemSlot GetItemSlot(byte slotID)
    {
        return slotID < itemSlots.Length ? itemSlots[slotID] : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void LeaveCurrentGame()
    {
        if (PhotonNetwork.InRoom)
            PhotonNetwork.LeaveRoom();
        UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
    }
}
