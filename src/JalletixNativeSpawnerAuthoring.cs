/*
 * Rebuilds the spawn entries of the food and content spawners from two hidden parallel arrays
 * after Unity deserializes the component. Each name is paired with the weight at the same index,
 * and the resulting array replaces the matching subclass's list.
 */
using System;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library
{
    public abstract class JalletixNativeSpawnerAuthoring : MonoBehaviour, ISerializationCallbackReceiver
    {
        [SerializeField]
        [HideInInspector]
        private string[] BundleNames;

        [SerializeField]
        [HideInInspector]
        private int[] BundleWeights;

        public abstract JalletixNativeSpawnerSelection Capture();

        void ISerializationCallbackReceiver.OnBeforeSerialize()
        {
        }

        void ISerializationCallbackReceiver.OnAfterDeserialize()
        {
            // Neither array has entries (Unity loads an unset array as empty), so existing entries
            // are kept.
            if (BundleNames is not { Length: > 0 } && BundleWeights is not { Length: > 0 })
            {
                return;
            }
            // Reached when either array has entries; a missing array or unequal lengths then
            // throw.
            if (BundleNames is not { } names || BundleWeights is not { } weights || names.Length != weights.Length)
            {
                throw new InvalidOperationException("Compiled native spawn names and weights do not match.");
            }
            if (names.Length > 256)
            {
                throw new InvalidOperationException("Compiled native spawn lists cannot exceed 256 entries.");
            }
            var entries = new JalletixNativeSpawnEntry[names.Length];
            for (var Index = 0; Index < entries.Length; ++Index)
            {
                entries[Index] = new JalletixNativeSpawnEntry
                {
                    Name = names[Index],
                    Weight = weights[Index]
                };
            }
            // Only the food and content subclasses take the entries; any other subclass throws.
            switch (this)
            {
                case JalletixFoodSpawnerAuthoring food:
                    food.CustomItems = entries;
                    return;
                case JalletixContentSpawnerAuthoring content:
                    content.Content = entries;
                    return;
            }
            throw new InvalidOperationException("Compiled native spawn entries have an unsupported owner.");
        }
    }
}
