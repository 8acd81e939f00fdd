// Stands in for the game's class SFX_Settings: how a sound effect is played (volume, pitch, their variation, range, blend, cooldown).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

[Serializable]
public partial class SFX_Settings
{
    public float volume = 1f;
    public float volume_Variation;
    public float pitch = 1f;
    public float pitch_Variation;
    public float spatialBlend = 1f;
    public float dopplerLevel;
    public float range = 50f;
    public float cooldown;
    public int maxInstances_NOT_IMPLEMENTED;
}
