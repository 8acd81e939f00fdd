/*
 * Hierarchy queries over Unity transforms: whether one transform lies under another, whether two
 * poses match within a tolerance, and whether the path from a transform up to a root passes
 * components of given types or inactive objects. Most walks start at Value, follow parent links
 * and stop at Root.
 */
using UnityEngine;

namespace JALLETIX.Library;

internal static class TransformOwnership
{
    /// <summary>
    /// Value != null is a plain reference test; the second test is Unity's check for destroyed
    /// objects. A transform counts as containing itself.
    /// </summary>
    internal static bool Contains(Transform Root, Transform Value)
    {
        return Value != null &&
               Value &&
               (ReferenceEquals(Value, Root) || Value.IsChildOf(Root));
    }

    /// <summary>
    /// True when any root contains Value; an empty list gives false.
    /// </summary>
    internal static bool Contains(
        System.Collections.Generic.IReadOnlyList<GameObject> Roots,
        Transform Value)
    {
        foreach (var root in Roots)
        {
            if (Contains(root.transform, Value))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// True when either transform is the other or one of its ancestors.
    /// </summary>
    internal static bool Overlaps(Transform Left, Transform Right)
    {
        return Contains(Left, Right) || Contains(Right, Left);
    }

    /// <summary>
    /// Compares world-space position and rotation.
    /// </summary>
    internal static bool SamePose(Transform Left, Transform Right)
    {
        return SamePose(
            new Pose(Left.position, Left.rotation),
            new Pose(Right.position, Right.rotation));
    }

    internal static bool SamePose(Pose Left, Pose Right)
    {
        // Positions may differ by up to 0.001 units (0.000001 squared). Rotation sign is ignored,
        // as in JalletixConnectorContract.
        return (Left.position - Right.position).sqrMagnitude <= 0.000001f &&
               System.Math.Abs(Quaternion.Dot(
                   Left.rotation.normalized,
                   Right.rotation.normalized)) >= 0.999999f;
    }

    /// <summary>
    /// Checks Value and each ancestor up to and including Root for a PropSpawner; a Value outside
    /// Root gives false without walking.
    /// </summary>
    internal static bool HasPropSpawnerInPath(Transform Root, Transform Value)
    {
        if (!Contains(Root, Value))
        {
            return false;
        }
        for (var node = Value; node; node = node.parent)
        {
            if (node.GetComponent<PropSpawner>())
            {
                return true;
            }
            if (ReferenceEquals(node, Root))
            {
                return false;
            }
        }
        return false;
    }

    internal static bool HasConfigurationBranch(Transform Root, Transform Value)
    {
        if (!Contains(Root, Value))
        {
            return false;
        }
        // The loop has no null test because Contains has already shown that Root lies on the path,
        // so the walk always reaches it.
        for (var node = Value; ; node = node.parent)
        {
            if (node.GetComponent<VariantObject>() ||
                node.GetComponent<JalletixVariationAuthoring>())
            {
                return true;
            }
            if (ReferenceEquals(node, Root))
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Walks up to Root, or to the scene top when Root is not an ancestor. CustomSegmentRuntime,
    /// JalletixBiomePrefabAnchors and JalletixBiomeRoot count only below Root. The other components count on
    /// Root as well.
    /// </summary>
    internal static bool HasManagedHookAncestor(Transform Root, Transform Value)
    {
        for (var node = Value; node; node = node.parent)
        {
            if (node.GetComponent<SegmentPort>() ||
                (!ReferenceEquals(node, Root) &&
                 (node.GetComponent<CustomSegmentRuntime>() ||
                  node.GetComponent<JalletixBiomePrefabAnchors>() ||
                  node.GetComponent<JalletixBiomeRoot>())) ||
                node.GetComponent<JalletixEffectZoneAuthoring>() ||
                node.GetComponent<JALLETIXNativeResolver>() ||
                node.GetComponent<JalletixItemSpawnerAuthoring>() ||
                node.GetComponent<JalletixStatueAuthoring>() ||
                node.GetComponent<JalletixCampfireAuthoring>() ||
                node.GetComponent<JalletixLuggageAuthoring>() ||
                node.GetComponent<JalletixBiomeStingerAuthoring>())
            {
                return true;
            }
            if (ReferenceEquals(node, Root))
            {
                return false;
            }
        }
        return false;
    }

    /// <summary>
    /// Owner itself gives false; otherwise the answer depends on the parent, so Value's own active
    /// flag plays no part.
    /// </summary>
    internal static bool ParentDiscoverable(Transform Owner, Transform Value)
    {
        if (ReferenceEquals(Value, Owner))
        {
            return false;
        }
        var parent = Value.parent;
        return parent && DiscoverableWhenActivated(Owner, parent);
    }

    /// <summary>
    /// Only activeSelf is read, from Value up to but not including Root, so Root's own flag and
    /// anything above it are ignored. Value equal to Root gives true without a loop pass.
    /// </summary>
    internal static bool DiscoverableWhenActivated(Transform Root, Transform Value)
    {
        if (!Contains(Root, Value))
        {
            return false;
        }
        for (var node = Value; !ReferenceEquals(node, Root); node = node.parent)
        {
            if (!node || !node.gameObject.activeSelf)
            {
                return false;
            }
        }
        return true;
    }
}
