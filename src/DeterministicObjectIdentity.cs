/*
 * Builds stable identifiers and SHA-256 digests for Unity objects from the scene hierarchy. String
 * identifiers record sibling indices and per-type component ordinals, written as fixed-width hex
 * relative to a given root, or as a Base64-encoded binary record that also names the scene and the
 * root object. Hierarchy digests serialize a transform tree depth-first: names, flags, local
 * transforms, component type names and selected fields of known components. Floats and rotations
 * are normalized first, so that values which are equal but have different bit patterns hash alike.
 * ResolveHierarchy maps a transform under one root to the same index path under another, and
 * SameHash compares two digests.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace JALLETIX.Library;

/// <summary>
/// Holds no state; each method works only from its arguments and the live hierarchy.
/// </summary>
internal static class DeterministicObjectIdentity
{
    /// <summary>
    /// Result is the root index in hex, a colon, then the structural path; both ends must pass the
    /// same root index and T. The root index is 0 when a single root is given.
    /// </summary>
    internal static string RelativeComponentPath<T>(
        T component,
        Transform root,
        int rootIndex = 0)
        where T : Component
    {
        // Example: rootIndex 1, with the component as the first of its type on child 0 of root
        // child 2, gives "00000001:00000002/00000000/#00000000".
        return CanonicalRelativeComponentPath(
            rootIndex,
            RelativeComponentStructuralPath(component, root));
    }

    internal static string CanonicalRelativeComponentPath(
        int RootIndex,
        string StructuralPath)
    {
        // X8 gives eight uppercase hex digits, so every segment has the same width; a negative
        // index prints in two's complement, for example -1 becomes "FFFFFFFF".
        return RootIndex.ToString("X8", CultureInfo.InvariantCulture) +
            ':' +
            StructuralPath;
    }

    internal static string RelativeComponentStructuralPath<T>(
        T Component,
        Transform Root)
        where T : Component
    {
        // The ordinal is counted among components assignable to the compile-time T, so it can
        // differ from the overload below, which counts only the component's runtime type.
        return RelativeComponentStructuralPath(
            Component,
            Root,
            typeof(T));
    }

    internal static string RelativeTypedComponentStructuralPath(
        Component Component,
        Transform Root)
    {
        return RelativeComponentStructuralPath(
            Component,
            Root,
            Component.GetType());
    }

    private static string RelativeComponentStructuralPath(
        Component Component,
        Transform Root,
        System.Type ComponentType)
    {
        // Sibling indices are collected leaf-first while walking up, and the Root itself
        // contributes no index; a component on Root gets a path of just "#" plus its ordinal.
        var ancestors = new List<int>();
        var current = Component.transform;
        while (current != Root)
        {
            // Reaching a scene root without meeting Root means the component is not under Root,
            // and this includes the case where Root is null.
            if (current.parent == null)
            {
                throw new System.InvalidOperationException(
                    "A generated " + ComponentType.Name + " is outside its feature root.");
            }
            ancestors.Add(current.GetSiblingIndex());
            current = current.parent;
        }

        var path = new StringBuilder();
        // The loop runs backwards so the path reads from Root down to the component.
        for (var index = ancestors.Count - 1; index >= 0; index--)
        {
            path.Append(ancestors[index].ToString("X8", CultureInfo.InvariantCulture)).Append('/');
        }

        // GetComponents returns matches in the GameObject's component order, so the position found
        // below is the per-type ordinal.
        var sameType = Component.gameObject.GetComponents(ComponentType);
        var componentIndex = 0;
        while (componentIndex < sameType.Length && sameType[componentIndex] != Component)
        {
            componentIndex++;
        }
        // Not finding the component among its own GameObject's components of this type throws
        // instead of producing a path.
        if (componentIndex == sameType.Length)
        {
            throw new System.InvalidOperationException(
                "A generated " + ComponentType.Name + " lost its component index.");
        }
        return path.Append('#').Append(
            componentIndex.ToString("X8", CultureInfo.InvariantCulture)).ToString();
    }

    /// <summary>
    /// Replays Value's sibling-index path from SourceRoot onto TargetRoot, matching by position
    /// only and never by name. Returns null if Value is not under SourceRoot or TargetRoot lacks a
    /// child at some step. Value equal to SourceRoot returns TargetRoot. Example: indices 1 then 0
    /// under the source give TargetRoot.GetChild(1).GetChild(0).
    /// </summary>
    internal static Transform ResolveHierarchy(
        Transform Value,
        Transform SourceRoot,
        Transform TargetRoot)
    {
        var descendingPath = new List<int>();
        var current = Value;
        while (current != SourceRoot)
        {
            if (current.parent == null)
            {
                return null;
            }
            descendingPath.Add(current.GetSiblingIndex());
            current = current.parent;
        }

        current = TargetRoot;
        for (var index = descendingPath.Count - 1; index >= 0; index--)
        {
            var childIndex = descendingPath[index];
            if (childIndex < 0 || childIndex >= current.childCount)
            {
                return null;
            }
            current = current.GetChild(childIndex);
        }
        return current;
    }

    /// <summary>
    /// Encodes the scene build index, path and name, the ordinal among matching loaded scenes, the
    /// root object's name, the depth with the sibling indices going down, and the ordinal among T
    /// components on the GameObject; the result is returned as Base64.
    /// </summary>
    internal static string GlobalComponentPath<T>(T component)
        where T : Component
    {
        var componentType = typeof(T).Name;
        var scene = component.gameObject.scene;
        if (!scene.IsValid() || !scene.isLoaded)
        {
            throw new System.InvalidOperationException(
                "A " + componentType + " is outside every loaded scene.");
        }

        using var stream = new MemoryStream();
        // leaveOpen is true so the stream is still readable after the writer is disposed, and
        // disposing the writer flushes it.
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            var scenePath = scene.path ?? string.Empty;
            var sceneName = scene.name ?? string.Empty;
            writer.Write(scene.buildIndex);
            writer.Write(scenePath);
            writer.Write(sceneName);

            var ordinal = 0;
            var found = false;
            // The ordinal counts earlier loaded scenes with the same build index, path and name,
            // which separates copies of one scene; for example, the second of two copies gets 1.
            for (var index = 0; index < SceneManager.sceneCount; index++)
            {
                var candidate = SceneManager.GetSceneAt(index);
                if (candidate.buildIndex != scene.buildIndex ||
                    candidate.path != scenePath ||
                    candidate.name != sceneName)
                {
                    continue;
                }
                if (candidate.handle == scene.handle)
                {
                    found = true;
                    break;
                }
                ordinal++;
            }
            // A scene missing from the loop is accepted only when it has build index -1, an empty
            // path and the name "DontDestroyOnLoad"; its ordinal is then the number of matching
            // scenes seen.
            if (!found &&
                (scene.buildIndex != -1 ||
                 scenePath.Length != 0 ||
                 sceneName != "DontDestroyOnLoad"))
            {
                throw new System.InvalidOperationException(
                    "A " + componentType + " scene could not be canonically identified.");
            }
            writer.Write(ordinal);

            var ancestors = new List<int>();
            var current = component.transform;
            // The walk stops at the scene root, which is identified by name rather than by sibling
            // index.
            while (current.parent != null)
            {
                ancestors.Add(current.GetSiblingIndex());
                current = current.parent;
            }
            writer.Write(current.name);
            // Because the root is written by name, a second root with the same name (compared
            // ordinally) would make the identifier ambiguous, so it throws.
            foreach (var rootObject in scene.GetRootGameObjects())
            {
                if (rootObject.transform != current &&
                    string.Equals(
                        rootObject.name,
                        current.name,
                        System.StringComparison.Ordinal))
                {
                    throw new System.InvalidOperationException(
                        "Scene '" + sceneName + "' has more than one root named '" +
                        current.name + "' for " + componentType + " synchronization.");
                }
            }
            // The count comes first, then the indices from the root down, so paths of different
            // depths cannot produce the same bytes.
            writer.Write(ancestors.Count);
            for (var index = ancestors.Count - 1; index >= 0; index--)
            {
                writer.Write(ancestors[index]);
            }

            var siblings = component.gameObject.GetComponents<T>();
            var componentIndex = System.Array.IndexOf(siblings, component);
            if (componentIndex < 0)
            {
                throw new System.InvalidOperationException(
                    "A " + componentType + " component could not be canonically identified.");
            }
            writer.Write(componentIndex);
        }

        // GetBuffer returns the whole underlying array, which can be longer than the data written,
        // so only stream.Length bytes are encoded; checked throws on lengths beyond int range.
        return System.Convert.ToBase64String(
            stream.GetBuffer(),
            0,
            checked((int)stream.Length));
    }

    /// <summary>
    /// The leading 3 and the domain keep this digest apart from HashObjectHierarchy, which starts
    /// with 1. BinaryWriter length-prefixes each string, so ("a","bc") and ("ab","c") hash
    /// differently. Order matters.
    /// </summary>
    internal static byte[] HashPaths(
        string domain,
        IReadOnlyList<string> paths)
    {
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(3);
            writer.Write(domain);
            writer.Write(paths.Count);
            for (var index = 0; index < paths.Count; index++)
            {
                writer.Write(paths[index]);
            }
        }
        // As in GlobalComponentPath, only the written bytes of the buffer are hashed.
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(
            stream.GetBuffer(),
            0,
            checked((int)stream.Length));
    }

    /// <summary>
    /// Unity's bool test also rejects a destroyed root. A non-null LayerOverride replaces every
    /// node's layer in the digest.
    /// </summary>
    internal static byte[] HashObjectHierarchy(
        Transform root,
        string domain,
        int? LayerOverride = null)
    {
        if (!root)
        {
            throw new System.ArgumentNullException(nameof(root));
        }
        if (domain == null)
        {
            throw new System.ArgumentNullException(nameof(domain));
        }
        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(1);
            writer.Write(domain);
            // root is passed twice: once as the first node, and once as the reference that spawner
            // transform paths are made relative to.
            WriteNode(writer, root, root, LayerOverride);
        }
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(
            stream.GetBuffer(),
            0,
            checked((int)stream.Length));
    }

    /// <summary>
    /// Writes one node and then recurses in pre-order: name, activeSelf, layer, local position,
    /// rotation and scale, then the component count and one record per component, then the child
    /// count and each child in sibling order.
    /// </summary>
    private static void WriteNode(
        BinaryWriter writer,
        Transform value,
        Transform root,
        int? LayerOverride)
    {
        writer.Write(value.name ?? string.Empty);
        writer.Write(value.gameObject.activeSelf);
        writer.Write(LayerOverride ?? value.gameObject.layer);
        WriteVector(writer, value.localPosition);
        WriteRotation(writer, value.localRotation);
        WriteVector(writer, value.localScale);

        var components = value.GetComponents<Component>();
        writer.Write(components.Length);
        foreach (var component in components)
        {
            // A component that tests false writes only an empty type name, so the count written
            // above still matches the number of records.
            if (!component)
            {
                writer.Write(string.Empty);
                continue;
            }
            // The checks below are separate ifs, so a component matching several of them writes
            // each matching block in this order; a MeshCollider, for example, writes its mesh and
            // then its collider fields.
            writer.Write(StableTypeName(component.GetType()));
            if (component is FakeItem fakeItem)
            {
                writer.Write(fakeItem.itemName ?? string.Empty);
                writer.Write(
                    fakeItem.realItemPrefab
                        ? fakeItem.realItemPrefab.itemID
                        : ushort.MaxValue);
            }
            if (component is Luggage luggage)
            {
                writer.Write(luggage.displayName ?? string.Empty);
                WriteFloat(writer, luggage.timeToOpen);
            }
            // Only this pair is else-if, so a component that is a Spawner never also writes the
            // SingleItemSpawner fields.
            if (component is Spawner spawner)
            {
                WriteSpawner(writer, spawner, root);
            }
            else if (component is SingleItemSpawner singleSpawner)
            {
                WriteSingleSpawner(writer, singleSpawner);
            }
            if (component is MeshFilter meshFilter)
            {
                WriteMesh(writer, meshFilter.sharedMesh);
            }
            if (component is SkinnedMeshRenderer skinned)
            {
                WriteMesh(writer, skinned.sharedMesh);
            }
            if (component is MeshCollider meshCollider)
            {
                WriteMesh(writer, meshCollider.sharedMesh);
            }
            if (component is Renderer renderer)
            {
                WriteMaterials(writer, renderer);
            }
            if (component is Collider collider)
            {
                WriteCollider(writer, collider);
            }
            if (component is Rigidbody rigidbody)
            {
                writer.Write(rigidbody.isKinematic);
                writer.Write(rigidbody.useGravity);
                WriteFloat(writer, rigidbody.mass);
            }
        }

        writer.Write(value.childCount);
        for (var index = 0; index < value.childCount; index++)
        {
            WriteNode(writer, value.GetChild(index), root, LayerOverride);
        }
    }

    /// <summary>
    /// Fields are written in a fixed order. Each list writes its count, or -1 when null, so a null
    /// list and an empty list hash differently.
    /// </summary>
    private static void WriteSpawner(BinaryWriter writer, Spawner value, Transform root)
    {
        writer.Write(value.playersInRoomRequirement);
        writer.Write(value.belowAscentRequirement);
        writer.Write(value.normalRunsOnly);
        writer.Write((int)value.spawnMode);
        writer.Write((int)value.spawnPointMode);
        WriteFloat(writer, value.baseSpawnChance);
        WritePrefab(writer, value.spawnedObjectPrefab);
        writer.Write((int)value.spawnPool);
        writer.Write(value.canRepeatSpawns);
        writer.Write(value.spawnTransformIsSpawnerTransform);
        writer.Write(value.spawnAwayFromUpTarget);
        writer.Write(value.centerItemsVisually);
        writer.Write(value.spawnOnStart);
        writer.Write(value.isKinematic);
        WritePrefab(writer, value.fallbackSpawn);
        // Spawn targets and spots are written relative to the hierarchy root; see WriteTransform.
        WriteTransform(writer, value.spawnUpTowardsTarget, root);
        writer.Write(value.spawnSpots?.Count ?? -1);
        if (value.spawnSpots != null)
        {
            foreach (var spot in value.spawnSpots)
            {
                WriteTransform(writer, spot, root);
            }
        }
        writer.Write(value.weightedSpawnSpots?.Count ?? -1);
        if (value.weightedSpawnSpots != null)
        {
            foreach (var entry in value.weightedSpawnSpots)
            {
                writer.Write(entry.weight);
                writer.Write(entry.spawnSpots?.Count ?? -1);
                if (entry.spawnSpots != null)
                {
                    foreach (var spot in entry.spawnSpots)
                    {
                        WriteTransform(writer, spot, root);
                    }
                }
            }
        }
        writer.Write(value.heightBasedSpawnPools?.Count ?? -1);
        if (value.heightBasedSpawnPools == null)
        {
            // After a -1 count there are no entries to write.
            return;
        }
        foreach (var entry in value.heightBasedSpawnPools)
        {
            writer.Write((int)entry.spawnPool);
            WriteFloat(writer, entry.minimumHeight);
            WriteFloat(writer, entry.minimumZ);
            writer.Write(entry.hasBiomeRequirement);
            writer.Write((int)entry.biomeRequirement);
        }
    }

    private static void WriteSingleSpawner(BinaryWriter writer, SingleItemSpawner value)
    {
        writer.Write(value.isKinematic);
        writer.Write(value.playersInRoomRequirement);
        writer.Write(value.belowAscentRequirement);
        WritePrefab(writer, value.prefab);
    }

    /// <summary>
    /// Writes the object's Unity truth value as a presence flag, then only its name, Item id if
    /// any, and component type names; the prefab's children and field values are not included.
    /// </summary>
    private static void WritePrefab(BinaryWriter writer, GameObject value)
    {
        writer.Write(value);
        if (!value)
        {
            return;
        }
        writer.Write(value.name ?? string.Empty);
        if (value.TryGetComponent<Item>(out var item))
        {
            writer.Write(true);
            writer.Write(item.itemID);
        }
        else
        {
            writer.Write(false);
        }
        var components = value.GetComponents<Component>();
        writer.Write(components.Length);
        foreach (var component in components)
        {
            var typeName = component
                ? StableTypeName(component.GetType())
                : string.Empty;
            writer.Write(typeName);
        }
    }

    private static void WriteTransform(BinaryWriter writer, Transform value, Transform root)
    {
        writer.Write(value);
        if (!value)
        {
            return;
        }
        var ancestors = new List<int>();
        var current = value;
        // The walk stops at root or at the scene top. A transform outside root therefore still
        // gets an index path up to its scene root, followed by the flag saying root was not
        // reached.
        while (current != root && current.parent)
        {
            ancestors.Add(current.GetSiblingIndex());
            current = current.parent;
        }
        writer.Write(current == root);
        writer.Write(ancestors.Count);
        for (var index = ancestors.Count - 1; index >= 0; index--)
        {
            writer.Write(ancestors[index]);
        }
        if (current == root)
        {
            return;
        }
        // Transforms outside root also add their name and world position and rotation, since their
        // index path alone is not relative to root.
        writer.Write(value.name ?? string.Empty);
        WriteVector(writer, value.position);
        WriteRotation(writer, value.rotation);
    }

    /// <summary>
    /// Only the name, vertex count and submesh count are hashed, not vertex data, so an edit that
    /// keeps these counts is not detected.
    /// </summary>
    private static void WriteMesh(BinaryWriter writer, Mesh value)
    {
        writer.Write(value);
        if (!value)
        {
            return;
        }
        writer.Write(value.name ?? string.Empty);
        writer.Write(value.vertexCount);
        writer.Write(value.subMeshCount);
    }

    private static void WriteMaterials(BinaryWriter writer, Renderer value)
    {
        writer.Write(value.enabled);
        var materials = value.sharedMaterials;
        writer.Write(materials.Length);
        foreach (var material in materials)
        {
            writer.Write((bool)material);
            if (material)
            {
                // The names written are those of the material and shader returned by
                // NativeFogRenderRuntime's canonical lookups, not those of the renderer's own
                // references.
                writer.Write(
                    NativeFogRenderRuntime.CanonicalMaterial(material).name ?? string.Empty);
                var shader = material.shader;
                writer.Write(
                    shader
                        ? NativeFogRenderRuntime.CanonicalShader(shader).name ?? string.Empty
                        : string.Empty);
            }
        }
    }

    /// <summary>
    /// Common flags and the physics material name come first, then shape fields for the first
    /// matching collider type; other collider types add nothing more.
    /// </summary>
    private static void WriteCollider(BinaryWriter writer, Collider value)
    {
        writer.Write(value.enabled);
        writer.Write(value.isTrigger);
        writer.Write(
            value.sharedMaterial
                ? value.sharedMaterial.name ?? string.Empty
                : string.Empty);
        if (value is BoxCollider box)
        {
            WriteVector(writer, box.center);
            WriteVector(writer, box.size);
        }
        else if (value is SphereCollider sphere)
        {
            WriteVector(writer, sphere.center);
            WriteFloat(writer, sphere.radius);
        }
        else if (value is CapsuleCollider capsule)
        {
            WriteVector(writer, capsule.center);
            WriteFloat(writer, capsule.radius);
            WriteFloat(writer, capsule.height);
            writer.Write(capsule.direction);
        }
        else if (value is MeshCollider meshCollider)
        {
            writer.Write(meshCollider.convex);
        }
        else if (value is TerrainCollider terrainCollider)
        {
            writer.Write(
                terrainCollider.terrainData
                    ? terrainCollider.terrainData.name ?? string.Empty
                    : string.Empty);
        }
    }

    private static void WriteVector(BinaryWriter writer, Vector3 value)
    {
        WriteFloat(writer, value.x);
        WriteFloat(writer, value.y);
        WriteFloat(writer, value.z);
    }

    private static void WriteRotation(BinaryWriter writer, Quaternion value)
    {
        // q and -q are the same rotation, so the sign is flipped to make w positive, with ties on
        // zero broken by z, then y, then x. Example: (0,0,-1,0) has w equal to 0 and z below 0, so
        // it becomes (0,0,1,0).
        if (value.w < 0f || (value.w == 0f && (value.z < 0f || (value.z == 0f && (value.y < 0f || (value.y == 0f && value.x < 0f))))))
        {
            value = new Quaternion(-value.x, -value.y, -value.z, -value.w);
        }
        WriteFloat(writer, value.x);
        WriteFloat(writer, value.y);
        WriteFloat(writer, value.z);
        WriteFloat(writer, value.w);
    }

    private static void WriteFloat(BinaryWriter writer, float value)
    {
        // -0f equals 0f, so this assignment turns negative zero into positive zero and both write
        // the same bits.
        if (value == 0f)
        {
            value = 0f;
        }
        // Every NaN, whatever its payload, is written as int.MaxValue so that all NaNs hash alike.
        writer.Write(float.IsNaN(value) ? int.MaxValue : System.BitConverter.SingleToInt32Bits(value));
    }

    internal static string StableTypeName(System.Type Value)
    {
        // The assembly's simple name leaves out version, culture and key, so the name stays the
        // same across assembly version changes; FullName is null for some generic types, and Name
        // is used then.
        return Value.Assembly.GetName().Name + ':' + (Value.FullName ?? Value.Name);
    }

    internal static bool SameHash(byte[] Left, byte[] Right)
    {
        // A null array becomes an empty span, so two nulls, or a null and an empty array, compare
        // equal.
        return System.MemoryExtensions.SequenceEqual(
            System.MemoryExtensions.AsSpan(Left),
            Right);
    }
}
