/*
 * Turns a luggage authoring component's spawn groups and weighted custom items into fixed
 * snapshots. It rechecks later that the live authoring still matches those snapshots and writes
 * them to a binary manifest. The CreateAll methods reject bad authored input with
 * ArgumentException. The Validate methods throw InvalidOperationException when the authoring has
 * changed since the snapshot was taken. Item lookups are passed on to ItemContract, and the two
 * readonly structs only carry resolved results.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class LuggageSpawnGroupContract
{
	/// <summary>
	/// Points are stored as bindings relative to the luggage root, so Validate can resolve them
	/// again against a root passed in later.
	/// </summary>
	private readonly TransformBinding[] Points;
	private LuggageSpawnGroupContract(int Weight, TransformBinding[] Points)
	{
		this.Weight = Weight;
		this.Points = Points;
	}

	internal int Weight { get; }

	/// <summary>
	/// Needs at least one group. Each group needs a weight of 1 or more and at least one point.
	/// Every point must be a distinct, active descendant of Root, with no prop spawner on the path.
	/// It also must not overlap ActivateOnOpen when that is set.
	/// </summary>
	internal static LuggageSpawnGroupContract[] CreateAll(JalletixLuggageAuthoring Source, Transform Root,
		Transform ActivateOnOpen, BiomeId BiomeId)
	{
		if (Source.SpawnGroups.Count == 0)
		{
			throw new ArgumentException($"Biome '{BiomeId}' luggage '{Source.Id}' " +
				"has no spawn groups.", "source");
		}
		var Groups = new LuggageSpawnGroupContract[Source.SpawnGroups.Count];
		// The sum is kept in a long so it cannot wrap before the check. For example, weights
		// int.MaxValue and 1 add up to 2147483648 and throw.
		long TotalWeight = 0;
		for (var GroupIndex = 0; GroupIndex < Groups.Length; GroupIndex++)
		{
			var Source2 = Source.SpawnGroups[GroupIndex];
			if (Source2 == null || Source2.Weight < 1 || Source2.Points.Count == 0)
			{
				throw new ArgumentException($"Biome '{BiomeId}' luggage '{Source.Id}' has " +
					"an invalid spawn group.", "source");
			}
			TotalWeight += Source2.Weight;
			if (TotalWeight > int.MaxValue)
			{
				throw new ArgumentException($"Biome '{BiomeId}' luggage '{Source.Id}' spawn-" +
					"group weight exceeds Int32 capacity.", "source");
			}
			var Points = new TransformBinding[Source2.Points.Count];
			// A new set is made for each group, so the same Transform may appear in two different
			// groups but not twice in one.
			var Unique = new HashSet<Transform>();
			for (var PointIndex = 0; PointIndex < Points.Length; PointIndex++)
			{
				var Point = Source2.Points[PointIndex];
				if (Point == null || !Unique.Add(Point) || Point == Root ||
					!TransformOwnership.Contains(Root, Point) ||
					!FinalForceAuthoringContract.ActiveBelow(Point, Root, null) ||
					TransformOwnership.HasPropSpawnerInPath(Root, Point) ||
					ActivateOnOpen is not null && TransformOwnership.Overlaps(ActivateOnOpen, Point))
				{
					throw new ArgumentException($"Biome '{BiomeId}' luggage '{Source.Id}' has " +
						"a missing, duplicate, inactive, or unowned spawn point.", "source");
				}
				Points[PointIndex] = TransformBinding.Create(Root, Point);
			}
			Groups[GroupIndex] = new LuggageSpawnGroupContract(Source2.Weight, Points);
		}
		return Groups;
	}

	/// <summary>
	/// The weight, point count and each point at the same index must match the snapshot. Reordering
	/// the group's points therefore counts as a change.
	/// </summary>
	internal void Validate(JalletixLuggageSpawnGroup Group, Transform LuggageRoot, Transform ActivateOnOpen,
		BiomeId BiomeId, string Id)
	{
		if (Group == null || Group.Weight != Weight || Group.Points.Count != Points.Length)
		{
			throw new InvalidOperationException($"Biome '{BiomeId}' luggage '{Id}' changed " +
				"its spawn-group shape.");
		}
		var Unique = new HashSet<Transform>();
		for (var Index = 0; Index < Points.Length; Index++)
		{
			// The stored binding is resolved against the root supplied now, and the result is
			// compared by reference with the authored point at the same index.
			var Point = Points[Index].ResolveValidated(LuggageRoot, BiomeId.Value,
				"luggage spawn point");
			if (Group.Points[Index] != Point || !Unique.Add(Point) || Point == LuggageRoot ||
				!FinalForceAuthoringContract.ActiveBelow(Point, LuggageRoot, null) ||
				TransformOwnership.HasPropSpawnerInPath(LuggageRoot, Point) ||
				ActivateOnOpen is not null && TransformOwnership.Overlaps(ActivateOnOpen, Point))
			{
				throw new InvalidOperationException($"Biome '{BiomeId}' luggage '{Id}' changed " +
					"its spawn points.");
			}
		}
	}

	/// <summary>
	/// Layout is the weight, then the point count, then each point's binding in stored order. A
	/// reader has to consume them in that order.
	/// </summary>
	internal void WriteManifest(System.IO.BinaryWriter Writer)
	{
		Writer.Write(Weight);
		Writer.Write(Points.Length);
		foreach (var Point in Points)
		{
			Point.WriteManifest(Writer);
		}
	}
}

internal sealed class WeightedLuggageItemContract
{
	private readonly ItemContract Item;
	private WeightedLuggageItemContract(ItemContract Item, int Weight)
	{
		this.Item = Item;
		this.Weight = Weight;
	}

	internal int Weight { get; }

	internal static WeightedLuggageItemContract[] CreateAll(JalletixLuggageAuthoring Source, BiomeId BiomeId)
	{
		// Unlike spawn groups, an empty custom item list is accepted and gives an empty array.
		var Contracts = new WeightedLuggageItemContract[Source.CustomItems.Count];
		// Items are deduplicated by GameObject across the whole list. Listing the same item twice
		// with different weights is rejected.
		var Unique = new HashSet<GameObject>();
		long TotalWeight = 0;
		for (var Index = 0; Index < Contracts.Length; Index++)
		{
			var Entry = Source.CustomItems[Index];
			if (Entry == null || Entry.Item == null || !Unique.Add(Entry.Item) || Entry.Weight < 1)
			{
				throw new ArgumentException($"Biome '{BiomeId}' luggage '{Source.Id}' has a " +
					"missing, duplicate, or invalid custom item.", "source");
			}
			TotalWeight += Entry.Weight;
			if (TotalWeight > int.MaxValue)
			{
				throw new ArgumentException($"Biome '{BiomeId}' luggage '{Source.Id}' custom-" +
					"item weight exceeds Int32 capacity.", "source");
			}
			Contracts[Index] = new WeightedLuggageItemContract(ItemContract.Create(Entry.Item,
				BiomeId, $"luggage '{Source.Id}'"), Entry.Weight);
		}
		return Contracts;
	}

	/// <summary>
	/// This forwards to the item's database resolution with a luggage label for error messages.
	/// ClearExternal forwards to the matching clear.
	/// </summary>
	internal void ResolveExternal(ItemDatabaseCatalog Catalog, BiomeId BiomeId, string Id)
	{
		Item.ResolveDatabase(Catalog, BiomeId, $"luggage '{Id}'");
	}

	/// <summary>
	/// Pairs the runtime GameObject with this entry's weight. ResolveRuntime below returns only the
	/// GameObject.
	/// </summary>
	internal ResolvedLuggageItem Resolve(BiomeId BiomeId, string Id)
	{
		var Runtime = Item.ResolveRuntime(BiomeId, $"luggage '{Id}'");
		return new ResolvedLuggageItem(Runtime, Weight);
	}

	internal GameObject ResolveRuntime(BiomeId BiomeId, string Id)
	{
		return Item.ResolveRuntime(BiomeId, $"luggage '{Id}'");
	}

	internal void ClearExternal()
	{
		Item.ClearExternal();
	}

	internal void Validate(JalletixLuggageItemEntry Entry, BiomeId BiomeId, string Id)
	{
		// The item's own source is checked first. After that, the entry must reference the same
		// GameObject and carry the same weight as at creation.
		Item.ValidateSource(BiomeId, $"luggage '{Id}'");
		if (Entry == null || Entry.Item != Item.Source || Entry.Weight != Weight)
		{
			throw new InvalidOperationException($"Biome '{BiomeId}' luggage '{Id}' changed " +
				"its custom items.");
		}
	}

	/// <summary>
	/// Layout is the weight, followed by whatever the item contract writes.
	/// </summary>
	internal void WriteManifest(System.IO.BinaryWriter Writer)
	{
		Writer.Write(Weight);
		Item.WriteManifest(Writer);
	}
}

internal readonly struct ResolvedLuggageItem
{
	internal ResolvedLuggageItem(GameObject Item, int Weight)
	{
		this.Item = Item;
		this.Weight = Weight;
	}

	internal GameObject Item { get; }
	internal int Weight { get; }
}

/// <summary>
/// An immutable bundle describing one luggage after resolution. It carries the authoring, the
/// native luggage and its root, flags, spawn chance, resolved custom items, contents and a
/// replacement fingerprint.
/// </summary>
internal readonly struct ResolvedLuggage
{
	internal ResolvedLuggage(JalletixLuggageAuthoring Authoring, Luggage NativeLuggage, GameObject Root, bool Generated,
		float SpawnChance, JalletixLuggageAuthoring ReplacesAuthored, ResolvedLuggageItem[] CustomItems,
		NativeLuggageContents Contents, NativeLuggageFingerprint NativeReplacementFingerprint)
	{
		this.Authoring = Authoring;
		Luggage = NativeLuggage;
		this.Root = Root;
		this.Generated = Generated;
		this.SpawnChance = SpawnChance;
		this.ReplacesAuthored = ReplacesAuthored;
		this.CustomItems = CustomItems;
		this.Contents = Contents;
		this.NativeReplacementFingerprint = NativeReplacementFingerprint;
	}

	internal JalletixLuggageAuthoring Authoring { get; }
	internal Luggage Luggage { get; }
	internal GameObject Root { get; }
	internal bool Generated { get; }
	internal float SpawnChance { get; }
	internal JalletixLuggageAuthoring ReplacesAuthored { get; }
	internal ResolvedLuggageItem[] CustomItems { get; }
	internal NativeLuggageContents Contents { get; }
	internal NativeLuggageFingerprint NativeReplacementFingerprint { get; }
}
