/*
 * Describes a group of weighted child roots, one of which is picked locally from a seed. Entries
 * are not stored as a plain list but read from a SerializeReference array through the bundle
 * reader, then cached. After each deserialization the cache is cleared, so the next read of
 * Entries rebuilds it from the current data.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>One weighted child root in a variation group.</summary>
    [Serializable]
    public sealed class JalletixVariationEntry
    {
        [SerializeField] GameObject root;
        /// <summary>
        /// Range limits Inspector input to 0 to 100. Weight returns whatever is serialized.
        /// </summary>
        [SerializeField, Range(0f, 100f)] float weight = 1f;
        // Stable variation identity independent of future sibling reordering.
        [SerializeField, HideInInspector] string EntryIdValue = "";
        public GameObject Root => root;
        public float Weight => weight;
        public string EntryId => EntryIdValue ?? "";
    }

    /// <summary>Source bundle content for a seeded local child selector.</summary>
    [AddComponentMenu("JALLETIX/Variations/Variation Group")]
    public sealed class JalletixVariationAuthoring : MonoBehaviour, ISerializationCallbackReceiver
    {
        [SerializeField] string id = "";
        /// <summary>
        /// This is a cache that is never serialized. It is built on first access of Entries.
        /// </summary>
        [NonSerialized] JalletixVariationEntry[] PreparedEntries;
        [SerializeReference, HideInInspector] object[] BundleEntries;
        public string Id => id ?? "";
        public IReadOnlyList<JalletixVariationEntry> Entries => PreparedEntries ??= JalletixBundleSerialization.ReadArray<JalletixVariationEntry>(BundleEntries, "variation entries");
        void ISerializationCallbackReceiver.OnBeforeSerialize() { }
        /// <summary>
        /// Clearing the cache after load makes the next Entries read rebuild it from the freshly
        /// deserialized BundleEntries.
        /// </summary>
        void ISerializationCallbackReceiver.OnAfterDeserialize() { PreparedEntries = null; }
    }
}
