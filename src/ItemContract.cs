/*
 * Pins a single PEAK Item prefab authored for a biome by recording its item ID, object name and
 * runtime type name at creation, then checks those values against the item database. Create
 * captures the snapshot. ValidateSource and ResolveDatabase recheck the authored component before
 * sealing, and ResolveDatabase stores the prefab the catalog returns. ResolveRuntime later
 * requires ItemDatabase to still map the ID to that same prefab. ClearExternal drops the resolved
 * prefab, so ResolveRuntime fails until ResolveDatabase runs again.
 */
#nullable disable
using System;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class ItemContract
{
    private readonly GameObject SourceObject;
    private readonly Item ItemComponent;
    private readonly ushort ItemId;
    private readonly string ItemName;
    private readonly string ItemType;
    private GameObject ResolvedPrefab;

    private ItemContract(GameObject SourceObject, Item ItemComponent)
    {
        this.SourceObject = SourceObject;
        this.ItemComponent = ItemComponent;
        ItemId = ItemComponent.itemID;
        ItemName = ItemComponent.gameObject.name;
        // Falls back to Name when FullName is null. The same expression is used in every later
        // comparison, so the values stay comparable.
        ItemType = ItemComponent.GetType().FullName ?? ItemComponent.GetType().Name;
    }

    internal GameObject Source => SourceObject;

    internal static ItemContract Create(GameObject Source, BiomeId BiomeId, string Owner)
    {
        var items = Source
            ? Source.GetComponentsInChildren<Item>(true)
            : Array.Empty<Item>();
        // Exactly one Item must exist under Source, inactive children included. Zero items or two
        // items both fail, as does a null or destroyed Source.
        if (!Source || items.Length != 1 || !items[0])
        {
            throw new ArgumentException(
                $"Biome '{BiomeId}' {Owner} has a missing or ambiguous PEAK item prefab.",
                "source");
        }

        return new ItemContract(Source, items[0]);
    }

    internal void ResolveDatabase(
        ItemDatabaseCatalog Catalog,
        BiomeId BiomeId,
        string Owner)
    {
        if (Catalog == null)
        {
            throw new ArgumentNullException("catalog");
        }

        // Rechecks the authored snapshot before consulting the catalog, so a drifted item never
        // reaches Resolve.
        if (!ItemComponent
            || ItemComponent.itemID != ItemId
            || ItemComponent.gameObject.name != ItemName
            || (ItemComponent.GetType().FullName
                ?? ItemComponent.GetType().Name) != ItemType)
        {
            throw new InvalidOperationException(
                $"Biome '{BiomeId}' {Owner} changed an authored item before sealing.");
        }

        ResolvedPrefab = Catalog.Resolve(
            ItemId,
            ItemName,
            ItemType,
            $"Biome '{BiomeId}' {Owner}");
    }

    internal GameObject ResolveRuntime(BiomeId BiomeId, string Owner)
    {
        // ResolvedPrefab is null until ResolveDatabase succeeds, and becomes null again after
        // ClearExternal.
        if (!ResolvedPrefab)
        {
            throw new InvalidOperationException(
                $"Biome '{BiomeId}' {Owner} item compatibility was not sealed.");
        }

        // The live database entry must be the same prefab object and must still carry the recorded
        // ID, name and type; any change since sealing throws.
        if (!ItemDatabase.TryGetItem(ItemId, out Item current)
            || !current
            || current.gameObject != ResolvedPrefab
            || current.itemID != ItemId
            || current.gameObject.name != ItemName
            || (current.GetType().FullName ?? current.GetType().Name) != ItemType)
        {
            throw new InvalidOperationException(
                $"Biome '{BiomeId}' {Owner} ItemDatabase mapping changed after sealing.");
        }

        return ResolvedPrefab;
    }

    internal void ClearExternal()
    {
        ResolvedPrefab = null;
    }

    internal void ValidateSource(BiomeId BiomeId, string Owner)
    {
        if (!SourceObject
            || !ItemComponent
            || ItemComponent.itemID != ItemId
            || ItemComponent.gameObject.name != ItemName
            || (ItemComponent.GetType().FullName
                ?? ItemComponent.GetType().Name) != ItemType)
        {
            throw new InvalidOperationException(
                $"Biome '{BiomeId}' {Owner} changed an authored item before sealing.");
        }
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        // Fields are written in the order ID, name, type; the manifest layout depends on this
        // order.
        Writer.Write(ItemId);
        Writer.Write(ItemName);
        Writer.Write(ItemType);
    }
}
