// Stands in for the game's class Lava: a lava zone that burns scouts and cooks items inside its bounds.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using Photon.Pun;
using Zorro.Core;

public class Lava : MonoBehaviour
{
    public float heatRate = 1f;
    public float heat = 0.1f;
    public float height = 1f;
    public bool isKiln;
    public Bounds bounds;
    public List<Character> hitPlayers = new List<Character>();
    public Dictionary<Item, float> itemToCookTime = new Dictionary<Item, float>();
    public List<Item> itemToCookList = new List<Item>();
    public List<Item> itemToRemoveList = new List<Item>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        Renderer surface = GetComponentInChildren<Renderer>();
        bounds = surface != null ? surface.bounds : new Bounds(transform.position, new Vector3(10f, height, 10f));
    }

    private void Update()
    {
        hitPlayers.Clear();
        foreach (Character character in Character.AllCharacters)
        {
            if (character == null || !bounds.Contains(character.Center)) continue;
            hitPlayers.Add(character);
            if (character.IsLocal) character.refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Hot, heat * heatRate * Time.deltaTime, false, true, true, false, false);
        }
        itemToCookList.Clear();
        foreach (Item item in Item.ALL_ITEMS)
            if (item != null && item.itemState == ItemState.Ground && bounds.Contains(item.transform.position)) itemToCookList.Add(item);
        foreach (Item item in itemToCookList)
            itemToCookTime[item] = itemToCookTime.TryGetValue(item, out float time) ? time + Time.deltaTime : Time.deltaTime;
        itemToRemoveList.Clear();
        foreach (Item item in itemToCookTime.Keys)
            if (item == null || !itemToCookList.Contains(item)) itemToRemoveList.Add(item);
        foreach (Item item in itemToRemoveList) itemToCookTime.Remove(item);
    }
}
