/*
 * Builds amulet candidate arrays for amulet spawners from one provider, and keeps the game's
 * FakeItem list from picking up the hidden copies it makes. The constructor checks every provider
 * candidate up front. Configure copies placement settings onto each target generator. On the first
 * call for a contract it also builds and caches that contract's candidates: either the provider's
 * own prefabs, or copies under an inactive marked root, each with a pedestal model and its item
 * moved to an anchor. The Harmony patches use the NativeAmuletPrototypeRoot marker to tell those
 * copies apart from runtime objects. Dispose clears the cache and destroys the root.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Photon.Pun;
using Peak;
using UnityEngine;

namespace JALLETIX.Library;

sealed class NativeAmuletRecipe : IDisposable
{
    readonly NativeAmuletSourceContract Provider;
    readonly Transform Parent;
    GameObject PrivateRoot;
    /// <summary>
    /// Candidate arrays cached per contract. Configure fills an entry once, later calls reuse it,
    /// and Dispose empties the cache.
    /// </summary>
    readonly Dictionary<AmuletSpawnerContract, GameObject[]> Candidates = new();

    /// <summary>
    /// Checking every candidate here makes an unsupported prefab throw at construction, before any
    /// spawner is configured.
    /// </summary>
    internal NativeAmuletRecipe(NativeAmuletSourceContract Provider, Transform Parent)
    {
        this.Provider = Provider ?? throw new ArgumentNullException(nameof(Provider));
        if (!Parent) { throw new ArgumentNullException(nameof(Parent)); }
        this.Parent = Parent;
        for (int index = 0; index < Provider.CandidateCount; index++)
        {
            ValidateCandidate(Provider.Candidate(index));
        }
    }

    /// <summary>
    /// CopyPlacement runs on every call, but the candidate array is built only on the first call
    /// for a given contract.
    /// </summary>
    internal void Configure(ResolvedAmuletSpawner Source, MapHandler Handler)
    {
        CopyPlacement(Provider.Source, Source.Generator);
        if (!this.Candidates.TryGetValue(Source.Contract, out GameObject[] Candidates))
        {
            Candidates = new GameObject[Provider.CandidateCount];
            // Native pedestals get the provider's prefabs themselves, with no copies and no shared
            // root.
            if (Source.Contract.Pedestal is JalletixNativeAmuletPedestal)
            {
                for (int index = 0; index < Candidates.Length; index++)
                {
                    Candidates[index] = Provider.Candidate(index);
                }
            }
            else
            {
                if (!PrivateRoot)
                {
                    // The root is created lazily, only when a custom pedestal first needs copies.
                    // It is inactive, so copies parented under it stay inactive in the hierarchy.
                    // The marker component is what IsPrototype and ComposedCandidatePosePatch look
                    // for.
                    PrivateRoot = new GameObject("JALLETIX_AmuletPrototypes");
                    PrivateRoot.SetActive(false);
                    PrivateRoot.transform.SetParent(Parent, false);
                    PrivateRoot.AddComponent<NativeAmuletPrototypeRoot>();
                }
                // Any pedestal other than JalletixNativeAmuletPedestal must be a
                // JalletixCustomAmuletPedestal, or this cast throws.
                JalletixCustomAmuletPedestal Pedestal = (JalletixCustomAmuletPedestal)Source.Contract.Pedestal;
                for (int index = 0; index < Candidates.Length; index++)
                {
                    GameObject Original = Provider.Candidate(index);
                    GameObject Candidate = UnityEngine.Object.Instantiate(Original, PrivateRoot.transform, false);
                    Candidates[index] = Candidate;
                    Candidate.name = Original.name;
                    Candidate.transform.localPosition = Vector3.zero;
                    Candidate.transform.localRotation = Quaternion.identity;
                    // ValidateCandidate required exactly one FakeItem per candidate, so this
                    // lookup finds it.
                    FakeItem Item = Candidate.GetComponentInChildren<FakeItem>(true);
                    foreach (MeshRenderer Renderer in Candidate.GetComponentsInChildren<MeshRenderer>(true))
                    {
                        // Renderers and colliders that TransformOwnership.Contains does not place
                        // under the item are turned off. Of the copied prefab, only the item stays
                        // visible and solid, and the pedestal model supplies the rest.
                        if (!TransformOwnership.Contains(Item.transform, Renderer.transform))
                        {
                            Renderer.enabled = false;
                        }
                    }
                    foreach (Collider Collider in Candidate.GetComponentsInChildren<Collider>(true))
                    {
                        if (!TransformOwnership.Contains(Item.transform, Collider.transform))
                        {
                            Collider.enabled = false;
                        }
                    }
                    GameObject Model = UnityEngine.Object.Instantiate(Pedestal.ModelPrefab, Candidate.transform, false);
                    Model.transform.localPosition = Vector3.zero;
                    Model.transform.localRotation = Quaternion.identity;
                    Vector3 CandidateScale = Candidate.transform.localScale;
                    // Reciprocal scale cancels the candidate's scale, which ValidateCandidate
                    // required to be uniform, positive and finite. For example, a candidate scale
                    // of 2 gives the model 0.5, so the model keeps its prefab size.
                    Model.transform.localScale = new Vector3(1f / CandidateScale.x, 1f / CandidateScale.y, 1f / CandidateScale.z);
                    Transform Anchor = Source.Contract.ResolveAnchor(Model);
                    // The item is placed at the anchor the contract resolves on the freshly
                    // spawned model.
                    Item.transform.SetPositionAndRotation(Anchor.position, Anchor.rotation);
                    Item.pickedUp = false;
                    Item.index = -1;
                }
            }
            this.Candidates.Add(Source.Contract, Candidates);
        }
        Source.Contract.Configure(Source, Handler, Candidates, Provider.Source.replaceThis);
    }

    /// <summary>
    /// Relies on a fixed layout. Rotation sits in modifiers[0], offset in modifiers[1] and the
    /// normal constraint in constraints[0] on both spawners, and the target's footprint sits in
    /// postConstraints[1]. A different layout throws InvalidCastException. The source footprint is
    /// found by scanning, and the last match wins.
    /// </summary>
    static void CopyPlacement(PropSpawner_AmuletStatues Source, PropSpawner_AmuletStatues Target)
    {
        PSM_SetUpRotationToNormal SourceRotation = (PSM_SetUpRotationToNormal)Source.modifiers[0];
        PSM_SetUpRotationToNormal TargetRotation = (PSM_SetUpRotationToNormal)Target.modifiers[0];
        TargetRotation.flipNormal = SourceRotation.flipNormal;
        TargetRotation.minEffect = SourceRotation.minEffect;
        TargetRotation.maxEffect = SourceRotation.maxEffect;
        TargetRotation.randomPow = SourceRotation.randomPow;
        PSM_NormalOffset SourceOffset = (PSM_NormalOffset)Source.modifiers[1];
        PSM_NormalOffset TargetOffset = (PSM_NormalOffset)Target.modifiers[1];
        TargetOffset.minOffset = SourceOffset.minOffset;
        TargetOffset.maxOffset = SourceOffset.maxOffset;
        TargetOffset.randomPow = SourceOffset.randomPow;
        TargetOffset.useAngleBasedAdditives = SourceOffset.useAngleBasedAdditives;
        TargetOffset.angleBasedAdditiveUp = SourceOffset.angleBasedAdditiveUp;
        TargetOffset.angleBasedAdditiveSide = SourceOffset.angleBasedAdditiveSide;
        TargetOffset.angleBasedAdditiveDown = SourceOffset.angleBasedAdditiveDown;
        PSC_Normal SourceConstraint = (PSC_Normal)Source.constraints[0];
        // The target gets a new AuthoredNormalConstraint with the source's angles instead of
        // having its existing constraint edited.
        Target.constraints[0] = new AuthoredNormalConstraint { minAngle = SourceConstraint.minAngle, maxAngle = SourceConstraint.maxAngle };
        PSC_Embedded SourceFootprint = null;
        foreach (PropSpawnerConstraintPost Post in Source.postConstraints)
        {
            if (Post is PSCP_LateConstraintCheck Late && Late.Constraint is PSC_Embedded Candidate)
            {
                SourceFootprint = Candidate;
            }
        }
        PSC_Embedded TargetFootprint = (PSC_Embedded)((PSCP_LateConstraintCheck)Target.postConstraints[1]).Constraint;
        TargetFootprint.LayerType = SourceFootprint.LayerType;
        TargetFootprint.Deadzone = SourceFootprint.Deadzone;
        TargetFootprint.RaycastDistance = SourceFootprint.RaycastDistance;
        TargetFootprint.DesiredResult = SourceFootprint.DesiredResult;
        TargetFootprint.PostSpawnTransformName = SourceFootprint.PostSpawnTransformName;
        // After this, the copied footprint is the target's only validation constraint.
        NativePrefabContracts.ValidationConstraints(Target) = new List<IValidationConstraint> { TargetFootprint };
    }

    /// <summary>
    /// The field is nulled before Destroy, so a second Dispose leaves the root alone. Destroy is
    /// deferred to the end of the frame by Unity.
    /// </summary>
    public void Dispose()
    {
        Candidates.Clear();
        GameObject Root = PrivateRoot;
        PrivateRoot = null;
        if (Root)
        {
            UnityEngine.Object.Destroy(Root);
        }
    }

    /// <summary>
    /// Also checks inactive ancestors, so items under the inactive prototype root count as
    /// prototypes.
    /// </summary>
    internal static bool IsPrototype(FakeItem Item) => Item.GetComponentInParent<NativeAmuletPrototypeRoot>(true);

    /// <summary>
    /// Compacts the array in place instead of allocating a filtered list. For example, 5 found with
    /// 2 prototypes moves the 3 kept items to the front, then resizes to 3. With no prototypes the
    /// array comes back unchanged.
    /// </summary>
    internal static FakeItem[] FindRuntimeFakeItems(FindObjectsInactive Inactive, FindObjectsSortMode Sort)
    {
        FakeItem[] Items = UnityEngine.Object.FindObjectsByType<FakeItem>(Inactive, Sort);
        int Count = 0;
        foreach (FakeItem Item in Items)
        {
            if (!IsPrototype(Item))
            {
                Items[Count++] = Item;
            }
        }
        if (Count != Items.Length)
        {
            Array.Resize(ref Items, Count);
        }
        return Items;
    }

    static void ValidateCandidate(GameObject Candidate)
    {
        FakeItem[] Items = Candidate.GetComponentsInChildren<FakeItem>(true);
        SpineCheck[] Checks = Candidate.GetComponents<SpineCheck>();
        TriggerOnFakeItemPickedUp[] Triggers = Candidate.GetComponentsInChildren<TriggerOnFakeItemPickedUp>(true);
        Vector3 Scale = Candidate.transform.localScale;
        // A candidate must be active itself and hold exactly one plain FakeItem, which needs a
        // MeshRenderer. It needs one SpineCheck whose spine lies inside it and has two children,
        // one pickup trigger bound to that item, uniform scale within 0.0001, and no PhotonView.
        if (!Candidate.activeSelf ||
            Items.Length != 1 || Items[0].GetType() != typeof(FakeItem) ||
            Checks.Length != 1 || !Checks[0].spine ||
            Checks[0].spine.childCount != 2 ||
            Triggers.Length != 1 || Triggers[0].fakeItem != Items[0] ||
            !TransformOwnership.Contains(Candidate.transform, Checks[0].spine) ||
            Scale.x <= 0f || !float.IsFinite(Scale.x) ||
            Mathf.Abs(Scale.y - Scale.x) > .0001f || Mathf.Abs(Scale.z - Scale.x) > .0001f ||
            !Items[0].GetComponentInChildren<MeshRenderer>(true) ||
            Candidate.GetComponentInChildren<PhotonView>(true))
        {
            throw new InvalidOperationException("The native amulet candidate has an unsupported interaction or placement graph.");
        }
        // Every particle system the trigger disables must exist and lie inside the candidate.
        foreach (ParticleSystem Particles in Triggers[0].disableParticles)
        {
            if (!Particles || !TransformOwnership.Contains(Candidate.transform, Particles.transform))
            {
                throw new InvalidOperationException("The native amulet pickup trigger has a foreign particle dependency.");
            }
        }
        // Subclasses of the three interaction types pass the `is` checks, but LazyGizmo must match
        // its exact type.
        foreach (MonoBehaviour Behaviour in Candidate.GetComponentsInChildren<MonoBehaviour>(true))
        {
            if (Behaviour is not FakeItem &&
                Behaviour is not SpineCheck &&
                Behaviour is not TriggerOnFakeItemPickedUp &&
                Behaviour.GetType() != typeof(LazyGizmo))
            {
                throw new InvalidOperationException("The native amulet candidate contains an unsupported lifecycle component.");
            }
        }
    }

    sealed class AuthoredNormalConstraint : PSC_Normal
    {
        public override bool CheckConstraint(PropSpawner.SpawnData Data)
        {
            float Angle = Vector3.Angle(Vector3.up, Data.normal);
            // Both bounds are strict, except that flat ground passes when minAngle is 0. With min
            // 0 and max 30, angle 0 passes and 30 fails. With min 10, angle 10 fails.
            return Angle < maxAngle && (Angle > minAngle || (Angle == 0f && minAngle == 0f));
        }
    }

    [HarmonyPatch(typeof(FakeItemManager), nameof(FakeItemManager.RefreshList))]
    static class FakeInventoryPatch
    {
        /// <summary>
        /// Exactly one FindObjectsByType&lt;FakeItem&gt; call must exist in RefreshList. A second
        /// match or no match throws, so patching fails rather than leaving discovery half filtered.
        /// The opcode is set to Call because the replacement is static.
        /// </summary>
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> Instructions)
        {
            System.Reflection.MethodInfo Original = ((Func<FindObjectsInactive, FindObjectsSortMode, FakeItem[]>)
                UnityEngine.Object.FindObjectsByType<FakeItem>).Method;
            System.Reflection.MethodInfo Filtered = ((Func<FindObjectsInactive, FindObjectsSortMode, FakeItem[]>)
                FindRuntimeFakeItems).Method;
            bool Rewritten = false;
            foreach (CodeInstruction Instruction in Instructions)
            {
                if (Instruction.Calls(Original))
                {
                    if (Rewritten)
                    {
                        throw new InvalidOperationException("Native FakeItem discovery is ambiguous.");
                    }
                    Instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    Instruction.operand = Filtered;
                    Rewritten = true;
                }
                yield return Instruction;
            }
            if (!Rewritten)
            {
                throw new MissingMethodException("Native FakeItem discovery was not found.");
            }
        }
    }

    [HarmonyPatch(typeof(HelperFunctions), nameof(HelperFunctions.SpawnPrefab), new Type[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform) })]
    static class ComposedCandidatePosePatch
    {
        // Only acts on prefabs whose direct parent carries the marker, meaning amulet copies. The
        // clone is made at the given world pose with no parent, so it is not created under the
        // inactive root. It is then parented with world pose kept, and false skips the game's own
        // spawn.
        static bool Prefix(GameObject gameObject, Vector3 position, Quaternion rotation, Transform transform, ref GameObject __result)
        {
            if (!gameObject.transform.parent || !gameObject.transform.parent.GetComponent<NativeAmuletPrototypeRoot>())
            {
                return true;
            }
            __result = UnityEngine.Object.Instantiate(gameObject, position, rotation);
            __result.transform.SetParent(transform, true);
            return false;
        }
    }

    [HarmonyPatch(typeof(PropSpawner_AmuletStatues), nameof(PropSpawner_AmuletStatues.OnLevelGenFinished))]
    static class EmptyOwnedOpportunityMaterialPatch
    {
        /// <summary>
        /// OnLevelGenFinished is skipped only for a spawner under JalletixAmuletSpawnerAuthoring that
        /// has no children.
        /// </summary>
        static bool Prefix(PropSpawner_AmuletStatues __instance) =>
            !__instance.GetComponentInParent<JalletixAmuletSpawnerAuthoring>(true) || __instance.transform.childCount != 0;
    }
}

/// <summary>
/// Has no members. Only its presence on a transform matters to IsPrototype and
/// ComposedCandidatePosePatch.
/// </summary>
sealed class NativeAmuletPrototypeRoot : MonoBehaviour
{
}
