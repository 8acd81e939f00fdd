/*
 * Builds map placements: Place turns the selected layout sources for one logical slot range into
 * MapSlot records, either by moving and toggling the authored native container itself (the
 * retained path) or by working on a clone (a custom segment's template instance or a supplied
 * native clone). It shares three stores with its callers: Originals, which holds first-seen active
 * states and poses; CreatedObjects, which holds the anchors and boundaries it creates; and the
 * Unity random state, which it saves and restores around each seeded section. SetActiveAndValidate
 * is installed over GameObject.SetActive calls by ReplaceSetActive. Once a slot's segment is
 * switched on, it checks that slot's clone contract. ActivateClonedOccurrence later switches on a
 * prepared clone in a fixed order under its own activation seed.
 */
namespace JALLETIX.Library {
internal static class PlacementExecution {
/// <summary>
/// Layer given to every runtime boundary collider that Place creates from the biome's spatial wall
/// boxes.
/// </summary>
private const int BoundaryLayer=22;
/// <summary>
/// Applies WorldPoseChange to each Condor's stored _initPos and _lastPos, including condors on
/// inactive objects, because these world-space values do not follow their transform when the
/// container moves. Example: a translation of (0,0,500) changes a stored (10,2,3) to (10,2,503).
/// </summary>
internal static void RebaseCondorFlightPositions(UnityEngine.Transform Root,UnityEngine.Matrix4x4 WorldPoseChange){
foreach(Condor Condor in Root.GetComponentsInChildren<Condor>(true)){
Condor._initPos=WorldPoseChange.MultiplyPoint3x4(Condor._initPos);
Condor._lastPos=WorldPoseChange.MultiplyPoint3x4(Condor._lastPos);
}
}
/// <summary>
/// Refreshes the arrow-shooter warning lines once the placed roots have moved. A shooter is handled
/// once only, even if several roots contain it, and only when OwnedByOuter accepts it for the root
/// being scanned.
/// </summary>
internal static void RebaseTrapWarningLines(System.Collections.Generic.IEnumerable<UnityEngine.Transform> Roots){
System.Collections.Generic.HashSet<int> Refreshed=new System.Collections.Generic.HashSet<int>();
foreach(UnityEngine.Transform Root in Roots){
foreach(ArrowShooter Shooter in Root.GetComponentsInChildren<ArrowShooter>(true)){
// The HashSet is keyed by instance ID and shared across all roots, so a shooter reached from two
// roots is redrawn once.
if(Map.CurrentRun.HookedGeneration.OwnedByOuter(Root,Shooter.transform)&&Refreshed.Add(Shooter.GetInstanceID())){
// Physics.SyncTransforms runs only before the first redraw, and only if at least one shooter
// qualifies. It pushes the moved hierarchy into the physics scene before the cached pose is read
// and the line is drawn.
if(Refreshed.Count==1){UnityEngine.Physics.SyncTransforms();}
Shooter.pos=Shooter.shooter.position;
Shooter.forward=Shooter.shooter.forward;
Shooter.DrawWarningLine();
}
}
}
}
/// <summary>
/// Counts the ancestors by walking up parent links until the parent is null. A scene root returns
/// 0, and a direct child of a root returns 1.
/// </summary>
internal static int Depth(UnityEngine.Transform Value){int Depth=0;while(Value.parent){Value=Value.parent;Depth++;}return Depth;}
/// <summary>
/// Records only the first activeSelf seen for each object, so later toggles during placement never
/// overwrite the state that is restored afterwards.
/// </summary>
internal static void RememberActive(System.Collections.Generic.Dictionary<UnityEngine.GameObject,bool> Originals,UnityEngine.GameObject Value){
if(!Originals.ContainsKey(Value)){Originals.Add(Value,Value.activeSelf);}
}
/// <summary>
/// Clone objects are toggled without being recorded, because only the retained authored hierarchy
/// has an original state to restore.
/// </summary>
internal static void SetPlacedActive(UnityEngine.GameObject Value,bool Active,bool IsClone,System.Collections.Generic.Dictionary<UnityEngine.GameObject,bool> Originals){
if(!IsClone){RememberActive(Originals,Value);}
Value.SetActive(Active);
}
/// <summary>
/// Called in place of GameObject.SetActive(bool) wherever ReplaceSetActive rewrote the IL. When it
/// is activating and the layout is published, it looks for the first unreleased slot whose segment
/// parent is Value. Only that first match is used, because of the break.
/// </summary>
internal static void SetActiveAndValidate(UnityEngine.GameObject Value,bool Active){
MapSlot ActivatedCustomClone=null;
if(Active&&Map.HasPublishedLayout){
foreach(MapSlot Candidate in Map.Slots){
if(!Candidate.Released&&Candidate.Segment.segmentParent==Value){
ActivatedCustomClone=Candidate;
// This branch handles a clone whose features were already activated but whose container is now
// off. Value and its campfire are switched off before the container comes on, so the final
// SetActive below brings Value up inside an already active container.
if(Candidate.IsClone&&Candidate.FeaturesActivated&&Candidate.Container &&!Candidate.Container.gameObject.activeSelf){
Value.SetActive(false);
if(Candidate.Segment.segmentCampfire){Candidate.Segment.segmentCampfire.SetActive(false);}
Candidate.Container.gameObject.SetActive(true);
// Sibling slots in one occurrence can share a peak attachment. Instance IDs make sure each
// attachment is considered once, and it is switched on only if it is currently inactive.
System.Collections.Generic.HashSet<int> EnrolledAttachments=new System.Collections.Generic.HashSet<int>();
foreach(MapSlot Sibling in Candidate.Occurrence.Slots){
UnityEngine.Transform Attachment=Sibling.PeakAttachment;
if(Attachment &&EnrolledAttachments.Add(Attachment.GetInstanceID())&&!Attachment.gameObject.activeSelf){Attachment.gameObject.SetActive(true);}
}
}
break;
}
}
}
Value.SetActive(Active);
// Validation runs for any matching slot, clone or not, but only on activation. Deactivation and
// unmatched objects return here.
if(!Active||ActivatedCustomClone==null){return;}
try{
NativeFixtures.ValidateActivatedCustomClone(ActivatedCustomClone);
}catch(System.Exception Exception){
// Lazy generation is aborted only while a map is active with nothing pending. The exception is
// rethrown in every case, so the caller still sees the failure.
if(Map.Pending==null&&Map.Active){LazySlotGenerator.AbortLazyGeneration(Map.Index,"Registered segment activation changed its clone contract",Exception);}
throw;
}
}
/// <summary>
/// Activates first and validates second, so the contract check sees the object's enabled state.
/// </summary>
internal static void ActivateAndValidate(MapSlot Slot,UnityEngine.GameObject Value){
Value.SetActive(true);
NativeFixtures.ValidateActivatedCustomClone(Slot);
}
/// <summary>
/// Brings a prepared cloned occurrence online. The container goes first, checked against the first
/// slot, which requires the occurrence to have at least one slot. Then, for each slot in turn, come
/// its segment parent, its campfire, and a peak attachment that lies outside the container; after
/// these the slot is marked activated. The writer is checked again before every step, because each
/// activation runs the object's enable callbacks.
/// </summary>
internal static void ActivateClonedOccurrence(FeatureOccurrence Occurrence,MapRun.FeatureWriter Writer){
Writer.RequireCurrent();
// The global random state is replaced by the occurrence's activation seed, which makes random
// draws made during activation repeatable. The finally block restores the state even when
// validation throws, so the rest of the game's random sequence is undisturbed.
var PreviousRandom=UnityEngine.Random.state;
try{
UnityEngine.Random.InitState(Occurrence.ActivationSeed);
ActivateAndValidate(Occurrence.Slots[0],Occurrence.Container.gameObject);
System.Collections.Generic.HashSet<int> EnrolledAttachments=new System.Collections.Generic.HashSet<int>();
foreach(MapSlot Slot in Occurrence.Slots){
Writer.RequireCurrent();
ActivateAndValidate(Slot,Slot.Segment.segmentParent);
if(Slot.Segment.segmentCampfire){Writer.RequireCurrent();ActivateAndValidate(Slot,Slot.Segment.segmentCampfire);}
UnityEngine.Transform Attachment=Slot.PeakAttachment;
// An attachment that lies under the container was already activated with it. An attachment shared
// by several slots is activated once only, through the instance-ID set.
if(Attachment&&!TransformOwnership.Contains(Occurrence.Container,Attachment)&&EnrolledAttachments.Add(Attachment.GetInstanceID())){Writer.RequireCurrent();ActivateAndValidate(Slot,Attachment.gameObject);}
Writer.RequireCurrent();
Slot.MarkFeaturesActivated();
}
}finally{UnityEngine.Random.state=PreviousRandom;}
}
/// <summary>
/// Harmony transpiler helper. It edits the instruction list in place and returns how many calls
/// were redirected, which is zero if the method never calls SetActive.
/// </summary>
internal static int ReplaceSetActive(System.Collections.Generic.List<HarmonyLib.CodeInstruction> Codes){
// It fails fast with MissingMethodException if GameObject.SetActive(bool) cannot be resolved,
// rather than silently patching nothing.
System.Reflection.MethodInfo SetActiveMethod=HarmonyLib.AccessTools.DeclaredMethod(typeof(UnityEngine.GameObject),nameof(UnityEngine.GameObject.SetActive),new System.Type[]{typeof(bool)})??throw new System.MissingMethodException("GameObject.SetActive was not found.");
System.Reflection.MethodInfo Replacement=((System.Action<UnityEngine.GameObject,bool>)SetActiveAndValidate).Method;
int Replaced=0;
foreach(HarmonyLib.CodeInstruction Code in Codes){
if(!HarmonyLib.CodeInstructionExtensions.Calls(Code,SetActiveMethod)){continue;}
// The instance call leaves the GameObject and the bool on the stack in the same order that the
// static (GameObject,bool) replacement takes them, so changing the opcode to Call and swapping the
// operand is enough. Labels and blocks on the instruction stay intact.
Code.opcode=System.Reflection.Emit.OpCodes.Call;
Code.operand=Replacement;
Replaced++;
}
return Replaced;
}
/// <summary>
/// Every slot except the last must have some way to move the map forward: a campfire, a peak
/// attachment, a Nadir source, or a progression boundary other than None. An empty or single-slot
/// list passes. Example: with three slots, if index 1 has none of these, the message reports layout
/// position 2.
/// </summary>
internal static void ValidateTransitions(System.Collections.Generic.IReadOnlyList<MapSlot> Slots){
for(int Index=0;Index<Slots.Count;Index++){
if(Index+1==Slots.Count){continue;}
if(Slots[Index].Segment.segmentCampfire||Slots[Index].PeakAttachment||Slots[Index].Source is NadirLayoutSegmentSource||Slots[Index].ProgressionBoundary!=NativeProgressionBoundaryKind.None){continue;}
throw new System.InvalidOperationException($"The {Slots[Index].Source.Id} segment at layout position {Index+1} has no progression boundary to advance the map.");
}
}
/// <summary>
/// Returns one MapSlot per selected source that is not a Peak attachment. It sets AttachmentRespawn
/// when the selection ends with a Peak. If anything throws, the catch destroys a cloned Spawn and
/// releases its heightmap meshes before rethrowing; retained native objects are left for Originals
/// to restore.
/// </summary>
internal static MapSlot[] Place(System.Collections.Generic.IReadOnlyList<JALLETIX.Library.LayoutSegmentSource> Selected,System.Collections.Generic.IEnumerable<JALLETIX.Library.LayoutSegmentSource> Catalog,int Index,int TotalSlots,int InitialGenerationSlotCount,System.Collections.Generic.IReadOnlyList<bool> NadirScoutsHonor,PlacementFrame Frame,UnityEngine.Transform Container,System.Collections.Generic.IReadOnlyList<NativeFeatureSourceContract.SupplementalRootContract> SupplementalRoots,UnityEngine.Transform NativeVolcanoParent,System.Collections.Generic.IReadOnlyDictionary<JALLETIX.Library.LayoutSegmentSource,NativeTerrainMapProxy.ExternalSupport> NativeCampfireSurfaces,UnityEngine.Transform CloneParent,UnityEngine.GameObject NativeClone,System.Collections.Generic.HashSet<int> ActiveAuthoredTerrain,System.Collections.Generic.HashSet<int> ActiveAuthoredCampfires,OriginalMapSources Originals,System.Collections.Generic.Dictionary<UnityEngine.Transform,UnityEngine.Vector3> InitialPositions,MapEnvironmentProjection.EnvironmentState Environment,System.Collections.Generic.List<UnityEngine.GameObject> CreatedObjects,System.Collections.Generic.List<GloomVoiceRuntime.GloomProfileClone> CreatedGloomProfiles,out UnityEngine.Transform AttachmentRespawn){
MapRun Run=Map.CurrentRun??throw new System.InvalidOperationException("Map placement has no resolved run configuration.");
ResolvedRunConfiguration Configuration=Run.Configuration;
// NadirScoutsHonor is later indexed by global slot number (Index plus the local slot), so it must
// cover every logical slot of the run.
if(NadirScoutsHonor.Count!=TotalSlots){throw new System.InvalidOperationException("Nadir checkpoint requirements do not match the logical slot count.");}
AttachmentRespawn=null;
// The placement counts as custom only when the first selected source is a custom segment. A
// supplied NativeClone also makes it a clone.
RegisteredSegment CustomSegment=(Selected[0] as CustomLayoutSegmentSource)?.Registration;
bool Cloned=CustomSegment!=null||NativeClone!=null;
// A rotated frame is accepted only for a cloned placement that holds exactly one source, a Nadir.
if(Frame.Rotated&&(!Cloned||Selected.Count!=1||!(Selected[0] is NadirLayoutSegmentSource))){
throw new System.InvalidOperationException("Only a cloned native Nadir may own a rotated placement frame.");
}
UnityEngine.Vector3 ContainerOffset=Frame.Offset;
UnityEngine.GameObject Template=Container.gameObject;
UnityEngine.Vector3 OriginalPosition=Container.position;
UnityEngine.Quaternion OriginalRotation=Container.rotation;
UnityEngine.GameObject Spawn=null;
ResolvedSegment NativeResolution=null;
JALLETIX.Library.BiomeAuthoringContract AuthoringContract=null;
System.Nullable<(UnityEngine.Transform AttachmentParent,PeakAttachmentSource Source)> ExtraPeakAttachment=null;
UnityEngine.MeshCollider SupportingVolcanoModel=null;
GloomVoiceRuntime.GloomVoiceClone GloomVoiceClone=null;
try{
// Retained path: the template's original active state and the container's first seen position are
// recorded before it is switched off for editing.
if(!Cloned){
RememberActive(Originals.Active,Template);
if(!InitialPositions.ContainsKey(Container)){InitialPositions.Add(Container,Container.position);}
Template.SetActive(false);
}
// The custom template instance is parented under CloneParent and keeps its world pose
// (worldPositionStays is true).
if(CustomSegment!=null){Spawn=CustomSegment.InstantiateTemplate();Spawn.transform.SetParent(CloneParent,true);}
else{Spawn=NativeClone??Template;}
string BiomeName=Selected[0].Id;
for(int Extra=1;Extra<Selected.Count;Extra++){BiomeName+="_"+Selected[Extra].Id;}
// This rename must come before the Occurrence is built, because the activation seed is derived
// from Parent.name. The configuration and generation seeds use BiomeName, so changing either
// naming changes every seed. Example: ids A and B at Index 7 give BiomeName "A_B" and the clone
// name "JALLETIX_007_A_B".
if(Cloned){Spawn.name=$"JALLETIX_{Index:D3}_{BiomeName}";}
// Spawn stays inactive during construction, so nothing is enabled until the slots, anchors and
// boundaries exist.
Spawn.SetActive(false);
if(Cloned&&FeatureGeneration.NativeCaldera(Selected[0])&&PlacementPlan.IsNativeMountainPair(Selected,0)){NativeFixtures.CopyNativeCalderaBiome(Container,Spawn);}
// Parent is the placed hierarchy. DeterministicObjectIdentity.ResolveHierarchy maps every authored
// transform under Container to its counterpart here, and for the retained path that counterpart is
// the container itself.
UnityEngine.Transform Parent=Spawn.transform;
// All randomized feature writers in a native clone use an occurrence-owned
// engine, even when a custom forced segment follows the native pair.
FeatureOccurrence Occurrence=new FeatureOccurrence(Run,Parent,Container,SupplementalRoots,Selected[0] is NativeOrdinarySegmentSource NativeSelection&&NativeSelection.RequiresNativeVariantSelection,FeatureGeneration.FeatureSeed(FeatureGeneration.MapSeed(),Index,BiomeName+":configuration"),FeatureGeneration.FeatureSeed(FeatureGeneration.MapSeed(),Index,BiomeName+":generation"),FeatureGeneration.FeatureSeed(FeatureGeneration.MapSeed(),Index,$"{Parent.name}:activation"));
// Clones get their Photon identity reset. Native clones, but not custom ones, also get their
// spider population prepared for this occurrence.
if(Cloned){
PhotonCloneIdentity.Reset(Spawn);
if(CustomSegment==null){NativeSpiderPopulation.Prepare(Run,Occurrence);}
}
// For native placements, every catalog source inside this container that is not being placed here
// is switched off in the placed hierarchy. A selected Peak attachment is also switched off unless
// it is the contextual peak of the native source just before it, because a generated Peak is
// cloned separately at its own anchor.
if(CustomSegment==null){
foreach(LayoutSegmentSource Source in Catalog){
if(PlacementPlan.Selected(Selected,Source)&&(!(Source is PeakAttachmentSource)||Selected.Count>=2&&Selected[Selected.Count-2] is NativeOrdinarySegmentSource NativeOwner&&NativeOwner.ContextualPeak is{} NativeOwnedPeak&&ReferenceEquals(NativeOwnedPeak,Source))){continue;}
if(!TransformOwnership.Contains(Container,Source.SegmentParent.transform)){continue;}
UnityEngine.Transform OriginalParent=DeterministicObjectIdentity.ResolveHierarchy(Source.SegmentParent.transform,Container,Parent),OriginalCampfire=Source.SegmentCampfire?DeterministicObjectIdentity.ResolveHierarchy(Source.SegmentCampfire.transform,Container,Parent):null;
if(OriginalParent){SetPlacedActive(OriginalParent.gameObject,false,Cloned,Originals.Active);}
if(OriginalCampfire){SetPlacedActive(OriginalCampfire.gameObject,false,Cloned,Originals.Active);}
}
}
// A native source whose contextual peak has a bridge root but is not itself selected brings that
// Peak in as a passive fixture. More than one such fixture in one placement is rejected.
foreach(LayoutSegmentSource Source in Selected){if(Source is NativeOrdinarySegmentSource NativeOrdinary&&NativeOrdinary.ContextualPeak is{} Owned&&Owned.BridgeRoot&&!PlacementPlan.Selected(Selected,Owned)){
if(ExtraPeakAttachment!=null){throw new System.InvalidOperationException("A native placement cannot own multiple passive Peak fixtures.");}
UnityEngine.Transform AttachmentParent=DeterministicObjectIdentity.ResolveHierarchy(Owned.SegmentParent.transform,Container,Parent)??throw new System.InvalidOperationException("The placed native segment is missing its embedded Peak fixture.");
ExtraPeakAttachment=(AttachmentParent,Owned);
}}
// Only the first native Caldera source prepares the passive volcano model, and it must have an
// authored external campfire support.
foreach(LayoutSegmentSource Source in Selected){if(FeatureGeneration.NativeCaldera(Source)){
if(!NativeCampfireSurfaces.TryGetValue(Source,out NativeTerrainMapProxy.ExternalSupport NativeSupport)){throw new System.InvalidOperationException("The placed native Caldera container lost its authored external campfire support.");}
SupportingVolcanoModel=NativeFixtures.PreparePassiveVolcanoModel(Source,NativeSupport,Parent,Originals,Cloned,CreatedObjects);
break;
}}
UnityEngine.Transform FullPeakRoot=null;
LayoutSegmentSource LastOccurrence=PlacementPlan.LastSource(Selected);
// This applies only when the last source is a Peak attachment that is the contextual peak of its
// full-peak owner. The embedded Peak is then reused as FullPeakRoot, and on the retained path its
// pose is captured first so it can be restored.
if(LastOccurrence is PeakAttachmentSource FullPeakOccurrence&&PlacementPlan.FullPeakOwner(Selected,FullPeakOccurrence) is NativeOrdinarySegmentSource FullPeakOwner&&FullPeakOwner.ContextualPeak is{} OwnedPeak&&ReferenceEquals(OwnedPeak,FullPeakOccurrence)){
FullPeakRoot=DeterministicObjectIdentity.ResolveHierarchy(FullPeakOccurrence.SegmentParent.transform,Container,Parent)
?? throw new System.InvalidOperationException("The placed Peak group is missing its contextual full Peak attachment.");
if(!Cloned){Originals.CaptureFullPeakPose(FullPeakRoot);}
}
// Rotated frames set both pose parts through the frame. Clones are simply offset. The retained
// container is moved by the difference from its current position, and the same translation is
// applied to the condors' stored flight positions.
if(Frame.Rotated){Parent.SetPositionAndRotation(Frame.Point(OriginalPosition),Frame.Rotate(OriginalRotation));}
else if(Cloned){Parent.position=OriginalPosition+ContainerOffset;}
else{
UnityEngine.Vector3 ResolvedOriginChange=OriginalPosition+ContainerOffset-Parent.position;
Parent.position=OriginalPosition+ContainerOffset;
RebaseCondorFlightPositions(Parent,UnityEngine.Matrix4x4.Translate(ResolvedOriginChange));
}
System.Nullable<NativeTerrainMapProxy.ExternalSupport> NativeExternalSupport=SupportingVolcanoModel?new NativeTerrainMapProxy.ExternalSupport(SupportingVolcanoModel,Parent):default(System.Nullable<NativeTerrainMapProxy.ExternalSupport>);
// Fog hazards are configured only for native placements. Original active states are recorded only
// on the retained path.
if(CustomSegment==null){NativeFogHazards.ConfigureNativeFogHazards(Parent,Cloned,Originals.Active,Configuration.Environment);}
if(Cloned){GloomVoiceClone=GloomVoiceRuntime.PrepareGloomVoiceClone(Selected,Parent,Index,CreatedGloomProfiles);}
// The custom path resolves the instance, stages its final force, freezes its ports, and validates
// it before any slots are built, so a malformed template fails while it is still only a detached
// clone.
if(CustomSegment!=null){
NativeResolution=CustomSegment.Resolve(Spawn);
NativeResolution.FinalForce.Stage();
NativeResolution.FreezePorts();
NativeFixtures.ValidateCustomClone(Selected[0],NativeResolution,NativeResolution,ContainerOffset);
if(!JALLETIX.Library.BiomeAuthoringCatalog.TryGet(Selected[0].Id,out AuthoringContract))
{throw new System.InvalidOperationException("Registered segment '"+Selected[0].Id+"' lost its sealed authoring contract.");}
// Variant roots must exist only in the shared placement clone. Reject any
// source-relative child or root binding that silently fell back to Spawn.
AuthoringContract.ValidatePlacementRuntime(Parent);
}
// Only the retained path passes true here, since only its environment has an original state to
// restore.
Environment.Rebase(Spawn,Frame,!Cloned,FullPeakRoot);
// Peak attachments do not count as slots. Example: sources [A, B, Peak] give 2 slots, and sources
// made of attachments only are rejected.
int LogicalSlotCount=0;
for(int SourceIndex=0;SourceIndex<Selected.Count;SourceIndex++){if(!(Selected[SourceIndex] is PeakAttachmentSource)){LogicalSlotCount++;}}
if(LogicalSlotCount==0){throw new System.InvalidOperationException("A map attachment cannot be placed without a segment.");}
// Example: Index 5 with 2 logical slots and TotalSlots 8 gives 7 < 8, so another placement follows
// this one.
bool NextPlacementAvailable=Index+LogicalSlotCount<TotalSlots;
MapSlot[] Slots=new MapSlot[LogicalSlotCount];
int PlacedSlots=0;
UnityEngine.Transform PeakRoot=null;
PeakAttachmentSource PeakSource=null;
bool RestoreFullPeakPose=false;
for(int SourceIndex=0;SourceIndex<Selected.Count;SourceIndex++){
LayoutSegmentSource Source=Selected[SourceIndex];
if(Source is PeakAttachmentSource Attachment){
// A Peak must come after every logical slot and may appear only once. Example: [A, Peak, B] fails
// because only 1 of 2 slots has been placed when the Peak is reached.
if(PeakRoot||PlacedSlots!=Slots.Length){throw new System.InvalidOperationException("Peak must be the final attachment in its placement.");}
LayoutSegmentSource PeakOwner=PlacementPlan.FullPeakOwner(Selected,Attachment);
PlacementFrame PeakFrame=PlacementPlan.FullPeakFrame(Selected,Frame,Attachment);
UnityEngine.Transform GeneratedPeakAnchor=null;
// A contextual Peak reuses the embedded root found earlier. Its pose is restored later only on the
// retained path.
if(PeakOwner is NativeOrdinarySegmentSource NativePeakOwner&&NativePeakOwner.ContextualPeak is{} NativePeak&&ReferenceEquals(NativePeak,Attachment)){
// The supplied root is consumed here so no second contextual
// duplicate is created.
PeakRoot=FullPeakRoot??throw new System.InvalidOperationException("The placed Peak group lost its contextual full Peak attachment.");
PlacementPlan.PlaceFullPeakRoot(Attachment,PeakRoot,PeakFrame);
RestoreFullPeakPose=!Cloned;
}else{
// Generated Peak geometry, including its authored ring, must move
// as one unit. The anchor re-evaluates the stored owner-local
// pose in the prepared clone before the map publishes it.
UnityEngine.Pose PeakOwnerBoundary=Attachment.BridgeOwnerBoundary;
GeneratedPeakAnchor=NativeFixtures.CreatePoseAnchor(Parent,NativeFixtures.Rebase(Parent,PeakFrame.Pose(new UnityEngine.Pose(Attachment.AuthoredPosition(PeakOwnerBoundary),PlacementPlan.PeakOwnerRouteRotation(Attachment,PeakOwnerBoundary)))),$"JALLETIX_PeakAnchor_{Index:D3}");
CreatedObjects.Add(GeneratedPeakAnchor.gameObject);
PeakRoot=NativeFixtures.ClonePeakAtAnchor(Attachment,GeneratedPeakAnchor,PeakFrame,CloneParent,Index,CreatedObjects);
}
Environment.Rebase(PeakRoot.gameObject,PeakFrame,RestoreFullPeakPose,null);
// A generated Peak reuses its anchor's local pose. A contextual Peak derives the respawn pose from
// the attachment's respawn pose through the peak frame, rebased into Parent.
UnityEngine.Pose PlacementPose=GeneratedPeakAnchor!=null?new UnityEngine.Pose(GeneratedPeakAnchor.localPosition,GeneratedPeakAnchor.localRotation):((System.Func<UnityEngine.Pose>)(()=>{UnityEngine.Pose OwnerStart=Attachment.RespawnPose;PlacementFrame PeakResolutionFrame=PlacementPlan.PeakFrame(Attachment,PeakRoot);return NativeFixtures.Rebase(Parent,PeakResolutionFrame.Pose(new UnityEngine.Pose(Attachment.AuthoredPosition(OwnerStart),Attachment.AuthoredRotation(OwnerStart))));}))();
AttachmentRespawn=NativeFixtures.CreatePoseAnchor(Parent,PlacementPose,$"JALLETIX_PeakRespawn_{Index:D3}");
CreatedObjects.Add(AttachmentRespawn.gameObject);
PeakSource=Attachment;
// Only a Peak inside Parent is switched on here. A generated clone placed under CloneParent keeps
// whatever state the clone step left.
if(TransformOwnership.Contains(Parent,PeakRoot)){PeakRoot.gameObject.SetActive(true);}
continue;
}
// A custom resolution supplies the segment parent and campfire directly. Native sources must
// resolve inside the authored container, or placement stops.
UnityEngine.Transform ParentSegment=NativeResolution?.SegmentParent.transform?? DeterministicObjectIdentity.ResolveHierarchy(Source.SegmentParent.transform,Container,Parent)?? throw new System.InvalidOperationException("The "+Source.Id+" segment parent is outside its authored container.");
UnityEngine.Transform CampfireRoot=NativeResolution?.SegmentCampfire.transform??(Source.SegmentCampfire?DeterministicObjectIdentity.ResolveHierarchy(Source.SegmentCampfire.transform,Container,Parent):null);
if(Source.SegmentCampfire&&!CampfireRoot){throw new System.InvalidOperationException("The "+Source.Id+" campfire is outside its authored container.");}
bool AdoptedNativeCampfire=false;
// For a cloned native Gloom pair, the first source's campfire is adopted as prebuilt after its
// contract validates. That adoption counts as ready in the MapSlot constructor call below.
if(Cloned&&ReferenceEquals(Source,Selected[0])&&GloomVoiceRuntime.NativeGloomPair(Selected)){
NativePeakCampfireContract.ValidatePrebuilt(CampfireRoot,"The cloned native Gloom campfire root");
AdoptedNativeCampfire=true;
}
NativeProgressionBoundaryKind Boundary=PlacementPlan.ProgressionBoundary(Selected,Source,NextPlacementAvailable);
UnityEngine.GameObject WallNext=Source.WallNext?DeterministicObjectIdentity.ResolveHierarchy(Source.WallNext.transform,Container,Parent)?.gameObject:null;
UnityEngine.GameObject WallPrevious=Source.WallPrevious?DeterministicObjectIdentity.ResolveHierarchy(Source.WallPrevious.transform,Container,Parent)?.gameObject:null;
// A resolved registered segment may publish a new typed reconnect
// target. Never inherit the template's authored transform identity;
// custom recipes and legacy native containers still retain their
// previous behavior unless they opt into the public contract.
UnityEngine.Transform ReconnectSpawn=NativeResolution?.Start;
// Native sources reuse an authored reconnect point only when it lies inside the container.
// Otherwise an anchor is built below from the source's Start, or from its first entry port.
if(NativeResolution==null&&Source.ReconnectSpawnPos&&TransformOwnership.Contains(Container,Source.ReconnectSpawnPos)){ReconnectSpawn=DeterministicObjectIdentity.ResolveHierarchy(Source.ReconnectSpawnPos,Container,Parent);}
if(!ReconnectSpawn){
var Start=Source.Start??(Source.EntryPorts.Count>0?Source.EntryPorts[0].Pose:throw new System.InvalidOperationException("The "+Source.Id+" segment has no reconnect pose."));
// The anchor name uses the local slot number. Example: the first slot's anchor is
// JALLETIX_Reconnect_000.
ReconnectSpawn=NativeFixtures.CreatePoseAnchor(Parent,NativeFixtures.Rebase(Parent,Frame.Pose(new UnityEngine.Pose(Source.AuthoredPosition(Start),Source.AuthoredRotation(Start)))),$"JALLETIX_Reconnect_{PlacedSlots:D3}");
CreatedObjects.Add(ReconnectSpawn.gameObject);
}
UnityEngine.Transform[] PlayerSpawnPoints=System.Array.Empty<UnityEngine.Transform>();
UnityEngine.Transform NadirGate=null,NadirPeakRoot=null,NadirAmbienceRoot=null;
Peak.ForceHeroTextTrigger NadirHeroTextTrigger=null;
UnityEngine.Transform DynamicVoidWaterRoot=null;
// Nadir needs its gate under its Peak fixture, and that fixture must lie inside Parent. It also
// needs the created bridge to be the embedded bridge, and it needs exactly one AudioLoop directly
// under Parent and exactly one enabled ForceHeroTextTrigger on the hero title. Every spawn point
// must resolve, and the water needs two distinct objects, a visual and a zone.
if(Source is NadirLayoutSegmentSource NadirSource){
NadirGate=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.Gate??throw new System.InvalidOperationException("PEAK's native Nadir gate binding is unavailable."),Container,Parent);
NadirPeakRoot=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.PeakRoot??throw new System.InvalidOperationException("PEAK's native Nadir Peak binding is unavailable."),Container,Parent);
if(!NadirGate||!NadirPeakRoot||!TransformOwnership.Contains(Parent,NadirPeakRoot)||!NadirGate.IsChildOf(NadirPeakRoot)){throw new System.InvalidOperationException("The placed Nadir gate and Peak fixture ownership is invalid.");}
UnityEngine.Transform EmbeddedPeakBridge=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.BridgeRoot??throw new System.InvalidOperationException("PEAK's native Nadir bridge binding is unavailable."),Container,Parent);
UnityEngine.Transform CreatedPeakBridge=NativeSegmentPorts.CreateNadirBridge(NadirPeakRoot);
if(!EmbeddedPeakBridge||EmbeddedPeakBridge.GetInstanceID()!=CreatedPeakBridge.GetInstanceID()){throw new System.InvalidOperationException("The placed Nadir bridge identity is invalid.");}
NadirAmbienceRoot=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.AmbienceRoot??throw new System.InvalidOperationException("PEAK's native Nadir ambience binding is unavailable."),Container,Parent);
if(!NadirAmbienceRoot||NadirAmbienceRoot.parent!=Parent||NadirAmbienceRoot.GetComponents<AudioLoop>().Length!=1||NadirAmbienceRoot.GetComponentsInChildren<AudioLoop>(true).Length!=1){throw new System.InvalidOperationException("The placed Nadir AudioLoop ownership is invalid.");}
UnityEngine.Transform NadirHeroTextOwner=DeterministicObjectIdentity.ResolveHierarchy((NadirSource.HeroTitle??throw new System.InvalidOperationException("PEAK's native Nadir hero-title binding is unavailable.")).transform,Container,Parent);
Peak.ForceHeroTextTrigger[] NadirHeroTriggers=Parent.GetComponentsInChildren<Peak.ForceHeroTextTrigger>(true);
if(!NadirHeroTextOwner||!TransformOwnership.Contains(Parent,NadirHeroTextOwner)||NadirHeroTriggers.Length!=1||!NadirHeroTriggers[0]||NadirHeroTriggers[0].transform.GetInstanceID()!=NadirHeroTextOwner.GetInstanceID()||NadirHeroTriggers[0].GetType()!=typeof(Peak.ForceHeroTextTrigger)||!NadirHeroTriggers[0].enabled||!NadirHeroTriggers[0].gameObject.activeSelf){throw new System.InvalidOperationException("The placed Nadir hero-title trigger ownership is invalid.");}
NadirHeroTextTrigger=NadirHeroTriggers[0];
PlayerSpawnPoints=new UnityEngine.Transform[NadirSource.SpawnPoints.Count];
for(int SpawnPoint=0;SpawnPoint<PlayerSpawnPoints.Length;SpawnPoint++){PlayerSpawnPoints[SpawnPoint]=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.SpawnPoints[SpawnPoint],Container,Parent)??throw new System.InvalidOperationException("The placed Nadir player formation is incomplete.");}
UnityEngine.Transform WaterVisual=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.VoidWaterVisual??throw new System.InvalidOperationException("PEAK's Void Water surface binding is unavailable."),Container,Parent);
UnityEngine.Transform WaterZone=DeterministicObjectIdentity.ResolveHierarchy(NadirSource.VoidWaterZone??throw new System.InvalidOperationException("PEAK's Void Water zone binding is unavailable."),Container,Parent);
if(!WaterVisual||!WaterZone||WaterVisual==WaterZone){throw new System.InvalidOperationException("The placed Nadir Void Water pair is incomplete.");}
// Both water objects are moved under one new inactive root and keep their world poses, so the slot
// can switch the Void Water on as a unit later. The name uses the global slot number.
UnityEngine.GameObject DynamicVoidWater=new UnityEngine.GameObject($"JALLETIX_VoidWater_{Index+PlacedSlots:D3}");
DynamicVoidWater.transform.SetParent(Parent,false);
WaterVisual.SetParent(DynamicVoidWater.transform,true);
WaterZone.SetParent(DynamicVoidWater.transform,true);
DynamicVoidWater.SetActive(false);
DynamicVoidWaterRoot=DynamicVoidWater.transform;
}
Biome.BiomeType Carrier=LayoutSegmentBehavior.CarrierBiome(Source);
MapHandler.MapSegment Segment=new MapHandler.MapSegment{wallNext=WallNext,wallPrevious=WallPrevious,reconnectSpawnPos=ReconnectSpawn,hasVariant=false,isVariant=false};
Segment._biome=Carrier;
Segment._segmentParent=ParentSegment.gameObject;
Segment._segmentCampfire=CampfireRoot?CampfireRoot.gameObject:null;
// Only the first source of a cloned Gloom pair takes the cloned voice profile. Every other source
// keeps its own day-night profile.
Segment._dayNightProfile=GloomVoiceClone!=null&& ReferenceEquals(Source,Selected[0]) ?GloomVoiceClone.Profile:Source.DayNightProfile;
System.Collections.Generic.IReadOnlyList<BiomeWallBox> SpatialBoxes=Configuration.Biomes.SpatialFor(Source).Boxes;
// Each spatial wall box becomes a collider on BoundaryLayer, placed in the segment's local space.
// It is kept inactive until its collider size and slide-down surface are set, then switched on.
for(int BoundaryIndex=0;BoundaryIndex<SpatialBoxes.Count;BoundaryIndex++){
BiomeWallBox WallBox=SpatialBoxes[BoundaryIndex];
UnityEngine.GameObject RuntimeBorder=new UnityEngine.GameObject($"JALLETIX_Boundary_{BoundaryIndex:D3}");
CreatedObjects.Add(RuntimeBorder);
RuntimeBorder.SetActive(false);
RuntimeBorder.layer=BoundaryLayer;
RuntimeBorder.transform.SetParent(ParentSegment,false);
RuntimeBorder.transform.localPosition=WallBox.Center;
RuntimeBorder.transform.localRotation=WallBox.Rotation;
RuntimeBorder.AddComponent<UnityEngine.BoxCollider>().size=WallBox.Size;
RuntimeBorder.AddComponent<ClimbModifierSurface>().onlySlideDown=true;
RuntimeBorder.SetActive(true);
}
// The segment and its campfire are switched on after their boundaries exist. On the retained path
// their original states are recorded first.
SetPlacedActive(ParentSegment.gameObject,true,Cloned,Originals.Active);
if(CampfireRoot){SetPlacedActive(CampfireRoot.gameObject,true,Cloned,Originals.Active);}
UnityEngine.Transform RetainedNativeVolcanoRoot=null;
System.Nullable<NativeTerrainMapProxy.ExternalSupport> RetainedNativeVolcanoSupport=default;
if(FeatureGeneration.NativeCaldera(Source)){
if(!TransformOwnership.Contains(Container,NativeVolcanoParent)){throw new System.InvalidOperationException("PEAK's native Caldera and Volcano segment roots do not share an authored container.");}
RetainedNativeVolcanoRoot=DeterministicObjectIdentity.ResolveHierarchy(NativeVolcanoParent,Container,Parent);
if(!RetainedNativeVolcanoRoot){throw new System.InvalidOperationException("The placed native Caldera container is missing its authored TheKiln support root.");}
// Clearing deferred output on a cloned volcano root must not disturb the global random sequence,
// so the state is saved around it.
if(Cloned){
var PreviousRandom=UnityEngine.Random.state;
try{NativeFixtures.ClearDeferredFeatureOutput(RetainedNativeVolcanoRoot.gameObject,null);}
finally{UnityEngine.Random.state=PreviousRandom;}
}
if(!NativeExternalSupport.HasValue){throw new System.InvalidOperationException("The placed native Caldera container lost its occurrence-owned campfire surface.");}
RetainedNativeVolcanoSupport=NativeExternalSupport;
}
MapSlot.NadirFacet NadirFacet=Source is NadirLayoutSegmentSource?new MapSlot.NadirFacet.Placed(NadirGate,NadirPeakRoot,NadirAmbienceRoot,NadirHeroTextTrigger,PlayerSpawnPoints,DynamicVoidWaterRoot,NadirScoutsHonor[Index+PlacedSlots]):MapSlot.NadirFacet.Absent.Instance;
// A retained authored terrain or campfire counts only when generated content is not being replaced
// and that object was active in the authored data. A slot without a campfire instead uses the
// source's native campfire-optional rule.
MapSlot CreatedSlot=new MapSlot(Index+PlacedSlots,Source,Segment,NadirFacet,Occurrence,Boundary,RetainedNativeVolcanoRoot,RetainedNativeVolcanoSupport,NativeResolution,AuthoringContract!=null&&(AuthoringContract.Modifiers.HerbalistShop||AuthoringContract.Modifiers.Hospital)?new NativeModifierRuntime(AuthoringContract.Modifiers):null,Frame,Cloned,!Configuration.Layout.ReplaceGenerated&&!Cloned&&ActiveAuthoredTerrain.Contains(ParentSegment.gameObject.GetInstanceID()),CampfireRoot?(AdoptedNativeCampfire||!Configuration.Layout.ReplaceGenerated&&!Cloned&&ActiveAuthoredCampfires.Contains(CampfireRoot.gameObject.GetInstanceID())):FeatureGeneration.NativeCampfireOptional(Source));
Slots[PlacedSlots++]=CreatedSlot;
}
// Entity and hazard zones are bound only for custom placements. Native occurrences get empty
// arrays.
Occurrence.Bind(Slots,NativeResolution!=null?AuthoringContract.BindEntityZones(NativeResolution.Root.Value):System.Array.Empty<EntityZoneBinding>(),NativeResolution!=null?AuthoringContract.BindHazardZones(NativeResolution.Root.Value):System.Array.Empty<HazardZoneBinding>());
MapSlot FinalSlot=Slots[Slots.Length-1];
// Amulets are configured on the final slot: through the authoring contract for custom placements,
// or through the quicksave for native ones.
if(NativeResolution!=null){AuthoringContract.ConfigureAmulets(NativeResolution.Root.Value,Run,FinalSlot);}
else if(Slots[0].Source is NativeOrdinarySegmentSource NativeAmuletSource){Run.Quicksave.EnrollAmuletSource(FinalSlot,NativeAmuletSource.NadirAmulets.PlacedGenerator(Parent),NativeAmuletSource.NadirAmulets.SourceBindings[0]);}
// Supplemental roots count as ready on the retained path. A clone is ready only if it has no
// supplemental roots.
Occurrence.SupplementalReady=!Cloned||Occurrence.SupplementalRoots.Count==0;
if(ExtraPeakAttachment.HasValue){
var Passive=ExtraPeakAttachment.Value;
NativeFixtures.BindBridgeStatue(NativeFixtures.PassivePeakBridgeOwner(Slots),NativeFixtures.PreparePassivePeak(Passive.Source,Passive.AttachmentParent,Parent,Index,Cloned,CreatedObjects),null);
}
if(GloomVoiceClone!=null){
// A cloned Gloom voice manager must cover exactly two slots, and their global indices must match
// the ones the manager recorded.
if(Slots.Length!=2||Slots[0].Index!=GloomVoiceClone.FirstSlot||Slots[1].Index!=GloomVoiceClone.LastSlot){throw new System.InvalidOperationException("The cloned native Gloom/Citadel voice manager must own its paired layout slots.");}
Slots[0].BindGloomVoice(GloomVoiceClone);
Slots[1].BindGloomVoice(GloomVoiceClone);
}
// Configuration is ready only when the supplemental roots are ready and every slot reports
// FeaturesReady.
Occurrence.ConfigurationReady=Occurrence.SupplementalReady;for(int FeatureSlot=0;FeatureSlot<Slots.Length;FeatureSlot++){if(!Slots[FeatureSlot].FeaturesReady){Occurrence.ConfigurationReady=false;break;}}
if(PeakRoot){
// The attachment is bound after its logical slots exist, but prepared
// occurrences remain off-map until the complete clone validates.
MapSlot PeakOwner=Slots[Slots.Length-1];
PeakOwner.AttachPeak(PeakRoot,AttachmentRespawn,PeakSource);
Peak.ScoutStatue BridgeStatue=NativeFixtures.ValidateBridgeStatue(PeakRoot,!RestoreFullPeakPose,true);
// A reused retained Peak must keep its native Photon view, meaning a positive ViewID. A cloned
// statue is not checked here.
if(RestoreFullPeakPose&&BridgeStatue.GetComponent<Photon.Pun.PhotonView>().ViewID<=0){throw new System.InvalidOperationException("The reused Peak Bridge Scout Statue has no native PhotonView identity.");}
NativeFixtures.BindBridgeStatue(PeakOwner,BridgeStatue,RestoreFullPeakPose?Originals:null);
}
// For clones, deferred feature output is cleared under the occurrence's heightmap-generation scope
// for each terrain, campfire and supplemental root that is not ready. All of these calls share one
// ClearedRoots set, and the random state is restored even on failure.
if(Cloned){
var PreviousRandom=UnityEngine.Random.state;
System.Collections.Generic.HashSet<int> ClearedRoots=new System.Collections.Generic.HashSet<int>();
using(OccurrenceHeightmapMeshes.EnterGeneration(Occurrence.Roots)){
try{
for(int Slot=0;Slot<Slots.Length;Slot++){
if(!Slots[Slot].TerrainReady){NativeFixtures.ClearDeferredFeatureOutput(Slots[Slot].Segment.segmentParent,ClearedRoots);}
if(!Slots[Slot].CampfireReady){NativeFixtures.ClearDeferredFeatureOutput(Slots[Slot].Segment.segmentCampfire,ClearedRoots);}
}
foreach(UnityEngine.Transform SupplementalRoot in Occurrence.SupplementalRoots)
{NativeFixtures.ClearDeferredFeatureOutput(SupplementalRoot.gameObject,ClearedRoots);}
}finally{UnityEngine.Random.state=PreviousRandom;}
}
}
// Clones created beyond the initial generation count are switched back off: segment, campfire and
// Peak attachment for every slot.
if(Cloned&&Index>=InitialGenerationSlotCount){
// Exact-pool debug spawns activate generated-but-unpublished
// segments. Keep their already-created occurrence graph unloaded until
// MapRun.Activate replays the declarative clone effects.
for(int OccurrenceSlot=0;OccurrenceSlot<Slots.Length;OccurrenceSlot++){
Slots[OccurrenceSlot].Segment.segmentParent.SetActive(false);
if(Slots[OccurrenceSlot].Segment.segmentCampfire){Slots[OccurrenceSlot].Segment.segmentCampfire.SetActive(false);}
if(Slots[OccurrenceSlot].PeakAttachment){Slots[OccurrenceSlot].PeakAttachment.gameObject.SetActive(false);}
}
}
// Retained placements are switched on immediately, and each slot is validated. Trap warning lines
// are then redrawn for the moved container.
if(!Cloned){
// Sources and their spawners keep the same object identity. The
// segment itself is cloned only for options that genuinely create a
// second Photon lifecycle; this single retained segment owns one.
Run.NativeSpawns.EnrollRetained(Occurrence);
SetPlacedActive(Spawn,true,false,Originals.Active);
foreach(MapSlot Slot in Slots){NativeFixtures.ValidateActivatedCustomClone(Slot);}
RebaseTrapWarningLines(new[]{Parent});
}
return Slots;
}catch{
if(Cloned&&Spawn)
{OccurrenceHeightmapMeshes.ReleaseNow(Spawn.transform);UnityEngine.Object.DestroyImmediate(Spawn);}
throw;
}
}
}
}
