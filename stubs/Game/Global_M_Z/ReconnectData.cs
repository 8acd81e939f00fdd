// Stands in for the game's class ReconnectData: where a scout was and in what state, so a rejoining player is put back.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

[Serializable]
public partial class ReconnectData
{
    public Vector3 position;
    public Segment segment;
    public bool dead;
    public bool valid;

    // A position above the mountain's ceiling is not kept; the player rejoins at the current segment's camp instead.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static ReconnectData CreateFromCharacter(Character character)
    {
        MapHandler handler = Singleton<MapHandler>.Instance;
        ReconnectData data = new ReconnectData
        {
            position = character.transform.position,
            segment = handler.GetCurrentSegment(),
            dead = character.data.dead,
            valid = true
        };
        if (data.position.y > 1300f)
            data.valid = false;
        return data;
    }
}
