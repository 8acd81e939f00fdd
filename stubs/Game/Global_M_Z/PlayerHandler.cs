// Stands in for the game's class PlayerHandler: the scouts in the room, found by actor.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;

public partial class PlayerHandler
{
    public static List<Character> GetAllPlayerCharacters()
    {
        List<Character> characters = new List<Character>();
        foreach (Character character in UnityEngine.Object.FindObjectsByType<Character>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
        {
            if (character != null && !character.isBot)
                characters.Add(character);
        }
        return characters;
    }

    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        foreach (Character candidate in GetAllPlayerCharacters())
        {
            PhotonView view = candidate.GetComponent<PhotonView>();
            if (view != null && view.OwnerActorNr == actorNumber)
            {
                character = candidate;
                return true;
            }
        }
        character = null;
        return false;
    }
}
