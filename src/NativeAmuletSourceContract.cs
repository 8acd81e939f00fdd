/*
 * Validates the single amulet-statue spawner under a native container and records, for each of its
 * four prop slots, which amulet type the slot yields plus that item's ID and name. Capture does
 * all checks and throws InvalidOperationException on any mismatch, so an instance always holds a
 * full permutation of the four types. Instances then serve candidate lookups, find the spawner
 * again in a placed copy, compare slot-to-type maps, and write fingerprints. The factory
 * fingerprint extends the plain one with item IDs and names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Peak;
using UnityEngine;

namespace JALLETIX.Library;

/// <summary>
/// Captures PEAK's amulet-statue source from a fully materialized native
/// layout.  The spawner keeps its own semantic category.  Every pickup is a
/// native <see cref="AmuletBase"/> owned by the statue's
/// <see cref="FakeItem.realItemPrefab"/>; the four bindings must be a
/// bijection onto the native amulet types.
/// </summary>
internal sealed class NativeAmuletSourceContract
{
    private const int AmuletTypeCount = 4;
    private const int FingerprintVersion = 1;

    /// <summary>
    /// SemanticTypes[i] is the amulet index yielded by prop slot i; Capture ensures it is a
    /// permutation of 0..3.
    /// </summary>
    private readonly int[] SemanticTypes;
    private readonly GameObject[] CandidateValues;
    private readonly ushort[] ItemIds;
    private readonly string[] ItemNames;

    private NativeAmuletSourceContract(
        PropSpawner_AmuletStatues Source,
        Transform Container,
        int[] SemanticTypes,
        ushort[] ItemIds,
        string[] ItemNames)
    {
        this.Source = Source;
        Category = Source.statueIndex;
        this.SemanticTypes = SemanticTypes;
        // Cloning the prop array keeps candidates fixed even if the spawner's array slots are
        // reassigned later.
        CandidateValues = (GameObject[])Source.props.Clone();
        this.ItemIds = ItemIds;
        this.ItemNames = ItemNames;
        SourceBindings = Array.AsReadOnly(new[]
        {
            "native:" + DeterministicObjectIdentity
                .RelativeComponentStructuralPath(Source, Container)
        });
    }

    internal PropSpawner_AmuletStatues Source { get; }
    internal int Category { get; }
    /// <summary>
    /// Category is 0..3, so the bit is 1, 2, 4 or 8; for example, category 2 gives 4.
    /// </summary>
    internal int CoverageBit => 1 << Category;
    internal int CandidateCount => CandidateValues.Length;
    internal GameObject Candidate(int Index) => CandidateValues[Index];
    internal IReadOnlyList<string> SourceBindings { get; }

    /// <summary>
    /// Returns the captured spawner if it still lies inside the given container. Otherwise it
    /// returns the first spawner anywhere below that container, inactive objects included, and
    /// throws if there is none.
    /// </summary>
    internal PropSpawner_AmuletStatues PlacedGenerator(Transform Container) =>
        TransformOwnership.Contains(Container, Source.transform)
            ? Source
            : Container.GetComponentInChildren<PropSpawner_AmuletStatues>(
                  true) ??
                throw new InvalidOperationException(
                    "A placed native segment lost its sealed amulet generator.");

    internal static NativeAmuletSourceContract Capture(Transform Container)
    {
        if (!Container)
        {
            throw new ArgumentNullException(nameof(Container));
        }

        PropSpawner_AmuletStatues[] generators =
            Container.GetComponentsInChildren<
                PropSpawner_AmuletStatues>(true);
        // The exact type check rejects subclasses, which GetComponentsInChildren would also
        // return.
        if (generators.Length != 1 || !generators[0] ||
            generators[0].GetType() != typeof(
                PropSpawner_AmuletStatues))
        {
            throw new InvalidOperationException(
                "A native segment container must own exactly one PEAK amulet-statue spawner.");
        }

        PropSpawner_AmuletStatues source = generators[0];
        // The category must index one of the four types, and the catalog must hold exactly four
        // props.
        if (source.statueIndex is < 0 or >= AmuletTypeCount ||
            source.props == null ||
            source.props.Length != AmuletTypeCount)
        {
            throw new InvalidOperationException(
                "PEAK's native amulet-statue spawner has an invalid category or prop catalog.");
        }

        int[] semanticTypes = new int[AmuletTypeCount];
        ushort[] itemIds = new ushort[AmuletTypeCount];
        string[] itemNames = new string[AmuletTypeCount];
        int seenMask = 0;
        // seenMask records the types already claimed. For example, slots yielding 2, 0, 3, 1 build
        // the mask 4, 5, 13, 15, and any repeat hits a set bit and throws.
        for (int index = 0; index < semanticTypes.Length; index++)
        {
            GameObject candidate = source.props[index];
            FakeItem[] fakeItems = candidate
                ? candidate.GetComponentsInChildren<FakeItem>(true)
                : Array.Empty<FakeItem>();
            if (fakeItems.Length != 1 || !fakeItems[0] ||
                !fakeItems[0].realItemPrefab)
            {
                throw new InvalidOperationException(
                    "A native amulet-statue prop must own exactly one real amulet item binding.");
            }

            // Only components on the prefab root are counted, not its children.
            AmuletBase[] payloads = fakeItems[0].realItemPrefab
                .GetComponents<AmuletBase>();
            if (payloads.Length != 1 || !payloads[0] ||
                payloads[0].amuletIndex is < 0 or >= AmuletTypeCount ||
                (seenMask & (1 << payloads[0].amuletIndex)) != 0)
            {
                throw new InvalidOperationException(
                    "PEAK's native amulet-statue prop catalog is not a four-type semantic bijection.");
            }

            semanticTypes[index] = payloads[0].amuletIndex;
            itemIds[index] = fakeItems[0].realItemPrefab.itemID;
            // A null name is stored as empty because BinaryWriter.Write(string) throws on null in
            // WriteFactoryFingerprint.
            itemNames[index] = fakeItems[0].itemName ?? string.Empty;
            seenMask |= 1 << semanticTypes[index];
        }

        return new NativeAmuletSourceContract(
            source,
            Container,
            semanticTypes,
            itemIds,
            itemNames);
    }

    /// <summary>
    /// Compares slot by slot, so the same set of types in a different slot order is unequal; the
    /// category is not compared.
    /// </summary>
    internal bool HasSameSemanticBijection(
        NativeAmuletSourceContract Other)
    {
        if (Other == null)
        {
            throw new ArgumentNullException(nameof(Other));
        }
        for (int index = 0; index < SemanticTypes.Length; index++)
        {
            if (SemanticTypes[index] != Other.SemanticTypes[index])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Fingerprint for the native amulet-statue spawner: its category and its
    /// native candidate bijection.
    /// </summary>
    internal void WriteFingerprint(BinaryWriter Writer)
    {
        if (Writer == null)
        {
            throw new ArgumentNullException(nameof(Writer));
        }
        // Layout: version, category, slot count, then one int per slot in slot order.
        Writer.Write(FingerprintVersion);
        Writer.Write(Category);
        Writer.Write(SemanticTypes.Length);
        foreach (int semantic in SemanticTypes)
        {
            Writer.Write(semantic);
        }
    }

    /// <summary>
    /// Appends each slot's two-byte item ID and length-prefixed name after the plain fingerprint,
    /// keeping the same slot order.
    /// </summary>
    internal void WriteFactoryFingerprint(BinaryWriter Writer)
    {
        WriteFingerprint(Writer);
        for (int index = 0; index < ItemIds.Length; index++)
        {
            Writer.Write(ItemIds[index]);
            Writer.Write(ItemNames[index]);
        }
    }
}
