/*
 * Captures the live item database into an indexed snapshot and defines the two results a
 * force-spawn name can resolve to: one database item or a family of native prop prefabs. Capture
 * sorts rows by ID, rejects inconsistent rows and indexes the rest by ID and exact object name.
 * Resolve, ResolveId and Validate later recheck an entry against the live database. Each
 * resolution hashes its prefab hierarchy when built, rechecks that hash before handing prefabs
 * out, and writes a fingerprint used for manifests and food-pool hashes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Built only through Capture; it keeps the captured database so Validate can detect that the
    /// live singleton was replaced.
    /// </summary>
    internal sealed class ItemDatabaseCatalog
    {
        private readonly ItemDatabase database;
        private readonly Dictionary<ushort, Entry> byId;
        /// <summary>
        /// Names map to arrays because several items can share one object name; the catalog's
        /// Resolve rejects such names.
        /// </summary>
        private readonly Dictionary<string, Entry[]> byName;

        private ItemDatabaseCatalog(ItemDatabase database, Dictionary<ushort, Entry> byId, Dictionary<string, Entry[]> byName)
        {
            this.database = database;
            this.byId = byId;
            this.byName = byName;
        }

        internal readonly struct Entry
        {
            internal Entry(ushort key, Item item)
            {
                Key = key;
                Item = item;
            }

            internal ushort Key { get; }
            internal Item Item { get; }
        }

        /// <summary>
        /// Throws when the singleton or its lookup is null. Rows with a null item or game object
        /// are skipped. A row whose key differs from the item's ID, or whose prefab does not hold
        /// exactly that one Item, aborts the whole capture.
        /// </summary>
        internal static ItemDatabaseCatalog Capture()
        {
            ItemDatabase database = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            if (database == null || database.itemLookup == null)
            {
                throw new InvalidOperationException("PEAK's live ItemDatabase catalog is unavailable.");
            }

            // Copying and sorting by key puts entries within each name group in ascending ID
            // order.
            var rows = new List<KeyValuePair<ushort, Item>>(database.itemLookup);
            rows.Sort(delegate(KeyValuePair<ushort, Item> left, KeyValuePair<ushort, Item> right)
            {
                return left.Key.CompareTo(right.Key);
            });
            var byId = new Dictionary<ushort, Entry>(rows.Count);
            var grouped = new Dictionary<string, List<Entry>>(StringComparer.Ordinal);
            foreach (KeyValuePair<ushort, Item> row in rows)
            {
                Item item = row.Value;
                if (item == null || item.gameObject == null)
                {
                    continue;
                }
                if (item.itemID != row.Key)
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "ItemDatabase identity {0} points to item ID {1} on '{2}'.",
                        row.Key,
                        item.itemID,
                        item.gameObject.name));
                }
                // The search includes inactive children, so a second Item anywhere in the prefab
                // makes the row ambiguous.
                Item[] roots = item.gameObject.GetComponentsInChildren<Item>(true);
                if (roots.Length != 1 || !NativeFixtures.SameObject(roots[0], item))
                {
                    throw new InvalidOperationException(string.Format(
                        CultureInfo.InvariantCulture,
                        "ItemDatabase identity {0} has an ambiguous live item-prefab contract.",
                        row.Key));
                }

                var entry = new Entry(row.Key, item);
                byId.Add(row.Key, entry);
                string name = item.gameObject.name;
                List<Entry> list;
                if (!grouped.TryGetValue(name, out list))
                {
                    grouped.Add(name, list = new List<Entry>());
                }
                list.Add(entry);
            }

            var byName = new Dictionary<string, Entry[]>(grouped.Count, StringComparer.Ordinal);
            foreach (KeyValuePair<string, List<Entry>> group in grouped)
            {
                byName.Add(group.Key, group.Value.ToArray());
            }

            return new ItemDatabaseCatalog(database, byId, byName);
        }

        /// <summary>
        /// Looks up by key, then requires the live mapping, object name and type name to still
        /// match before returning the item's game object.
        /// </summary>
        internal GameObject Resolve(ushort key, string name, string type, string context)
        {
            Entry entry;
            if (!byId.TryGetValue(key, out entry))
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} item '{1}' ({2}) is absent from PEAK's live ItemDatabase.",
                    context,
                    name,
                    key));
            }
            Validate(entry, name, type, context);
            return entry.Item.gameObject;
        }

        /// <summary>
        /// Exact, ordinal match on the object name.
        /// </summary>
        internal bool TryGet(string name, out Entry[] entries)
        {
            return byName.TryGetValue(name, out entries);
        }

        /// <summary>
        /// Validates against the entry's own current name and type, so the check passes while the
        /// live mapping, ID and prefab stay the same; a new resolution is built on each call.
        /// </summary>
        internal NativeItemSpawnResolution ResolveId(ushort Id)
        {
            Entry entry;
            if (!byId.TryGetValue(Id, out entry))
            {
                throw new InvalidOperationException("Native food item " + Id + " is absent from the ItemDatabase.");
            }
            Validate(entry, entry.Item.gameObject.name, entry.Item.GetType().FullName, "Native food pool");
            return new NativeItemSpawnResolution(entry.Item.gameObject.name, Id, entry.Item);
        }

        /// <summary>
        /// Adds one Item entry per indexed item and records each name in Names, which the caller
        /// extends with prop names for its ForceName entries.
        /// </summary>
        internal void ProjectItems(List<NativeContentEntry> Entries, HashSet<string> Names)
        {
            foreach (Entry row in byId.Values)
            {
                Item item = row.Item;
                string name = item.gameObject.name;
                Type type = item.GetType();
                Names.Add(name);
                var entry = new NativeContentEntry
                {
                    Kind = NativeContentPickKind.Item,
                    Id = row.Key.ToString(CultureInfo.InvariantCulture),
                    Name = name,
                    ItemId = row.Key,
                    ComponentType = type.FullName ?? type.Name,
                    ComponentAssembly = type.Assembly.GetName().Name,
                    CandidateCount = 1,
                    ImageAbsence = "Thumbnails are unavailable for this content."
                };
                // An item without UIData passes a null icon.
                NativeContentTools.CaptureItemIcon(entry, item.UIData == null ? null : item.UIData.icon);
                Entries.Add(entry);
            }
        }

        /// <summary>
        /// Fails if the live singleton is no longer the captured database, if the key now maps to
        /// another item, or if the item's ID, object name or type name differ from the expected
        /// values. Type names compare FullName, falling back to Name.
        /// </summary>
        private void Validate(Entry entry, string name, string type, string context)
        {
            Item item = entry.Item;
            Item current;
            if (database == null
                || !NativeFixtures.SameObject(Zorro.Core.SingletonAsset<ItemDatabase>.Instance, database)
                || database.itemLookup == null
                || !database.itemLookup.TryGetValue(entry.Key, out current)
                || !NativeFixtures.SameObject(current, item)
                || item == null
                || item.itemID != entry.Key
                || item.gameObject == null
                || !string.Equals(item.gameObject.name, name, StringComparison.Ordinal)
                || !string.Equals(item.GetType().FullName ?? item.GetType().Name, type, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(string.Format(
                    CultureInfo.InvariantCulture,
                    "{0} item '{1}' ({2}) changed its live ItemDatabase mapping.",
                    context,
                    name,
                    entry.Key));
            }
        }
    }

    /// <summary>
    /// Name is the force or content name this resolution was built for.
    /// </summary>
    internal abstract class NativeSpawnResolution
    {
        protected NativeSpawnResolution(string name)
        {
            Name = name;
        }

        internal string Name { get; }
        /// <summary>
        /// Writes a deterministic description used for revision fingerprints and food-pool hashes.
        /// </summary>
        internal abstract void WriteFingerprint(BinaryWriter writer);
    }

    internal sealed class NativeItemSpawnResolution : NativeSpawnResolution
    {
        private readonly ushort key;
        private readonly Item item;
        private readonly GameObject prefab;
        private readonly string type;
        private readonly byte[] fingerprint;

        internal NativeItemSpawnResolution(string name, ushort key, Item item) : base(name)
        {
            this.key = key;
            this.item = item;
            prefab = item.gameObject;
            type = item.GetType().FullName ?? item.GetType().Name;
            // The hierarchy hash is taken once here and compared again in Prefab.
            fingerprint = DeterministicObjectIdentity.HashObjectHierarchy(prefab.transform, "JALLETIX/ForceItemCandidate/v1", null);
        }

        /// <summary>
        /// Returns the prefab only after rechecking that the live database still maps the key to
        /// the same item and that the item's ID, object, name and type are unchanged. It also
        /// checks that the item is still the only Item in the hierarchy and that the hierarchy hash
        /// still matches.
        /// </summary>
        internal GameObject Prefab()
        {
            ItemDatabase db = Zorro.Core.SingletonAsset<ItemDatabase>.Instance;
            Item currentItem;
            if (db == null
                || db.itemLookup == null
                || !db.itemLookup.TryGetValue(key, out currentItem)
                || !NativeFixtures.SameObject(currentItem, item)
                || item == null
                || item.itemID != key
                || !NativeFixtures.SameObject(item.gameObject, prefab)
                || prefab == null
                || !string.Equals(prefab.name, Name, StringComparison.Ordinal)
                || !string.Equals(item.GetType().FullName ?? item.GetType().Name, type, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("Forced item '" + Name + "' changed its sealed ItemDatabase identity " + key + ".");
            }
            Item[] roots = prefab.GetComponentsInChildren<Item>(true);
            if (roots.Length != 1 || !NativeFixtures.SameObject(roots[0], item))
            {
                throw new InvalidOperationException("Forced item '" + Name + "' changed its live item-prefab contract.");
            }
            byte[] current = DeterministicObjectIdentity.HashObjectHierarchy(prefab.transform, "JALLETIX/ForceItemCandidate/v1", null);
            if (!DeterministicObjectIdentity.SameHash(fingerprint, current))
            {
                throw new InvalidOperationException("Forced item '" + Name + "' changed its sealed prefab fingerprint.");
            }
            return prefab;
        }

        internal override void WriteFingerprint(BinaryWriter writer)
        {
            writer.Write(Name);
            // Tag 0 marks an item and tag 1 a prop, so equal names of different kinds write
            // different bytes.
            writer.Write((byte)0);
            writer.Write(key);
            // Both the key and the item's ID are written; Prefab requires them to be equal.
            writer.Write(item.itemID);
            writer.Write(type);
            // The length prefix precedes the raw hash bytes.
            writer.Write(fingerprint.Length);
            writer.Write(fingerprint);
        }
    }

    /// <summary>
    /// Family of prop prefabs sharing one name, in the stable-key order produced by the catalog
    /// scan.
    /// </summary>
    internal sealed class NativePropSpawnResolution : NativeSpawnResolution
    {
        private readonly PropEntry[] props;

        internal NativePropSpawnResolution(string name, PropEntry[] props) : base(name)
        {
            this.props = props;
        }

        /// <summary>
        /// Builds the candidates in sealed order and validates that array against itself, which
        /// revalidates every entry.
        /// </summary>
        internal GameObject[] PropFamily()
        {
            var family = new GameObject[props.Length];
            for (int index = 0; index < props.Length; index++)
            {
                family[index] = props[index].Candidate;
            }
            ValidateFamily(family);
            return family;
        }

        /// <summary>
        /// The caller's array must match in length and hold the same object at each index, compared
        /// by reference; each entry's name, structure and hash are revalidated as it is checked.
        /// </summary>
        internal void ValidateFamily(GameObject[] Expected)
        {
            if (Expected.Length != props.Length)
            {
                throw new InvalidOperationException("Forced native prop '" + Name + "' changed its sealed family size.");
            }
            for (int index = 0; index < props.Length; index++)
            {
                props[index].Validate(Name);
                if (!ReferenceEquals(Expected[index], props[index].Candidate))
                {
                    throw new InvalidOperationException("Forced native prop '" + Name + "' replaced its sealed candidate at index " + index + ".");
                }
            }
        }

        /// <summary>
        /// Finds the entry by instance ID, revalidates it and returns its key; a candidate outside
        /// the family throws.
        /// </summary>
        internal string StableKey(GameObject candidate)
        {
            int candidateId = candidate.GetInstanceID();
            foreach (PropEntry prop in props)
            {
                if (prop.Candidate.GetInstanceID() == candidateId)
                {
                    prop.Validate(Name);
                    return prop.StableKey;
                }
            }
            throw new InvalidOperationException("Forced native prop '" + Name + "' selected a candidate outside its sealed family.");
        }

        /// <summary>
        /// True when any entry recorded the given root among the roots containing it.
        /// </summary>
        internal bool RequiresNativeSource(int SourceInstanceId)
        {
            foreach (PropEntry prop in props)
            {
                if (prop.RequiresNativeSource(SourceInstanceId))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Entries are written in family order, so a reordered family produces a different
        /// fingerprint.
        /// </summary>
        internal override void WriteFingerprint(BinaryWriter writer)
        {
            writer.Write(Name);
            writer.Write((byte)1);
            writer.Write(props.Length);
            foreach (PropEntry prop in props)
            {
                prop.WriteFingerprint(writer);
            }
        }

        /// <summary>
        /// One candidate with its stable key, the sorted IDs of source roots containing it, and a
        /// hierarchy hash taken at construction.
        /// </summary>
        internal sealed class PropEntry
        {
            private readonly string stableKey;
            private readonly byte[] fingerprint;
            private readonly int[] NativeSourceInstanceIds;

            internal PropEntry(GameObject Candidate, string StableKey, int[] NativeSourceInstanceIds)
            {
                this.Candidate = Candidate;
                this.stableKey = StableKey;
                this.NativeSourceInstanceIds = NativeSourceInstanceIds;
                fingerprint = DeterministicObjectIdentity.HashObjectHierarchy(Candidate.transform, "JALLETIX/ForcePropCandidate/v1", null);
            }

            internal GameObject Candidate { get; }
            internal string StableKey
            {
                get { return stableKey; }
            }

            /// <summary>
            /// The candidate must still exist with the exact name, pass the catalog's structural
            /// checks and still hash to the sealed value.
            /// </summary>
            internal void Validate(string name)
            {
                if (Candidate == null || !string.Equals(Candidate.name, name, StringComparison.Ordinal))
                {
                    throw new InvalidOperationException("Forced native prop '" + name + "' changed its sealed candidate '" + StableKey + "'.");
                }
                NativeSpawnCatalog.ValidateCandidate(Candidate, name, StableKey);
                byte[] current = DeterministicObjectIdentity.HashObjectHierarchy(Candidate.transform, "JALLETIX/ForcePropCandidate/v1", null);
                if (!DeterministicObjectIdentity.SameHash(fingerprint, current))
                {
                    throw new InvalidOperationException("Forced native prop '" + name + "' changed its candidate fingerprint at '" + StableKey + "'.");
                }
            }

            internal bool RequiresNativeSource(int SourceInstanceId)
            {
                foreach (int NativeSourceInstanceId in NativeSourceInstanceIds)
                {
                    if (NativeSourceInstanceId == SourceInstanceId)
                    {
                        return true;
                    }
                }
                return false;
            }

            internal void WriteFingerprint(BinaryWriter writer)
            {
                writer.Write(StableKey);
                writer.Write(fingerprint.Length);
                writer.Write(fingerprint);
            }
        }
    }
}
