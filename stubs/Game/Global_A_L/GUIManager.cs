// Stands in for the game's class GUIManager: the in-game HUD - hero titles, the quicksave notice, warnings and the pause menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

using TMPro;

public class GUIManager : MonoBehaviour
{
    public class StatusWarning : MonoBehaviour
    {
        public bool playing;

        public void StartFX()
        {
            playing = true;
            gameObject.SetActive(true);
        }

        public void EndFX()
        {
            playing = false;
            gameObject.SetActive(false);
        }
    }

    public static GUIManager instance;

    public GameObject pauseMenuMainPage;
    public StatusWarning sporesWarning;
    public TextMeshProUGUI heroText;
    public AudioSource heroSource;
    public GameObject quicksaveNotice;
    public float quicksaveNoticeTime;
    public string heroTitle;

    private void Awake()
    {
        instance = this;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (quicksaveNotice != null) quicksaveNotice.SetActive(false);
    }

    private void Update()
    {
        if (quicksaveNoticeTime <= 0f) return;
        quicksaveNoticeTime -= Time.deltaTime;
        if (quicksaveNoticeTime <= 0f && quicksaveNotice != null) quicksaveNotice.SetActive(false);
    }

    // Shows the "game saved" notice.
    public void Quicksave()
    {
        quicksaveNoticeTime = 3f;
        if (quicksaveNotice != null) quicksaveNotice.SetActive(true);
    }

    public void SetHeroTitle(string text, AudioClip stinger, bool mysteryTime)
    {
        heroTitle = text;
        if (heroText != null) heroText.text = text;
        if (stinger != null && heroSource != null) heroSource.PlayOneShot(stinger);
    }
}
