// Stands in for the game's class WindAffectedStatusEmitter: a status emitter (a spore cloud) that the roots wind switches off while it blows.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WindAffectedStatusEmitter : StatusEmitter
{
    public bool emitterDisabledByWind;
    public float extraWindDisableTime = 2f;
    public float windStoppedFor;
    public bool inZone;
    public bool isOverlapPriority;
    public float debug;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void FixedUpdate()
    {
        RootsWind wind = RootsWind.instance;
        bool blowing = wind != null && wind.windActive;
        windStoppedFor = blowing ? 0f : windStoppedFor + Time.fixedDeltaTime;
        emitterDisabledByWind = blowing || windStoppedFor < extraWindDisableTime;
        Character character = Character.localCharacter;
        inZone = character != null && Vector3.Distance(character.Center, transform.position) < radius;
        debug = emitterDisabledByWind ? 0f : AmountAt(character != null ? character.Center : transform.position);
        if (!emitterDisabledByWind)
            base.FixedUpdate();
    }
}
