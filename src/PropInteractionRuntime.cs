/*
 * Binds one placed prop, or a native vine or hanging bridge built for it, to a networked
 * interaction state, and shows that state through colliders, visuals, audio and camera shake. The
 * constructor builds the native vine or attaches a driver and kinematic Rigidbody, leaving all
 * supports disabled. Adopt must supply a state before Admit; only after admission does
 * ApplyProjection enable supports, apply breaks and drive warnings. On the authority peer, physics
 * ticks count recent character contacts and send break-phase transitions through Publish. The
 * driver MonoBehaviour forwards Unity frame, physics, collision, enable, disable and destroy
 * callbacks into Tick, Collision, Suspend, Resume and Release.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Photon.Pun;
using UnityEngine;
namespace JALLETIX.Library
{
    internal sealed class PropInteractionRuntime:IDisposable
    {
        /// <summary>
        /// Prepared is the default after construction. Projection, ticks and contact tracking act
        /// only in Admitted. Retired is terminal: Adopt then returns empty hooks and Release
        /// returns early.
        /// </summary>
        private enum Lifetime { Prepared, Admitted, Suspended, Retired }
        /// <summary>
        /// Holds each character's last contact time on the Clock. Entries at least .25 seconds old
        /// are dropped in Tick, so the count reflects who is standing on the prop now.
        /// </summary>
        private readonly Dictionary<Character,double> Contacts=new Dictionary<Character,double>();
        /// <summary>
        /// Reusable scratch list, because the dictionary cannot have entries removed while it is
        /// being enumerated.
        /// </summary>
        private readonly List<Character> ExpiredContacts=new List<Character>();
        private readonly List<CollisionModifier> Modifiers=new List<CollisionModifier>();
        private readonly PropInteractionContract Recipe;
        private readonly Transform Intact,Broken,Pivot;
        private readonly Quaternion RestRotation;
        private readonly Collider[] Supports;
        private readonly ParticleSystem Particles;
        private readonly JalletixVineAuthoring Definition;
        private readonly JalletixPropInteractionDriver Driver;
        private readonly Rigidbody Body;
        /// <summary>
        /// True only when the constructor added the Rigidbody itself, so Release never destroys a
        /// body that already existed.
        /// </summary>
        private readonly bool OwnsBody;
        private readonly Action<PropInteractionState> Publish;
        private readonly Func<bool> IsAuthority,IsReady;
        private readonly Func<double> Clock;
        private readonly GameObject NativeRoot;
        private readonly JungleVine Vine;
        private readonly Material NativeMaterial;
        private readonly MeshRenderer NativeRenderer;
        private readonly PropBridgeResponse Response;
        private readonly AudioSource BreakAudio;
        /// <summary>
        /// Captured before any warning ramp, so Present always adds the ramp to these base values
        /// and never compounds it frame over frame.
        /// </summary>
        private readonly float WarningBaseVolume,WarningBasePitch;
        private PropInteractionState State;
        private Lifetime StateLifetime;
        /// <summary>
        /// FallPresented stops the break fade once it reaches 1. WarningStartPending arms a
        /// one-shot shake. BreakProjected makes the break teardown run once. PendingBreakEffects
        /// keeps a live break's particles and sound until the prop is admitted.
        /// </summary>
        private bool HasState,FallPresented,WarningStartPending,BreakProjected,PendingBreakEffects;
        /// <summary>
        /// Starts at negative infinity, so the climbing-shake test Now-LocalTouch&lt;.2 stays false
        /// until the local character touches a support.
        /// </summary>
        private double LocalTouch=double.NegativeInfinity;
        private GamefeelHandler Feedback;
        private double NextClimbingFeedback;
        internal PropInteractionState Current
        {
            get{if(!HasState) throw new InvalidOperationException("Prop interaction has not adopted an authoritative state.");return State;}
        }
        internal PhotonView NativeView=>Vine?Vine.photonView:null;
        internal bool Owns(JungleVine Source)=>Vine==Source;
        /// <summary>
        /// Counts as owned the driver, break audio and self-added body, plus selected component
        /// types inside the native root's hierarchy, including collision modifiers this runtime
        /// added.
        /// </summary>
        internal bool OwnsRuntimeComponent(Component Component)
        {
            if(Component==Driver||OwnsBody&&Component==Body||Component==BreakAudio)return true;
            if(!NativeRoot||!TransformOwnership.Contains(NativeRoot.transform,Component.transform))return false;
            return Component is Transform||Component is MeshRenderer||Component is MeshFilter||Component is Collider||Component is PhotonTransformView||Component==Vine||Component==NativeView||Component==Driver.Bridge||Component==Driver.WarningAudio||Component is CollisionModifier Modifier&&Modifiers.Contains(Modifier);
        }
        /// <summary>
        /// Matches only the native vine's renderer; it returns that renderer's shared mesh and the
        /// material instance made by the native provider.
        /// </summary>
        internal bool TryNativeRenderer(Renderer Renderer,out Mesh Mesh,out Material Material)
        {
            Mesh=null;Material=null;
            if(Renderer!=NativeRenderer)return false;
            Mesh=NativeRenderer.GetComponent<MeshFilter>().sharedMesh;Material=NativeMaterial;return true;
        }
        /// <summary>
        /// Writes a version tag and a presence flag, since a UnityEngine.Object converts to bool.
        /// Vine and support poses are stored relative to OccurrenceRoot, then box size or capsule
        /// radius and height. Any other collider shape throws.
        /// </summary>
        internal void WriteRealizedOutput(BinaryWriter Writer,Transform OccurrenceRoot)
        {
            Writer.Write("JALLETIX/PropRealized/v1");Writer.Write(Vine);if(!Vine)return;
            ManifestEncoding.WritePose(Writer,new Pose(OccurrenceRoot.InverseTransformPoint(Vine.transform.position),Quaternion.Inverse(OccurrenceRoot.rotation)*Vine.transform.rotation));
            Writer.Write(Supports.Length);
            foreach(Collider Support in Supports)
            {
                ManifestEncoding.WritePose(Writer,new Pose(OccurrenceRoot.InverseTransformPoint(Support.transform.position),Quaternion.Inverse(OccurrenceRoot.rotation)*Support.transform.rotation));
                if(Support is BoxCollider Box)ManifestEncoding.WriteVector(Writer,Box.size);
                else if(Support is CapsuleCollider Capsule){ManifestEncoding.WriteScalar(Writer,Capsule.radius);ManifestEncoding.WriteScalar(Writer,Capsule.height);}
                else throw new InvalidOperationException("Native vine generated an unsupported collider recipe.");
            }
        }
        /// <summary>
        /// Searches parents, inactive ones included, for a driver. The result is true only when
        /// that driver still has an owner whose native root contains Source.
        /// </summary>
        internal static bool OwnsNativeGeometry(Transform Source)
        {
            JalletixPropInteractionDriver Driver=Source.GetComponentInParent<JalletixPropInteractionDriver>(true);
            if(!Driver)return false;
            PropInteractionRuntime Owner=Driver.Owner;
            return Owner!=null&&Owner.NativeRoot&&TransformOwnership.Contains(Owner.NativeRoot.transform,Source);
        }
        /// <summary>
        /// Re-evaluates IsReady on every read, so admission can lapse without any lifetime change.
        /// </summary>
        internal bool Admitted=>StateLifetime==Lifetime.Admitted&&IsReady();
        internal bool Interactible=>Admitted&&!State.IsBroken;
        internal bool RequiresFeedback=>Recipe.HasMotion&&Response.NeedsFeedback;
        internal PropInteractionRuntime(PropInteractionContract Recipe,Transform Root,Transform Intact,Transform Broken,Transform Pivot,Collider[] Supports,ParticleSystem Particles,Transform Start,Transform End,NativeVineRecipes.Recipe Native,Action<PropInteractionState> Publish,Func<bool> IsAuthority,Func<bool> IsReady,Func<double> Clock,IReadOnlyList<TreePlatform> Platforms,Transform ConnectionScope)
        {
            this.Recipe=Recipe;this.Intact=Intact;this.Broken=Broken;this.Pivot=Pivot;this.Supports=Supports;this.Particles=Particles;this.Publish=Publish;this.IsAuthority=IsAuthority;this.IsReady=IsReady;this.Clock=Clock;
            // Native spans and physical pivots need the root's world scale to be exactly one.
            if((Recipe.Vine.HasValue||Recipe.HasMotion&&Recipe.Motion==JalletixPropMotion.PhysicalPivot)&&Root.lossyScale!=Vector3.one)
                throw new InvalidOperationException("Placed native span or Physical Pivot must retain a unit-scaled source frame.");
            if(Recipe.Vine.HasValue)
            {
                if(Native==null)throw new InvalidOperationException("Vine recipe has not resolved its native provider.");
                if(!Root.gameObject.activeInHierarchy)throw new InvalidOperationException("Native vine preparation needs an active owned runtime parent.");
                Definition=Root.GetComponent<JalletixVineAuthoring>();
                if(!Definition)throw new InvalidOperationException("Placed vine lost its authoring definition.");
                // A missing Start or End falls back to Root's position. Sag starts at zero and is
                // filled in by CheckVinePath for later use in ForceBuildVine.
                Vector3 ResolvedStart=Start?Start.position:Root.position,ResolvedEnd=End?End.position:Root.position,Sag=Vector3.zero;
                if(Recipe.Endpoints==JalletixVineEndpoints.Spatial)
                {
                    float Distance=Vector3.Distance(ResolvedStart,ResolvedEnd);
                    // For spatial endpoints, e.g. a minimum of 2 and maximum of 10, a 12-unit span
                    // throws, as do too large a height gap or a failed path check.
                    if(Distance<Recipe.MinimumDistance||Distance>Recipe.MaximumDistance||Mathf.Abs(ResolvedEnd.y-ResolvedStart.y)>Recipe.MaximumHeightDifference||!JungleVine.CheckVinePath(ResolvedStart,ResolvedEnd,-Recipe.Hang,ref Sag,0))
                        throw new InvalidOperationException("Vine endpoints do not admit a clear supported connection.");
                }
                else if(Platforms==null||Platforms.Count<2||!ConnectionScope)throw new InvalidOperationException("Native platform connection needs a prepared owned platform scope.");
                // The root stays inactive while its driver, vine and audio are configured and is
                // activated just before the vine is built.
                NativeRoot=new GameObject("JALLETIX_Vine_"+Recipe.Id);NativeRoot.SetActive(false);
                Driver=NativeRoot.AddComponent<JalletixPropInteractionDriver>();Driver.Owner=this;
                try
                {
                    // The model span length is the distance between ModelStart and ModelEnd. The
                    // material returned here is owned by this runtime and destroyed in Release.
                    Vine=Native.Create(Root,Driver,Recipe.Hang,Recipe.ColliderOffset,Recipe.BoxShape,Recipe.CustomSpan,Vector3.Distance(Recipe.ModelStart,Recipe.ModelEnd),out NativeMaterial);
                    Response=Recipe.BridgeResponse(Native);NativeRenderer=NativeRoot.GetComponentInChildren<MeshRenderer>(true);
                    // Stores the warning source's configured volume and pitch as the base for the
                    // ramp applied in Present.
                    if(Driver.WarningAudio)Driver.WarningAudio.clip=Response.WarningClip;if(Driver.WarningAudio){WarningBaseVolume=Driver.WarningAudio.volume;WarningBasePitch=Driver.WarningAudio.pitch;}
                    Vine.minDist=Recipe.MinimumDistance;Vine.maxDist=Recipe.MaximumDistance;Vine.maxHeightDifference=Recipe.MaximumHeightDifference;
                    // Spatial vines move the root to the start and build with the sag found above.
                    // Platform vines are connected through the given platforms and scope instead.
                    NativeRoot.SetActive(true);if(Recipe.Endpoints==JalletixVineEndpoints.Spatial){NativeRoot.transform.position=ResolvedStart;Vine.ForceBuildVine(ResolvedStart,ResolvedEnd,-Recipe.Hang,Sag);}
                    else NativeVinePlatformConnection.Build(Vine,Platforms,ConnectionScope);
                    // The native build's colliders replace the Supports passed in, so SetSupport
                    // and WriteRealizedOutput act on the generated geometry.
                    this.Supports=Vine.colliderRoot.GetComponentsInChildren<Collider>(true);
                    // Hanging bridges with break or motion get one CollisionModifier per support
                    // with its own effects off, so touches are routed to NativeContact.
                    if(Recipe.Vine==JalletixVineProfile.HangingBridge&&(Recipe.HasBreak||Recipe.HasMotion))
                        foreach(Collider C in this.Supports){CollisionModifier M=C.gameObject.AddComponent<CollisionModifier>();M.applyEffects=false;M.onCollide+=NativeContact;Modifiers.Add(M);}
                    Definition.Binding=this;
                }
                catch{if(NativeMaterial)UnityEngine.Object.DestroyImmediate(NativeMaterial);UnityEngine.Object.DestroyImmediate(NativeRoot);throw;}
            }
            else
            {
                // A physical pivot is driven through the Pivot transform; every other prop
                // attaches to Root.
                Transform Target=Recipe.Motion==JalletixPropMotion.PhysicalPivot&&Recipe.HasMotion?Pivot:Root;
                if(Target.GetComponent<JalletixPropInteractionDriver>())throw new InvalidOperationException("Prop interaction root already has an instance owner.");
                Driver=Target.gameObject.AddComponent<JalletixPropInteractionDriver>();Driver.Owner=this;
                // The body is kinematic without gravity, so only MoveRotation in Tick moves it,
                // and interpolation smooths it between physics steps.
                if(Recipe.HasBreak||Recipe.HasMotion&&Recipe.Motion==JalletixPropMotion.PhysicalPivot)
                {
                    Body=Target.GetComponent<Rigidbody>();OwnsBody=!Body;
                    if(OwnsBody)Body=Target.gameObject.AddComponent<Rigidbody>();
                    Body.isKinematic=true;Body.useGravity=false;Body.interpolation=RigidbodyInterpolation.Interpolate;
                }
                // An unbreakable physical pivot uses every collider under the pivot as its
                // supports.
                if(!Recipe.HasBreak&&Recipe.HasMotion&&Recipe.Motion==JalletixPropMotion.PhysicalPivot)
                    this.Supports=Target.GetComponentsInChildren<Collider>(true);
                // Motion angles are applied on top of this rest rotation.
                if(Pivot)RestRotation=Pivot.localRotation;
            }
            if(Recipe.BreakClip){BreakAudio=Driver.gameObject.AddComponent<AudioSource>();BreakAudio.playOnAwake=false;BreakAudio.spatialBlend=1;BreakAudio.clip=Recipe.BreakClip;}
            // Supports start disabled and are enabled only through ApplyProjection once the prop
            // is admitted and not broken.
            SetSupport(false);
        }
        internal void Admit(GamefeelHandler Feedback=null)
        {
            // Admission needs an adopted state and a ready output. Feedback is required only for
            // motion recipes whose bridge response needs it.
            if(StateLifetime==Lifetime.Retired||!HasState||!IsReady()||RequiresFeedback&&!Feedback)throw new InvalidOperationException("Prop admission requires an adopted state and a ready output owner.");
            this.Feedback=Feedback;StateLifetime=Lifetime.Admitted;
            // Snaps the kinematic body to the current motion angle, so interpolation does not
            // sweep from the rest pose.
            if(Pivot&&Recipe.Motion==JalletixPropMotion.PhysicalPivot)Body.rotation=Pivot.parent.rotation*RestRotation*Quaternion.AngleAxis(Angle(Clock()),Recipe.Axis);
            ApplyProjection();
        }
        /// <summary>
        /// Validates the incoming state against the current one, stores it, projects it, and
        /// returns the break and motion hook names for this change.
        /// </summary>
        internal (string Break,string Motion) Adopt(PropInteractionState Value,bool Replay)
        {
            if(StateLifetime==Lifetime.Retired)return(string.Empty,string.Empty);
            // Breaking is one-way, intent revisions never decrease, and the birth time is fixed
            // once adopted.
            if(HasState&&State.IsBroken&&!Value.IsBroken)throw new InvalidOperationException("A broken prop instance cannot become intact.");
            if(HasState&&Value.IntentRevision<State.IntentRevision)throw new InvalidOperationException($"Prop intent receipt moved backwards from {State.IntentRevision} to {Value.IntentRevision}.");
            if(HasState&&Value.BornAt!=State.BornAt)throw new InvalidOperationException($"Prop birth changed from {State.BornAt:R} to {Value.BornAt:R}.");
            // The motion baseline may stay equal, or may go from none to a value only when the
            // intent revision changes at the same time.
            if(HasState&&!(Nullable.Equals(State.MotionBaseline,Value.MotionBaseline)||(!State.MotionBaseline.HasValue&&Value.MotionBaseline.HasValue&&Value.IntentRevision!=State.IntentRevision)))
                throw new InvalidOperationException($"Prop motion baseline changed.{(State.MotionBaseline.HasValue?$" Expected active time {State.MotionBaseline.Value.ActiveSeconds:R}, phase {State.MotionBaseline.Value.Phase:R};":" Expected no baseline;")}{(Value.MotionBaseline.HasValue?$" received active time {Value.MotionBaseline.Value.ActiveSeconds:R}, phase {Value.MotionBaseline.Value.Phase:R}.":" received no baseline.")}");
            // These are computed before State is replaced, since each compares the old state with
            // the new one.
            bool Broke=HasState&&!State.IsBroken&&Value.IsBroken,WasAdmitted=Admitted,Motion=HasState&&!Value.IsBroken&&State.MotionRunning!=Value.MotionRunning;
            // Only a live transition into Warning for a motion recipe arms the start shake;
            // replays never do.
            WarningStartPending=!Replay&&Recipe.HasMotion&&Value.BreakPhase==PropBreakPhase.Warning&&(!HasState||State.BreakPhase!=PropBreakPhase.Warning);
            State=Value;HasState=true;
            if(Driver.Bridge)Driver.Bridge.holdsPeople=State.Capacity;
            // A replayed break shows the broken visuals without particles or sound. The flag
            // persists until an admitted projection plays the effects.
            PendingBreakEffects|=Broke&&!Replay;ApplyProjection();
            // Hooks are returned only for live adoptions while admitted. For example, a live
            // intact-to-broken change yields (BreakHook, "").
            return Replay||!WasAdmitted?(string.Empty,string.Empty):(Broke?Recipe.BreakHook:string.Empty,Motion?State.MotionRunning?Recipe.StartedHook:Recipe.PausedHook:string.Empty);
        }
        private void ApplyProjection()
        {
            // A state adopted before admission is projected later by Admit or Resume.
            if(!Admitted)return;
            if(State.IsBroken&&!BreakProjected)
            {
                // Break teardown disables supports, forgets contacts, permanently destroys the
                // native collider root and swaps the intact visuals for the broken ones.
                BreakProjected=true;SetSupport(false);Contacts.Clear();
                if(Vine&&Vine.colliderRoot)UnityEngine.Object.DestroyImmediate(Vine.colliderRoot.gameObject);
                if(Intact)Intact.gameObject.SetActive(false);
                if(Broken)Broken.gameObject.SetActive(true);
                if(PendingBreakEffects)
                {
                    PendingBreakEffects=false;
                    if(Particles)Particles.Play(true);
                    if(BreakAudio)BreakAudio.Play();
                }
            }
            else SetSupport(Interactible);
            ApplyWarning();
            Present();
        }
        /// <summary>
        /// Sends the fallen state through Publish with the current time and leaves State unchanged
        /// here.
        /// </summary>
        internal void RequestBreak(){if(Admitted&&IsAuthority()&&Recipe.HasBreak&&State.BreakEnabled&&!State.IsBroken)Publish(State.WithBreak(PropBreakPhase.Fallen,Clock()));}
        internal void Tick(bool Physics)
        {
            if(!Admitted)return;
            double Now=Clock();
            // The rest rotation plus the motion angle is expressed in world space through the
            // pivot's parent before moving the kinematic body.
            if(Physics&&Pivot&&Recipe.Motion==JalletixPropMotion.PhysicalPivot&&!State.IsBroken)
            {
                Quaternion Angle=RestRotation*Quaternion.AngleAxis(this.Angle(Now),Recipe.Axis);
                Body.MoveRotation(Pivot.parent.rotation*Angle);
            }
            if(Physics&&IsAuthority()&&!State.IsBroken)
            {
                // Contacts are counted only for hanging bridges with break or motion, or for props
                // that break under support load.
                if(Recipe.Vine==JalletixVineProfile.HangingBridge&&(Recipe.HasBreak||Recipe.HasMotion)||Recipe.HasBreak&&Recipe.Trigger==JalletixPropBreakTrigger.SupportLoad)
                {
                    ExpiredContacts.Clear();int Contacts=0;
                    foreach(KeyValuePair<Character,double> Contact in this.Contacts)
                    {
                        // A touch at 10.0 still counts at Now 10.2 but expires at 10.25. Destroyed
                        // characters are removed as well.
                        if(!Contact.Key||Now-Contact.Value>=.25)ExpiredContacts.Add(Contact.Key);
                        else Contacts++;
                    }
                    foreach(Character Expired in ExpiredContacts)this.Contacts.Remove(Expired);
                    if(Driver.Bridge)Driver.Bridge.peopleOnBridge=Contacts;
                    // With capacity 2 and 3 contacts, a non-vine prop with zero delay falls at
                    // once; otherwise the prop enters OverloadDelay starting at Now.
                    if(State.BreakPhase==PropBreakPhase.Intact&&Contacts>State.Capacity&&(State.BreakEnabled&&Recipe.HasBreak||Recipe.HasMotion&&Recipe.Motion==JalletixPropMotion.NativeBridgeResponse))Publish(State.WithBreak(!Recipe.Vine.HasValue&&State.BreakDelaySeconds==0?PropBreakPhase.Fallen:PropBreakPhase.OverloadDelay,Now));
                    else if(State.BreakPhase==PropBreakPhase.OverloadDelay&&!Recipe.Vine.HasValue&&Contacts<=State.Capacity)Publish(State.WithBreak(PropBreakPhase.Intact,Now));
                    else if(State.BreakPhase==PropBreakPhase.OverloadDelay&&Now-State.BreakOrigin>=State.BreakDelaySeconds)Publish(State.WithBreak(Recipe.Vine.HasValue?PropBreakPhase.Warning:PropBreakPhase.Fallen,Now));
                    else if(State.BreakPhase==PropBreakPhase.Warning&&Now-State.BreakOrigin>=Response.WarningSeconds)Publish(State.WithBreak(Recipe.HasBreak&&State.BreakEnabled?PropBreakPhase.Fallen:PropBreakPhase.Intact,Now));
                }
            }
            // Per-frame presentation runs only while something animates: motion, an unfinished
            // fall fade, or a warning.
            if(!Physics&&(State.MotionRunning||State.IsBroken&&!FallPresented||State.BreakPhase==PropBreakPhase.Warning))Present();
        }
        internal void Collision(Collision Collision)
        {
            if(!Admitted||!IsAuthority()||State.IsBroken)return;
            // Comparing squared values avoids a square root. An ImpactSpeed of 4 needs a relative
            // sqrMagnitude of at least 16.
            if(Recipe.HasBreak&&State.BreakEnabled&&Recipe.Trigger==JalletixPropBreakTrigger.Impact&&Collision.relativeVelocity.sqrMagnitude>=Recipe.ImpactSpeed*Recipe.ImpactSpeed){RequestBreak();return;}
            // Other collisions only record support-load contacts, keyed by the Character found
            // above the hit collider.
            if(!Recipe.HasBreak||Recipe.Trigger!=JalletixPropBreakTrigger.SupportLoad)return;
            Character Character=Collision.collider.GetComponentInParent<Character>();
            if(Character)Contacts[Character]=Clock();
        }
        private void NativeContact(Character Character,CollisionModifier Modifier,Collision Collision,Bodypart Bodypart)
        {
            if(!Admitted||State.IsBroken||!Character)return;
            // The local touch time is kept on every peer for climbing shake, but contacts are
            // recorded only on the authority.
            double Now=Clock();if(Character.IsLocal)LocalTouch=Now;
            if(IsAuthority())Contacts[Character]=Now;
        }
        /// <summary>
        /// A running motion advances from its stored phase, e.g. phase .25, origin 10, period 4 and
        /// Now 12 give .75. A paused motion holds its phase.
        /// </summary>
        private float Phase(double Now)=>State.MotionRunning?PropInteractionState.NormalizePhase(State.MotionPhase+(Now-State.MotionOrigin)/Recipe.Period):State.MotionPhase;
        /// <summary>
        /// Phase .25 gives Center+Amplitude, and phase .75 gives Center-Amplitude.
        /// </summary>
        private float Angle(double Now)=>Recipe.Center+Recipe.Amplitude*Mathf.Sin(Mathf.PI*2*Phase(Now));
        private void Present()
        {
            if(!HasState||StateLifetime==Lifetime.Retired)return;
            double Now=Clock();
            // FaceOrbit writes the pivot's local rotation directly each frame, while PhysicalPivot
            // moves the body in the physics tick.
            if(Pivot&&Recipe.Motion==JalletixPropMotion.FaceOrbit&&!State.IsBroken)Pivot.localRotation=RestRotation*Quaternion.AngleAxis(Angle(Now),Recipe.Axis);
            if(NativeMaterial&&State.IsBroken&&!FallPresented)
            {
                // The break fade rises .7 per second, reaching .7 after one second and 1 after
                // about 1.43 seconds, when FallPresented stops further updates.
                float Amount=Mathf.Clamp01((float)(Now-State.BreakOrigin)*.7f);
                NativeMaterial.SetFloat("_BreakAmount",Amount);FallPresented=Amount==1;
            }
            // Shakes the local camera while the warning lasts, if the local character touched
            // within .2 seconds, at most once per ClimbingInterval.
            if(Admitted&&Recipe.HasMotion&&State.BreakPhase==PropBreakPhase.Warning&&Now-LocalTouch<.2&&Now>=NextClimbingFeedback&&Response.ClimbingAmount>0)
            {
                Feedback.AddPerlinShake(Response.ClimbingAmount,.2f,15);NextClimbingFeedback=Now+Response.ClimbingInterval;
            }
            if(Admitted&&State.BreakPhase==PropBreakPhase.Warning&&Driver.WarningAudio)
            {
                // Volume and pitch rise .1 per second above their bases. A base volume of .5
                // reaches .8 after three seconds and is clamped to 1.
                float Amount=(float)(Now-State.BreakOrigin)*.1f;
                Driver.WarningAudio.volume=Mathf.Clamp01(WarningBaseVolume+Amount);Driver.WarningAudio.pitch=Mathf.Clamp(WarningBasePitch+Amount,-3,3);
            }
        }
        private void ApplyWarning()
        {
            // Only native vines carry the material, so warnings do nothing for other props.
            if(!NativeMaterial)return;
            bool Warning=State.BreakPhase==PropBreakPhase.Warning&&Admitted;
            NativeMaterial.SetFloat("_JitterAmount",Warning&&Recipe.HasMotion?1:0);
            if(Driver.WarningAudio)
            {
                // The warning audio starts while the warning holds and stops when it ends or the
                // prop is no longer admitted.
                if(Warning&&Driver.WarningAudio.clip&&!Driver.WarningAudio.isPlaying)Driver.WarningAudio.Play();
                else if(!Warning&&Driver.WarningAudio.isPlaying)Driver.WarningAudio.Stop();
            }
            // One-shot shake on entering Warning, only for a local character within StartDistance
            // of the driver.
            if(Warning&&WarningStartPending)
            {
                WarningStartPending=false;Character Local=Character.localCharacter;
                if(Local&&Local.IsLocal&&Response.StartAmount>0&&Vector3.Distance(Local.Center,Driver.transform.position)<Response.StartDistance)
                    Feedback.AddPerlinShake(Response.StartAmount,.2f,15);
            }
        }
        /// <summary>
        /// Null checks are needed because broken native colliders have been destroyed.
        /// </summary>
        private void SetSupport(bool Enabled){foreach(Collider C in Supports)if(C)C.enabled=Enabled;}
        /// <summary>
        /// Acts only from Admitted. It disables supports, drops contacts, stops warning output and
        /// turns off the body's collision detection.
        /// </summary>
        internal void Suspend()
        {
            if(StateLifetime!=Lifetime.Admitted)return;
            StateLifetime=Lifetime.Suspended;SetSupport(false);Contacts.Clear();ApplyWarning();
            if(Body)Body.detectCollisions=false;
        }
        /// <summary>
        /// Acts only from Suspended with a ready output, then re-projects whatever state was
        /// adopted meanwhile.
        /// </summary>
        internal void Resume()
        {
            if(StateLifetime!=Lifetime.Suspended||!IsReady())return;
            StateLifetime=Lifetime.Admitted;if(Body)Body.detectCollisions=true;ApplyProjection();
        }
        /// <summary>
        /// Dispose tears down immediately; Destroyed comes from the driver's OnDestroy while its
        /// object is already being destroyed.
        /// </summary>
        public void Dispose()=>Release(false);internal void Destroyed()=>Release(true);
        private void Release(bool RootDestroying)
        {
            if(StateLifetime==Lifetime.Retired)return;
            StateLifetime=Lifetime.Retired;SetSupport(false);Contacts.Clear();
            foreach(CollisionModifier Modifier in Modifiers)if(Modifier)Modifier.onCollide-=NativeContact;
            // Clearing Owner turns later driver callbacks into no-ops.
            Driver.Owner=null;
            // Native roots are retired and then destroyed immediately, or deferred when
            // destruction is already under way.
            if(!RootDestroying&&NativeRoot){NativeFogRenderRuntime.RetireRoot(NativeRoot);UnityEngine.Object.DestroyImmediate(NativeRoot);}
            else if(RootDestroying&&NativeRoot){NativeFogRenderRuntime.RetireRoot(NativeRoot);UnityEngine.Object.Destroy(NativeRoot);}
            else if(!RootDestroying)
            {
                // Disposal removes only the components this runtime added; a Rigidbody is
                // destroyed only if it was added here.
                if(BreakAudio)UnityEngine.Object.DestroyImmediate(BreakAudio);
                if(OwnsBody&&Body)UnityEngine.Object.DestroyImmediate(Body);
                if(Driver)UnityEngine.Object.DestroyImmediate(Driver);
            }
            else if(!NativeRoot)
            {
                // During destruction, cleanup is deferred and the driver is skipped because it is
                // already being destroyed.
                if(BreakAudio)UnityEngine.Object.Destroy(BreakAudio);
                if(OwnsBody&&Body)UnityEngine.Object.Destroy(Body);
            }
            // The native material instance is destroyed on every release path.
            if(NativeMaterial)UnityEngine.Object.DestroyImmediate(NativeMaterial);
        }
    }
    /// <summary>
    /// Forwards Unity callbacks to Owner; each does nothing once Owner is null.
    /// </summary>
    internal sealed class JalletixPropInteractionDriver:MonoBehaviour
    {
        internal PropInteractionRuntime Owner;
        /// <summary>
        /// When present, Bridge receives capacity and live contact counts, and WarningAudio plays
        /// during the Warning phase.
        /// </summary>
        internal BreakableBridge Bridge;internal AudioSource WarningAudio;
        /// <summary>
        /// Frame updates run presentation only; FixedUpdate runs the physics and authority logic.
        /// </summary>
        private void Update()=>Owner?.Tick(false);
        private void FixedUpdate()=>Owner?.Tick(true);
        private void OnCollisionEnter(Collision Collision)=>Owner?.Collision(Collision);
        private void OnCollisionStay(Collision Collision)=>Owner?.Collision(Collision);
        private void OnDisable()=>Owner?.Suspend();
        private void OnEnable()=>Owner?.Resume();
        private void OnDestroy()=>Owner?.Destroyed();
    }
}
