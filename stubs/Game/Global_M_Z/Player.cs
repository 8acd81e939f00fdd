// Stands in for the game's class Player: a scout's player object with its item slots; leaving the game goes back to the title (online once the room is left).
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
        bool online = PhotonNetwork.InRoom && !PhotonNetwork.OfflineMode;
        if (PhotonNetwork.InRoom)
            PhotonNetwork.LeaveRoom();
        if (online)
            LoadingScreenHandler.Instance.Load(TitleOnceOutOfTheRoom());
        else
            UnityEngine.SceneManagement.SceneManager.LoadScene("Title");
    }

    // Online the room is left on the server's answer; the title comes up only once the client is out of it.
    private static IEnumerator TitleOnceOutOfTheRoom()
    {
        while (PhotonNetwork.NetworkClientState == Photon.Realtime.ClientState.Leaving)
            yield return null;
        yield return LoadingScreenHandler.Instance.LoadSceneProcess("Title", false, false, 0f);
    }
}
