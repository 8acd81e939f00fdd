// Stands in for the game's class RichPresenceService: the status friends see (main menu, airport, which biome).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class RichPresenceService
{
    public RichPresenceState State { get; private set; }

    public void SetState(RichPresenceState state)
    {
        State = state;
    }
}
