/*
 * Validates where actor zones sit in a biome prefab hierarchy, returning an error message, or null
 * when the check passes. Checks for new sources, existing sources and compiled zones are chained
 * with ??, so the first failing check decides the message. Most checks climb parent transforms up
 * to, but not including, Root. On the way they look for forbidden owning components or for local
 * poses that cannot be encoded. Duplicate IDs are found by scanning every entity and hazard zone
 * under Root.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    internal static class JalletixActorZoneSourceContract
    {
        /// <summary>
        /// HashSet.Add returns false for an ID already seen, so the first 'a' yields null and a
        /// second 'a' yields the duplicate message.
        /// </summary>
        public static string RegisterId(HashSet<string> Ids, string Id)
            => Ids.Add(Id) ? null : $"Actor Zone ID '{Id}' is duplicated.";

        /// <summary>
        /// Checks the ID format first, then the ownership of the intended parent, then its pose
        /// path, and finally uniqueness against every existing zone with nothing excluded.
        /// </summary>
        public static string NewSourceParentFailure(
            Transform Root, Transform Floor, Transform Campfire, Transform Parent, string Id)
        {
            if (!JalletixAuthoringValueContract.IsLocalId(Id))
                return "Actor Zone ID must be a stable local ID without spaces or path separators.";
            return ParentFailure(Root, Floor, Campfire, Parent)
                   ?? PosePathFailure(Root, Parent)
                   ?? DuplicateIdFailure(Root, Id, null);
        }

        /// <summary>
        /// Inactive children are included. Except lets an existing zone skip itself so it is not
        /// reported as its own duplicate. The comparison is ordinal, so 'Zone' and 'zone' count as
        /// different IDs.
        /// </summary>
        public static string DuplicateIdFailure(Transform Root, string Id, Component Except)
        {
            foreach (var Value in Root.GetComponentsInChildren<JalletixEntityZoneAuthoring>(true))
                if (Value != Except &&
                    string.Equals(Value.Id, Id, StringComparison.Ordinal))
                    return $"Actor Zone ID '{Id}' is duplicated.";
            foreach (var Value in Root.GetComponentsInChildren<JalletixHazardZoneAuthoring>(true))
                if (Value != Except &&
                    string.Equals(Value.Id, Id, StringComparison.Ordinal))
                    return $"Actor Zone ID '{Id}' is duplicated.";
            return null;
        }

        /// <summary>
        /// A source zone must pass the root and pose checks, must not yet own a compiled output,
        /// and must have no children at all.
        /// </summary>
        public static string SourceFailure(
            Transform Root, Transform Floor, Transform Campfire, LevelGenStep Zone, Transform Output)
            => RootFailure(Root, Floor, Campfire, Zone) ?? PosePathFailure(Root, Zone.transform)
               ?? (Output
                   ? "Actor Zone contains compiled output in a source prefab. Remove its generated output branch."
                   : Zone.transform.childCount == 0 ? null : "Actor Zone must be an empty source object.");

        /// <summary>
        /// The compiled form needs Output as the zone's only child. Output must be active,
        /// childless, at the identity local transform, and carry no component besides its
        /// Transform.
        /// </summary>
        public static string CompiledFailure(
            Transform Root, Transform Floor, Transform Campfire, LevelGenStep Zone, Transform Output)
        {
            var Failure = RootFailure(Root, Floor, Campfire, Zone);
            if (Failure != null)
                return Failure;
            return Output != null && Output.parent == Zone.transform && Zone.transform.childCount == 1 &&
                   Output.childCount == 0 && Output.gameObject.activeSelf &&
                   Output.localPosition.Equals(Vector3.zero) && Output.localRotation.Equals(Quaternion.identity) &&
                   Output.localScale.Equals(Vector3.one) && Output.GetComponents<Component>().Length == 1
                   ? null
                   : "Actor Zone must own exactly one active empty compiled output branch with an identity local transform.";
        }

        /// <summary>
        /// The zone object must be enabled and active, hold exactly one LevelGenStep, differ from
        /// both roots, and carry neither final nor hooked generation. Only then is its parent chain
        /// checked.
        /// </summary>
        static string RootFailure(Transform Root, Transform Floor, Transform Campfire, LevelGenStep Zone)
        {
            if (!Zone.enabled || !Zone.gameObject.activeSelf || Zone.GetComponents<LevelGenStep>().Length != 1)
                return "Actor Zone must be active and own its only enabled generation step.";
            if (Zone.transform == Floor || Zone.transform == Campfire)
                return "Actor Zone must be a separate stable object under FloorRoot or CampfireRoot.";
            if (Zone.GetComponent<JALLETIXFinalGeneration>() != null)
                return "Actor Zone cannot belong to Final Generation.";
            if (Zone.GetComponent<JalletixHookedPropGenerationAuthoring>() != null)
                return "Actor Zone cannot belong to Hooked Prop Generation.";
            return ParentFailure(Root, Floor, Campfire, Zone.transform.parent);
        }

        static string ParentFailure(Transform Root, Transform Floor, Transform Campfire, Transform Parent)
        {
            // The equality test rejects a parent that lies under both roots or under neither,
            // which enforces the exactly-one rule.
            if (Parent == null || !TransformOwnership.Contains(Root, Parent) ||
                TransformOwnership.Contains(Floor, Parent) == TransformOwnership.Contains(Campfire, Parent))
                return "Actor Zone must belong to exactly one FloorRoot or CampfireRoot.";
            // Walks from Parent up to but excluding Root. Termination relies on the check above
            // having confirmed that Parent lies under Root.
            for (Transform Value = Parent; Value != Root; Value = Value.parent)
            {
                if (Value.GetComponent<PropSpawner>() != null)
                    return "Actor Zone cannot belong to a PropSpawner's generated-child storage.";
                if (Value.GetComponent<JALLETIXFinalGeneration>() != null)
                    return "Actor Zone cannot belong to Final Generation.";
                if (Value.GetComponent<JalletixHookedPropGenerationAuthoring>() != null)
                    return "Actor Zone cannot belong to Hooked Prop Generation.";
                if (Value.GetComponent<JalletixEntityZoneAuthoring>() != null ||
                    Value.GetComponent<JalletixHazardZoneAuthoring>() != null)
                    return "Actor Zone cannot belong to another actor zone.";
            }
            return null;
        }

        static string PosePathFailure(Transform Root, Transform Value)
        {
            // Climbs from Value up to but excluding Root, so Root's own pose is never checked.
            for (var Part = Value; Part != Root; Part = Part.parent)
            {
                var Position = Part.localPosition;
                var Rotation = Part.localRotation;
                var Scale = Part.localScale;
                // Every component must pass CanEncode. An all-zero quaternion is rejected
                // separately, even though each of its components encodes.
                if (JalletixAuthoringValueContract.CanEncode(Position.x) &&
                    JalletixAuthoringValueContract.CanEncode(Position.y) &&
                    JalletixAuthoringValueContract.CanEncode(Position.z) &&
                    JalletixAuthoringValueContract.CanEncode(Rotation.x) &&
                    JalletixAuthoringValueContract.CanEncode(Rotation.y) &&
                    JalletixAuthoringValueContract.CanEncode(Rotation.z) &&
                    JalletixAuthoringValueContract.CanEncode(Rotation.w) &&
                    !Rotation.Equals(default(Quaternion)) &&
                    JalletixAuthoringValueContract.CanEncode(Scale.x) &&
                    JalletixAuthoringValueContract.CanEncode(Scale.y) &&
                    JalletixAuthoringValueContract.CanEncode(Scale.z))
                    continue;
                return "Actor Zone transform paths must have finite local poses and scales within the synchronized range.";
            }
            return null;
        }
    }
}
