// Stands in for the game's class TriggerOnFakeItemPickedUp: turns off particles once a placed fake item has been picked up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class TriggerOnFakeItemPickedUp : MonoBehaviour
{
    public FakeItem fakeItem;
    public ParticleSystem[] disableParticles = Array.Empty<ParticleSystem>();
    public bool triggered;

    public void Update()
    {
        if (triggered || fakeItem == null || !fakeItem.pickedUp)
            return;
        triggered = true;
        foreach (ParticleSystem system in disableParticles)
        {
            if (system != null)
                system.Stop();
        }
    }
}
