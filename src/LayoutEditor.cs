/*
 * Immutable holders for layout geometry: a port pairs a connector name with a pose, a bridge
 * profile bundles a source transform with exit, contact, boundary and campfire poses and a walking
 * clearance, and a native port profile lists its entry and exit ports.
 */
namespace JALLETIX.Library;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using Zorro.Core;
internal readonly struct LayoutPort(string connector,Pose pose){
    internal string Connector{get;}=connector;internal Pose Pose{get;}=pose;
}
internal readonly struct PeakBridgeProfile(Transform source,LayoutPort exit,Pose contact,Pose ownerBoundary,
    LayoutPort successorBoundary,Pose BridgeCampfireValue,float WalkingClearance)
{
    internal Transform Source{get;}=source;
    internal LayoutPort Exit{get;}=exit;
    internal Pose Contact{get;}=contact;internal Pose OwnerBoundary{get;}=ownerBoundary;
    internal LayoutPort SuccessorBoundary{get;}=successorBoundary;
    internal Pose BridgeCampfire{get;}=BridgeCampfireValue;
    internal float WalkingClearance{get;}=WalkingClearance;
}
/// <summary>
/// Start is nullable, and both ground drops are zero unless they are passed in.
/// </summary>
internal sealed class NativePortProfile(Pose?start,LayoutPort[] entries,LayoutPort[] exits,
    float entryGroundDrop=0f,float exitGroundDrop=0f)
{
    internal float EntryGroundDrop{get;}=entryGroundDrop;internal float ExitGroundDrop{get;}=exitGroundDrop;
    internal Pose? Start{get;}=start;
    internal IReadOnlyList<LayoutPort>Entries{get;}=entries;internal IReadOnlyList<LayoutPort>Exits{get;}=exits;
}
