/*
 * Stores the inspector settings for an item spawner: a root object, the item to spawn, candidate
 * spawn points, a spawn chance and room or ascent requirements, exposed through read-only
 * properties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Spawning/Item Spawner")]
public sealed class JalletixItemSpawnerAuthoring : MonoBehaviour
{
    [SerializeField] private GameObject root;
    [SerializeField] private GameObject item;
    [SerializeField] private Transform[] spawnPoints = Array.Empty<Transform>();
    /// <summary>
    /// Range limits only inspector editing, so a value set from data or script can still fall
    /// outside zero to one.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float chance = 1f;
    [SerializeField, Min(0f)] private int playersInRoomRequirement;
    [SerializeField] private int belowAscentRequirement = -1;
    [SerializeField] private bool isKinematic;
    [SerializeField] private bool centerItemsVisually;
    public GameObject Root => root;
    public GameObject Item => item;
    /// <summary>
    /// A null array is reported as an empty list, so callers never receive null here.
    /// </summary>
    public IReadOnlyList<Transform> SpawnPoints => spawnPoints ?? Array.Empty<Transform>();
    public float Chance => chance;
    public int PlayersInRoomRequirement => playersInRoomRequirement;
    public int BelowAscentRequirement => belowAscentRequirement;
    public bool IsKinematic => isKinematic;
    public bool CenterItemsVisually => centerItemsVisually;
}
