/*
 * Describes one authored luggage prop: its identity, opening animation and timing, what it
 * contains and whether it replaces another luggage definition. Spawn groups and custom items are
 * serialized by reference as untyped object arrays, converted to typed arrays by
 * JalletixBundleSerialization.ReadArray on first access and cached in unserialized fields.
 * Deserialization clears both caches, so the next read rebuilds them from the freshly loaded data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public sealed class JalletixLuggageSpawnGroup
{
    [SerializeField] private Transform[] PointsValue = Array.Empty<Transform>();
    /// <summary>
    /// Min(1) applies only in the inspector; weights loaded from data are returned as stored.
    /// </summary>
    [SerializeField, Min(1)] private int WeightValue = 1;
    public IReadOnlyList<Transform> Points => PointsValue ?? Array.Empty<Transform>();
    public int Weight => WeightValue;
}

[Serializable]
public sealed class JalletixLuggageItemEntry
{
    [SerializeField] private GameObject ItemValue;
    [SerializeField, Min(1)] private int WeightValue = 1;
    public GameObject Item => ItemValue;
    public int Weight => WeightValue;
}

[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Props/Luggage")]
public sealed class JalletixLuggageAuthoring : MonoBehaviour,
    ISerializationCallbackReceiver
{
    [SerializeField] private string IdValue = "";
    [SerializeField] private string DisplayNameValue = "";
    /// <summary>
    /// Typed cache for SpawnGroups; it has no SerializeField, so Unity never writes it and it
    /// starts null after each load.
    /// </summary>
    private JalletixLuggageSpawnGroup[] PreparedSpawnGroups;
    /// <summary>
    /// Untyped source data for spawn groups, hidden from the inspector and read through
    /// SpawnGroups.
    /// </summary>
    [SerializeReference, HideInInspector] private object[] BundleSpawnGroups;
    [SerializeField] private RuntimeAnimatorController AnimatorControllerValue;
    [SerializeField, Min(0f)] private float OpenTimeValue = 0.5f;
    [SerializeField] private GameObject ActivateOnOpenValue;
    [SerializeField] private string NativeContentsIdValue = "";
    [SerializeField] private JalletixLuggageContentsMode ContentsModeValue;
    private JalletixLuggageItemEntry[] PreparedCustomItems;
    [SerializeReference, HideInInspector] private object[] BundleCustomItems;
    [SerializeField] private JalletixLuggageRepeatMode RepeatModeValue;
    [SerializeField, Range(0f, 1f)] private float SpawnChanceValue = 1f;
    [SerializeField] private string ReplacesNativeIdValue = "";
    [SerializeField] private JalletixLuggageAuthoring ReplacesAuthoredValue;
    /// <summary>
    /// Text properties turn a null field into an empty string, so callers can compare without null
    /// checks.
    /// </summary>
    public string Id => IdValue ?? "";
    public string DisplayName => DisplayNameValue ?? "";

    /// <summary>
    /// Conversion runs on the first read only; later reads return the cached array until
    /// OnAfterDeserialize resets it. The label names the data in any error ReadArray reports.
    /// </summary>
    public IReadOnlyList<JalletixLuggageSpawnGroup> SpawnGroups =>
        PreparedSpawnGroups ?? (PreparedSpawnGroups =
            JalletixBundleSerialization.ReadArray<JalletixLuggageSpawnGroup>(
                BundleSpawnGroups,
                "luggage spawn groups"));

    public RuntimeAnimatorController AnimatorController => AnimatorControllerValue;
    public float OpenTime => OpenTimeValue;
    public GameObject ActivateOnOpen => ActivateOnOpenValue;
    public JalletixLuggageContentsMode ContentsMode => ContentsModeValue;

    /// <summary>
    /// Cached the same way as SpawnGroups, from BundleCustomItems.
    /// </summary>
    public IReadOnlyList<JalletixLuggageItemEntry> CustomItems =>
        PreparedCustomItems ?? (PreparedCustomItems =
            JalletixBundleSerialization.ReadArray<JalletixLuggageItemEntry>(
                BundleCustomItems,
                "luggage custom items"));

    public string NativeContentsId => NativeContentsIdValue ?? "";
    public JalletixLuggageRepeatMode RepeatMode => RepeatModeValue;
    public float SpawnChance => SpawnChanceValue;
    public JalletixLuggageAuthoring ReplacesAuthored => ReplacesAuthoredValue;
    public string ReplacesNativeId => ReplacesNativeIdValue ?? "";
    /// <summary>
    /// Required by ISerializationCallbackReceiver; nothing needs preparing before serialization
    /// because the caches are never saved.
    /// </summary>
    void ISerializationCallbackReceiver.OnBeforeSerialize()
    {
    }

    /// <summary>
    /// Clearing both caches here stops a property from returning arrays built from data that
    /// existed before this load.
    /// </summary>
    void ISerializationCallbackReceiver.OnAfterDeserialize()
    {
        PreparedSpawnGroups = null;
        PreparedCustomItems = null;
    }
}
