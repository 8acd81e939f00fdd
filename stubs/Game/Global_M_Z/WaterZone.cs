// Stands in for the game's class WaterZone: a body of water; scouts in it move and jump differently by depth, and it tracks who is in.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class WaterZone : MonoBehaviour
{
    public enum InWaterState
    {
        NotInWater,
        Shallow,
        Deep
    }

    public Bounds zoneBounds;
    public MeshRenderer waterPlane;
    public float waterDepth = 2f;
    public float movementModifierShallow = 0.8f;
    public float movementModifierDeep = 0.5f;
    public float movementModifierJumping = 0.8f;
    public float animModShallow = 0.8f;
    public float animModDeep = 0.5f;
    public float jumpMultiplier = 0.5f;
    public bool disableSprintJump = true;
    public Dictionary<Character, InWaterState> trackedCharacters = new Dictionary<Character, InWaterState>();

    public float SurfaceHeight => waterPlane != null ? waterPlane.transform.position.y : zoneBounds.max.y;

    // A scout whose feet are under the surface is in the water, deep once the water is deeper than the depth.
    public void FixedUpdate()
    {
        foreach (Character character in PlayerHandler.GetAllPlayerCharacters())
        {
            Vector3 feet = character.transform.position;
            InWaterState state = InWaterState.NotInWater;
            if (zoneBounds.Contains(new Vector3(feet.x, Mathf.Min(feet.y, zoneBounds.center.y), feet.z)) && feet.y < SurfaceHeight)
                state = SurfaceHeight - feet.y > waterDepth ? InWaterState.Deep : InWaterState.Shallow;
            if (state == InWaterState.NotInWater)
                trackedCharacters.Remove(character);
            else
                trackedCharacters[character] = state;
        }
    }

    public float MovementModifier(Character character)
    {
        if (!trackedCharacters.TryGetValue(character, out InWaterState state))
            return 1f;
        return state == InWaterState.Deep ? movementModifierDeep : movementModifierShallow;
    }
}
