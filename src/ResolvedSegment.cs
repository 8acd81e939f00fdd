/*
 * Gathers a resolved segment's live objects and takes TransformState snapshots of its root,
 * segment parent, campfire and entry, exit and start transforms at construction time. FreezePorts
 * sets the registered flag on all three ports, which PortBinding.Validate requires before sealing.
 */
using UnityEngine;

namespace JALLETIX.Library;

internal sealed class ResolvedSegment
{
    internal ResolvedSegment(
        GameObject Root,
        CustomSegmentRuntime Runtime,
        GameObject SegmentParent,
        GameObject SegmentCampfire,
        RespawnChest CampfireRespawnChest,
        RespawnChest SegmentRespawnChest,
        JalletixBiomePrefabAnchors AuthoringAnchors,
        FinalForceOccurrence FinalForce,
        Transform Entry,
        Transform Exit,
        Transform Start,
        SegmentPort EntryPort,
        SegmentPort ExitPort,
        SegmentPort StartPort)
    {
        // The root is kept only as a snapshot, with its live Transform reachable through
        // Root.Value; Root, SegmentParent, SegmentCampfire and the three transforms are read right
        // away, so none may be null.
        this.Root = new TransformState(Root.transform);
        this.Runtime = Runtime;
        this.SegmentParent = SegmentParent;
        this.SegmentCampfire = SegmentCampfire;
        this.CampfireRespawnChest = CampfireRespawnChest;
        this.SegmentRespawnChest = SegmentRespawnChest;
        this.AuthoringAnchors = AuthoringAnchors;
        this.FinalForce = FinalForce;
        this.Entry = Entry;
        this.Exit = Exit;
        this.Start = Start;
        SegmentParentState = new TransformState(SegmentParent.transform);
        SegmentCampfireState = new TransformState(SegmentCampfire.transform);
        EntryState = new TransformState(Entry);
        ExitState = new TransformState(Exit);
        StartState = new TransformState(Start);
        this.EntryPort = EntryPort;
        this.ExitPort = ExitPort;
        this.StartPort = StartPort;
    }

    internal TransformState Root { get; }
    internal CustomSegmentRuntime Runtime { get; }
    internal GameObject SegmentParent { get; }
    internal GameObject SegmentCampfire { get; }
    internal RespawnChest CampfireRespawnChest { get; }
    internal RespawnChest SegmentRespawnChest { get; }
    internal JalletixBiomePrefabAnchors AuthoringAnchors { get; }
    internal FinalForceOccurrence FinalForce { get; }
    internal Transform Entry { get; }
    internal Transform Exit { get; }
    internal Transform Start { get; }
    internal TransformState SegmentParentState { get; }
    internal TransformState SegmentCampfireState { get; }
    internal TransformState EntryState { get; }
    internal TransformState ExitState { get; }
    internal TransformState StartState { get; }
    internal SegmentPort EntryPort { get; }
    internal SegmentPort ExitPort { get; }
    internal SegmentPort StartPort { get; }

    /// <summary>
    /// All three ports must be present; a null port throws partway through, leaving earlier ports
    /// already frozen.
    /// </summary>
    internal void FreezePorts()
    {
        EntryPort.Freeze();
        ExitPort.Freeze();
        StartPort.Freeze();
    }
}

/// <summary>
/// Immutable record of a transform's parent, world pose, local and lossy scale at the moment it is
/// built; later moves of the transform are not reflected, so comparing it with the live Value shows
/// what changed.
/// </summary>
internal sealed class TransformState
{
    internal TransformState(Transform Value)
    {
        this.Value = Value;
        Parent = Value.parent;
        Pose = new Pose(Value.position, Value.rotation);
        LocalScale = Value.localScale;
        // LossyScale is stored beside LocalScale because it folds in every parent's scale and can
        // change when a parent rescales even if LocalScale does not.
        LossyScale = Value.lossyScale;
    }

    internal Transform Value { get; }
    internal Transform Parent { get; }
    internal Pose Pose { get; }
    internal Vector3 LocalScale { get; }
    internal Vector3 LossyScale { get; }
}
