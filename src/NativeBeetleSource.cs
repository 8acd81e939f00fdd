/*
 * Locates the single Beetle prefab that the "Roots" segment can spawn, checks it, and captures a
 * byte fingerprint of it. Capture walks prop spawners breadth-first through every reachable
 * candidate, and the private constructor records the prefab, its skin descriptor and its
 * PhotonView count. The fingerprint combines a hierarchy hash with selected Beetle and
 * PhysicsSyncer settings. WriteManifest emits that fingerprint length-prefixed, and
 * AdmitInitialCount bounds a requested count by the available view IDs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace JALLETIX.Library;

sealed class NativeBeetleSource
{
    /// <summary>
    /// Built once in the constructor. Its bytes follow the write order below, so reordering or
    /// adding fields changes every fingerprint.
    /// </summary>
    readonly byte[] Fingerprint;
    readonly int ViewCount;
    readonly int ViewCapacity;

    NativeBeetleSource(GameObject Prefab)
    {
        this.Prefab = Prefab;
        SkinDescriptor = NativeEntitySkinDescriptor.Capture(Prefab);
        ViewCount = Prefab.GetComponentsInChildren<PhotonView>(true).Length;
        // Capacity is one less than Photon's MAX_VIEW_IDS.
        ViewCapacity = PhotonNetwork.MAX_VIEW_IDS - 1;
        using MemoryStream Stream = new();
        // leaveOpen keeps the stream usable after the writer is disposed and flushed, which
        // ToArray below relies on.
        using (BinaryWriter Writer = new(Stream, Encoding.UTF8, leaveOpen: true))
        {
            byte[] HierarchyFingerprint = DeterministicObjectIdentity.HashObjectHierarchy(Prefab.transform, "JALLETIX/NativeBeetle/v1");
            // The hash is written with its length in front so its bytes can be told apart from the
            // fields that follow.
            Writer.Write(HierarchyFingerprint.Length);
            Writer.Write(HierarchyFingerprint);
            Writer.Write(ViewCount);
            Writer.Write(ViewCapacity);
            // Validate has already confirmed the Beetle and PhysicsSyncer, because Capture is the
            // only caller of this constructor.
            Beetle Mob = Prefab.GetComponent<Beetle>();
            ManifestEncoding.WriteScalar(Writer, Mob.bonkForce);
            ManifestEncoding.WriteScalar(Writer, Mob.bonkForceUp);
            ManifestEncoding.WriteScalar(Writer, Mob.bonkRange);
            ManifestEncoding.WriteScalar(Writer, Mob.ragdollTime);
            ManifestEncoding.WriteScalar(Writer, Mob.allBeetlesIgnoreAfterAttackTime.x);
            ManifestEncoding.WriteScalar(Writer, Mob.allBeetlesIgnoreAfterAttackTime.y);
            ManifestEncoding.WriteScalar(Writer, Mob.movementSpeed);
            ManifestEncoding.WriteScalar(Writer, Mob.turnRate);
            ManifestEncoding.WriteScalar(Writer, Mob.aggroDistance);
            ManifestEncoding.WriteScalar(Writer, Mob.targetSwitchCooldown);
            ManifestEncoding.WriteScalar(Writer, Mob.targetCheckCooldown);
            ManifestEncoding.WriteScalar(Writer, Mob.closeToTargetFactor);
            ManifestEncoding.WriteScalar(Writer, Mob.overShootFactor);
            ManifestEncoding.WriteScalar(Writer, Mob.attackStartDistance);
            ManifestEncoding.WriteScalar(Writer, Mob.attackDistance);
            ManifestEncoding.WriteScalar(Writer, Mob.attackCooldown);
            ManifestEncoding.WriteScalar(Writer, Mob.postAttackRest);
            ManifestEncoding.WriteScalar(Writer, Mob.whiffRefund);
            ManifestEncoding.WriteScalar(Writer, Mob.maxVelocityToStartFlipping);
            ManifestEncoding.WriteScalar(Writer, Mob.minTimeToStartFlipping);
            ManifestEncoding.WriteScalar(Writer, Mob.maxStandingAngle);
            ManifestEncoding.WriteScalar(Writer, Mob.moveTimeBeforeAttack);
            ManifestEncoding.WriteScalar(Writer, Mob.spring);
            ManifestEncoding.WriteScalar(Writer, Mob.drag);
            ManifestEncoding.WriteScalar(Writer, Mob.attackTime);
            ManifestEncoding.WriteScalar(Writer, Mob.attackAngle);
            ManifestEncoding.WriteScalar(Writer, Mob.sleepDistance);
            Writer.Write(Mob.sleeping);
            Writer.Write((int)Mob._mobState);
            Writer.Write(Mob.attacking);
            Writer.Write(Mob.hasBrain);
            Writer.Write(Mob.forceNoMovement);
            ManifestEncoding.WriteScalar(Writer, Mob.inRangeForAttackTime);
            PhysicsSyncer Physics = Prefab.GetComponent<PhysicsSyncer>();
            Writer.Write(Physics.shouldSync);
            Writer.Write(Physics.overrideTargetRigTransform);
            ManifestEncoding.WriteScalar(Writer, Physics.maxAngleChangePerSecond);
        }
        Fingerprint = Stream.ToArray();
    }

    internal GameObject Prefab { get; }
    internal NativeEntitySkinDescriptor SkinDescriptor { get; }

    /// <summary>
    /// Uses integer division. If ViewCapacity were 999 and ViewCount 4, the limit would be 249, and
    /// 250 throws. ViewCount is at least 1 because Validate requires a PhotonView on the root.
    /// </summary>
    internal void AdmitInitialCount(int Count)
    {
        if (Count > ViewCapacity / ViewCount)
        {
            throw new InvalidOperationException($"Beetle initial count {Count} exceeds the native PhotonView capacity {ViewCapacity / ViewCount}.");
        }
    }

    /// <summary>
    /// Breadth-first search starting at the Roots segment parent. Each new candidate prop is queued
    /// so spawners inside it are searched too, and Visited stops repeats and cycles. Spawners with
    /// null props are skipped, while a null entry throws. Reaching the same Beetle prefab twice is
    /// fine, but a second distinct one throws.
    /// </summary>
    internal static NativeBeetleSource Capture(NativeSegmentCatalog Catalog)
    {
        Queue<GameObject> Pending = new();
        HashSet<GameObject> Visited = new();
        GameObject Roots = Catalog.RequireOrdinary("Roots").SegmentParent;
        GameObject Prefab = null;
        Pending.Enqueue(Roots);
        Visited.Add(Roots);
        while (Pending.Count > 0)
        {
            GameObject Owner = Pending.Dequeue();
            foreach (PropSpawner Spawner in Owner.GetComponentsInChildren<PropSpawner>(true))
            {
                GameObject[] Props = NativePrefabContracts.EffectiveProps(Spawner);
                if (Props == null)
                {
                    continue;
                }
                foreach (GameObject Candidate in Props)
                {
                    if (!Candidate)
                    {
                        throw new InvalidOperationException("PEAK's Roots provider has a missing native candidate.");
                    }
                    if (Visited.Add(Candidate))
                    {
                        if (Candidate.GetComponent<Beetle>())
                        {
                            if (Prefab)
                            {
                                throw new InvalidOperationException("PEAK's Roots provider has distinct native Beetle candidates.");
                            }
                            Validate(Candidate);
                            Prefab = Candidate;
                        }
                        // Beetle candidates are queued as well, so spawners nested in them are
                        // searched.
                        Pending.Enqueue(Candidate);
                    }
                }
            }
        }
        return Prefab
            ? new(Prefab)
            : throw new InvalidOperationException("PEAK's Roots provider has no native Beetle candidate.");
    }

    internal void WriteManifest(BinaryWriter Writer)
    {
        Writer.Write(Fingerprint.Length);
        Writer.Write(Fingerprint);
    }

    /// <summary>
    /// Rejects a prefab unless it has one enabled Beetle, an enabled PhysicsSyncer, a Rigidbody and
    /// an enabled PhotonView with ViewID 0. Its mesh, visuals, animator and bonk point must lie
    /// inside the prefab, and no level-gen steps or finalizers may be present.
    /// </summary>
    static void Validate(GameObject Prefab)
    {
        Beetle Source = Prefab.GetComponent<Beetle>();
        PhysicsSyncer Physics = Prefab.GetComponent<PhysicsSyncer>();
        PhotonView View = Prefab.GetComponent<PhotonView>();
        Transform Root = Prefab.transform;
        if (Prefab.GetComponents<Beetle>().Length != 1 ||
            !Source.enabled ||
            Prefab.GetComponentsInChildren<LevelGenStep>(true).Length != 0 ||
            Prefab.GetComponentsInChildren<ILevelGenFinalizer>(true).Length != 0 ||
            !Physics || !Physics.enabled ||
            (Physics.overrideTargetRigTransform &&
             (!Physics.targetRigTransformOverride || !TransformOwnership.Contains(Root, Physics.targetRigTransformOverride))) ||
            !Prefab.GetComponent<Rigidbody>() ||
            !View || !View.enabled || View.ViewID != 0 ||
            !Source.mesh || !Source.visuals || !Source.anim || !Source.bonkPoint || !Source.anim.runtimeAnimatorController ||
            !TransformOwnership.Contains(Root, Source.mesh) ||
            !TransformOwnership.Contains(Root, Source.visuals) ||
            !TransformOwnership.Contains(Root, Source.anim.transform) ||
            !TransformOwnership.Contains(Root, Source.bonkPoint))
        {
            throw new InvalidOperationException("PEAK's native Beetle candidate has an incomplete Mob, physics, animation, or Photon graph.");
        }
        // At least one enabled, non-trigger collider anywhere in the hierarchy, inactive children
        // included, is required. The first one found returns.
        foreach (Collider Collider in Prefab.GetComponentsInChildren<Collider>(true))
        {
            if (Collider.enabled && !Collider.isTrigger)
            {
                return;
            }
        }
        throw new InvalidOperationException("PEAK's native Beetle candidate has no solid collision body.");
    }
}
