// Stands in for the game's class GamefeelHandler: camera shake for the local player.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class GamefeelHandler : MonoBehaviour
{
    public static GamefeelHandler instance;

    public float shakeAmount;
    public float shakeFrequency;
    public float shakeTimeLeft;

    private void Awake()
    {
        instance = this;
    }

    public void AddPerlinShake(float amount, float duration, float frequency)
    {
        shakeAmount = Mathf.Max(shakeAmount, amount);
        shakeTimeLeft = Mathf.Max(shakeTimeLeft, duration);
        shakeFrequency = frequency;
    }

    private void Update()
    {
        if (shakeTimeLeft <= 0f)
        {
            shakeAmount = 0f;
            return;
        }
        shakeTimeLeft -= Time.deltaTime;
        float x = (Mathf.PerlinNoise(Time.time * shakeFrequency, 0f) - 0.5f) * shakeAmount;
        float y = (Mathf.PerlinNoise(0f, Time.time * shakeFrequency) - 0.5f) * shakeAmount;
        transform.localRotation = Quaternion.Euler(x, y, 0f);
    }
}
