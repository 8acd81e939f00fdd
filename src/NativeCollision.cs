using UnityEngine;

namespace JALLETIX.Library;

// Low-level bounded output-mask query. API traversal, sizing transactions, and cache
// publication are owned by NativeTerrainQuery.
internal static class NativeCollision
{
    /// <summary>
    /// Starting size for hit buffers. Larger buffers are capped at MaximumQueryHits.
    /// </summary>
    internal const int InitialQueryHits = 64;
    internal const int MaximumQueryHits = 65536;

    internal static bool IsGeneratedOutput(Transform root, Transform value)
    {
        // The root itself is a source, never an output.
        if (value == root) return false;
        for (Transform? p = value.parent; p; p = p.parent)
        {
            // Any PropSpawner owns a sourceless visual/functional instance; biome roots,
            // authored resources, and players are source rigidbodies even when authoring has
            // visual siblings or child renderers.
            if (p.GetComponent<PropSpawner>()) return true;
            // The walk stops at root, so a PropSpawner above root does not count.
            if (p == root) return false;
        }
        return false;
    }
}
