// Stands in for the game's class BoardingPass: the kiosk's pass where the host picks an ascent and starts the run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;
using UnityEngine.UI;

public class BoardingPass : MonoBehaviour
{
    public AirportCheckInKiosk kiosk;
    public TextMeshProUGUI ascentTitle;
    public TextMeshProUGUI ascentDescription;
    public Button incrementAscentButton;
    public Button decrementAscentButton;
    public Button startGameButton;
    public int ascentIndex;
    public int maxAscent = 7;

    private void Start()
    {
        Initialize();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Initialize()
    {
        if (incrementAscentButton != null) incrementAscentButton.onClick.AddListener(IncrementAscent);
        if (decrementAscentButton != null) decrementAscentButton.onClick.AddListener(DecrementAscent);
        if (startGameButton != null) startGameButton.onClick.AddListener(StartGame);
        UpdateAscent();
    }

    public void IncrementAscent()
    {
        ascentIndex = Mathf.Min(ascentIndex + 1, maxAscent);
        UpdateAscent();
    }

    public void DecrementAscent()
    {
        ascentIndex = Mathf.Max(ascentIndex - 1, -1);
        UpdateAscent();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateAscent()
    {
        List<AscentData.AscentInstanceData> ascents = SingletonAsset<AscentData>.Instance.ascents;
        int index = ascentIndex + 2;
        if (index < 0 || index >= ascents.Count) return;
        if (ascentTitle != null) ascentTitle.text = ascents[index].localizedTitle;
        if (ascentDescription != null) ascentDescription.text = ascents[index].description;
    }

    public void StartGame()
    {
        if (kiosk == null) kiosk = FindAnyObjectByType<AirportCheckInKiosk>();
        if (kiosk != null && PhotonNetwork.IsMasterClient) kiosk.LoadIslandMaster(ascentIndex, RunSettings.Serialize());
    }
}
