// Stands in for the game's class ParticleSystemCenter: keeps a particle system centred on the observed scout.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class ParticleSystemCenter : MonoBehaviour
{
    public void LateUpdate()
    {
        Character observed = Character.observedCharacter;
        if (observed != null)
            transform.position = observed.Center;
    }
}
