/*
 * Holds authoring data and validation rules for props. A serializable transition stores a cover
 * delay. A coverage struct eases a 0..1 value toward a boolean target, taking time in proportion
 * to the distance left; it is driven by SetTarget or Adopt and then repeated Tick calls with the
 * caller's clock. A static contract checks breakable, swinging and vine components that share one
 * owner transform and returns the first failing message, or null. The checks run in a fixed order,
 * so an earlier failure hides later ones, and the vine path skips the pivot and intact-model
 * checks.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    /// <summary>
    /// Wraps one delay for the Inspector; the Min attribute clamps the field at zero only in the
    /// Inspector, and the internal constructor stores whatever value it is given.
    /// </summary>
    [Serializable]
    public struct JalletixPresentationTransition
    {
        [SerializeField][InspectorName("Cover Delay (seconds)")][Min(0f)]float SecondsValue;

        internal JalletixPresentationTransition(float CoverDelaySeconds)
        {
            SecondsValue=CoverDelaySeconds;
        }

        public float CoverDelaySeconds=>SecondsValue;
    }

    /// <summary>
    /// Coverage moves from StartCoverage toward 1 when Target is true, or toward 0 when it is
    /// false, and Active stays true until a Tick reaches that end; Now values and CoverDelaySeconds
    /// share one time unit, and the delay is the time for a full 0-to-1 sweep.
    /// </summary>
    internal struct JalletixPresentationCoverage
    {
        internal bool Target{get;private set;}
        internal float Coverage{get;private set;}
        internal float StartCoverage{get;private set;}
        internal double StartClock{get;private set;}
        internal float CoverDelaySeconds{get;private set;}
        internal bool Active{get;private set;}

        /// <summary>
        /// Returns false and leaves the transition untouched when the target is unchanged;
        /// otherwise it first ticks to Now so a reversal starts from the coverage actually reached,
        /// e.g. turning the target off halfway through a 0-to-1 rise restarts a fall from 0.5 at
        /// Now.
        /// </summary>
        internal bool SetTarget(bool Target,double Now,float CoverDelaySeconds)
        {
            if(this.Target==Target)return false;
            Tick(Now);Adopt(Target,Coverage,Now,CoverDelaySeconds,Now);return true;
        }
        /// <summary>
        /// Restarts from an explicit start point and clock, then ticks to Now, so a StartClock in
        /// the past resumes mid-transition; Active is false when the start already equals the end,
        /// which makes later Ticks no-ops.
        /// </summary>
        internal void Adopt(bool Target,float StartCoverage,double StartClock,float CoverDelaySeconds,double Now)
        {
            this.Target=Target;this.StartCoverage=StartCoverage;this.StartClock=StartClock;this.CoverDelaySeconds=CoverDelaySeconds;
            Coverage=StartCoverage;Active=StartCoverage!=(Target?1f:0f);Tick(Now);
        }
        internal bool Tick(double Now)
        {
            if(!Active)return false;
            // The duration scales with the distance left to cover: with a delay of 2 and
            // StartCoverage 0.25 rising to 1, Seconds is 2*0.75=1.5.
            float End=Target?1f:0f;float Seconds=CoverDelaySeconds*Math.Abs(End-StartCoverage);
            // A zero duration jumps straight to the end; otherwise elapsed time is clamped to
            // 0..1, so a Now earlier than StartClock holds the start value.
            double T=Seconds==0f?1d:Math.Max(0d,Math.Min(1d,(Now-StartClock)/Seconds));
            // Smoothstep easing 3T²-2T³: at T=0.5 the factor is 0.5, giving 0.25+0.75*0.5=0.625 in
            // the example above; at T=1 the end value is assigned exactly instead of computed.
            Coverage=T==1d?End:StartCoverage+(End-StartCoverage)*(float)(T*T*(3d-2d*T));
            // Returns true on every call that found the transition active, including the call that
            // finishes it.
            if(T==1d)Active=false;return true;
        }
        /// <summary>
        /// Snaps to the target's end value with no easing and clears the stored start, clock and
        /// delay.
        /// </summary>
        internal void Complete(bool Target)
        {this.Target=Target;Coverage=StartCoverage=Target?1f:0f;StartClock=0d;CoverDelaySeconds=0f;Active=false;}
    }

    /// <summary>Rigid-body prop interaction and native vine contract.</summary>
    internal static class JalletixPropInteractionValueContract
    {
        /// <summary>
        /// Returns null when every applicable rule passes, otherwise the first failing message;
        /// Break, Motion and Vine may each be null, but Owner and at least one of them must be
        /// present.
        /// </summary>
        public static string Failure(UnityEngine.Transform Owner,JalletixBreakablePropAuthoring Break,JalletixSwingingPropAuthoring Motion,JalletixVineAuthoring Vine)
        {
            if(!Owner||!Break&&!Motion&&!Vine)return "Prop interaction definition is missing.";
            // Each supplied component must sit on Owner itself, be enabled and carry an ID that
            // IsLocalId accepts.
            if(Break&&(Break.transform!=Owner||!Break.enabled||!JalletixAuthoringValueContract.IsLocalId(Break.Id))
                ||Motion&&(Motion.transform!=Owner||!Motion.enabled||!JalletixAuthoringValueContract.IsLocalId(Motion.Id))
                ||Vine&&(Vine.transform!=Owner||!Vine.enabled||!JalletixAuthoringValueContract.IsLocalId(Vine.Id)))
                return "Prop interaction components need enabled co-located definitions with stable IDs.";
            // The true argument includes inactive children, so a disabled Animator anywhere below
            // Owner still fails.
            if(Owner.GetComponentInChildren<Animator>(true)||Owner.GetComponentInChildren<Animation>(true)||Owner.GetComponentInChildren<SkinnedMeshRenderer>(true))
                return "Prop interactions support rigid geometry without another animation owner.";
            // Hook names are optional: an empty string skips validation.
            if(Break&&Break.EmitHook.Length!=0&&!JalletixAuthoringValueContract.IsHook(Break.EmitHook))
                return "Prop observations must use valid scoped hook names.";
            if(Motion&&(Motion.StartedHook.Length!=0&&!JalletixAuthoringValueContract.IsHook(Motion.StartedHook)||Motion.PausedHook.Length!=0&&!JalletixAuthoringValueContract.IsHook(Motion.PausedHook)))
                return "Prop observations must use valid scoped hook names.";
            if(Vine||Motion&&Motion.Profile==JalletixPropMotion.PhysicalPivot)
            {
                // Uses the lossy scale, so a scaled ancestor fails even when Owner's own local
                // scale is one.
                if(Owner.lossyScale!=UnityEngine.Vector3.one)return "Native spans and Physical Pivot require a unit-scaled source frame.";
            }
            if(Vine||Motion&&Motion.Profile==JalletixPropMotion.PhysicalPivot)
            {
                if(Owner.parent)
                {
                    // Guard the enclosing source, not Owner itself.
                    Transform Enclosing=Owner.parent;
                    // GetComponentInParent examines Enclosing itself and then its ancestors.
                    if(Enclosing.GetComponentInParent<Rigidbody>()||Enclosing.GetComponentInParent<Animator>()||Enclosing.GetComponentInParent<Animation>())
                        return "Native spans and Physical Pivot cannot inherit a moving physics or animation parent.";
                }
            }
            if(Vine)
            {
                // Only two profile values and two appearance values are accepted; any other enum
                // value fails here.
                if(Vine.Profile!=JalletixVineProfile.RidgeTraverse&&Vine.Profile!=JalletixVineProfile.HangingBridge
                    ||Vine.Appearance!=JalletixVineAppearance.AutomaticRope&&Vine.Appearance!=JalletixVineAppearance.CustomSpan)
                    return "Vine profile or appearance is unsupported.";
                if(Vine.Endpoints!=JalletixVineEndpoints.OwnedAnchors&&Vine.Endpoints!=JalletixVineEndpoints.NativePlatformConnection)
                    return "Vine endpoint policy is unsupported.";
                // Anchors are required only under OwnedAnchors; they must be owned descendants
                // that differ from each other and from Owner.
                if(Vine.Endpoints==JalletixVineEndpoints.OwnedAnchors&&(!Owned(Owner,Vine.StartAnchor)||!Owned(Owner,Vine.EndAnchor)
                    ||Vine.StartAnchor==Vine.EndAnchor||Vine.StartAnchor==Owner||Vine.EndAnchor==Owner))
                    return "Vine endpoints must be distinct owned child anchors.";
                // Only the anchor clauses are gated by OwnedAnchors, while the distance, height,
                // hang, offset and box checks apply to every vine; Minimum may equal Maximum, and
                // a zero height difference or hang passes.
                if(Vine.Endpoints==JalletixVineEndpoints.OwnedAnchors&&(!Finite(Vine.StartAnchor.localPosition)||!Finite(Vine.EndAnchor.localPosition)
                    ||Vine.StartAnchor.position==Vine.EndAnchor.position)||!Positive(Vine.MinimumDistance)||!Positive(Vine.MaximumDistance)
                    ||Vine.MinimumDistance>Vine.MaximumDistance||!Nonnegative(Vine.MaximumHeightDifference)||!Nonnegative(Vine.HangAmount)
                    ||!Finite(Vine.ColliderOffset)||!Positive(Vine.BoxShape.x)||!Positive(Vine.BoxShape.y))
                    return "Vine endpoints and span settings must be finite, with valid positive distance and box dimensions.";
                // Any collider or rigidbody under Owner, active or not, fails the vine.
                if(Owner.GetComponentInChildren<Collider>(true)||Owner.GetComponentInChildren<Rigidbody>(true))
                    return "Vine definitions cannot contain authored collision or rigidbodies.";
                // The cross-product test rejects an up direction parallel to the span, e.g. a
                // ModelUp equal to ModelEnd-ModelStart gives a zero cross product.
                if(Vine.Appearance==JalletixVineAppearance.CustomSpan&&(!Vine.SpanMesh||!Vine.SpanMesh.isReadable
                    ||!Finite(Vine.ModelStart)||!Finite(Vine.ModelEnd)||!Finite(Vine.ModelUp)||Vine.ModelStart==Vine.ModelEnd
                    ||UnityEngine.Vector3.Cross(Vine.ModelEnd-Vine.ModelStart,Vine.ModelUp).sqrMagnitude<1E-6f))
                    return "Custom vine needs a readable mesh and a nonzero rest span with an independent up direction.";
                // Custom spans are accepted only at span version 1.
                if(Vine.Appearance==JalletixVineAppearance.CustomSpan&&Vine.BundleSpanVersion!=1)
                    return "Custom vine span is not compiled for this recipe. Rebuild the bundle with Creator.";
                // A RidgeTraverse vine cannot be combined with a breakable or motion component.
                if(Vine.Profile==JalletixVineProfile.RidgeTraverse&&(Break||Motion))
                    return "Breakable and native response profiles require a Hanging Bridge, not a climbing Vine.";
                // On a vine, the motion component may only select bridge response; pivot profiles
                // are rejected.
                if(Motion&&Motion.Profile!=JalletixPropMotion.NativeBridgeResponse)
                    return "Native spans cannot use pivot motion.";
                if(Motion&&(Motion.StartedHook.Length!=0||Motion.PausedHook.Length!=0))
                    return "Native Bridge Response does not expose pivot start or pause hooks.";
                if(Motion&&Motion.BridgeResponse!=JalletixBridgeResponseProfile.NinjaGame2&&Motion.BridgeResponse!=JalletixBridgeResponseProfile.Custom)
                    return "Native Bridge Response settings profile is unsupported.";
                // Custom response values are checked only under the Custom profile; NinjaGame2
                // skips them.
                if(Motion&&Motion.BridgeResponse==JalletixBridgeResponseProfile.Custom&&(
                    !Positive(Motion.WarningSeconds)||!Nonnegative(Motion.StartShakeDistance)||!Nonnegative(Motion.StartShakeAmount)
                    ||!Nonnegative(Motion.ClimbingShakeAmount)||!Positive(Motion.ClimbingShakeInterval)
                    ||JalletixAuthoringValueContract.DestroyedReference(Motion.WarningClip)))
                    return "Custom bridge response needs finite warning, distance and feedback settings.";
            }
            // Pivot rules apply only without a vine; a vine that has motion was fully checked
            // above.
            if(Motion&&!Vine)
            {
                if(Motion.Profile!=JalletixPropMotion.VisualPivot&&Motion.Profile!=JalletixPropMotion.PhysicalPivot
                    ||!Owned(Owner,Motion.MotionRoot)||Motion.MotionRoot==Owner)
                    return "Pivot motion needs an owned moving child and a supported pivot profile.";
                // Phase must lie within 0..1 inclusive and AmplitudeDegrees may be zero; an axis
                // whose squared length is under 1e-6 counts as zero.
                if(!Finite(Motion.Axis)
                    ||Motion.Axis.sqrMagnitude<1E-6f||!Finite(Motion.CenterDegrees)||!Nonnegative(Motion.AmplitudeDegrees)
                    ||!Positive(Motion.PeriodSeconds)||!Finite(Motion.InitialPhase)||Motion.InitialPhase<0f||Motion.InitialPhase>1f)
                    return "Pivot settings need finite angles, a nonzero axis, a positive period and phase between zero and one.";
                Rigidbody[] Bodies=Owner.GetComponentsInChildren<Rigidbody>(true);
                // Every rigidbody under Owner, inactive ones included, must be on the motion root,
                // kinematic and gravity-free; having none also passes.
                foreach(Rigidbody Body in Bodies)if(Body.transform!=Motion.MotionRoot||!Body.isKinematic||Body.useGravity)
                    return "Pivot motion admits one nongravitating kinematic body on the motion root.";
                Collider[] Supports=Owner.GetComponentsInChildren<Collider>(true);
                if(Motion.Profile==JalletixPropMotion.PhysicalPivot&&Supports.Length==0)return "Physical Pivot needs matching moving support collision.";
                foreach(Collider Support in Supports)
                {
                    // A Visual Pivot fails if any collider lies under the motion root, whatever
                    // its type or state.
                    if(Motion.Profile==JalletixPropMotion.VisualPivot&&Owned(Motion.MotionRoot,Support.transform))
                        return "Visual Pivot cannot move gameplay collision.";
                    if(Motion.Profile==JalletixPropMotion.PhysicalPivot)
                    {
                        // For a Physical Pivot, every collider under Owner must pass, not just
                        // those under the motion root: it must be under the root, solid, enabled,
                        // discoverable on activation, and either a primitive or a convex mesh
                        // collider with a mesh; anything else falls through to the failure below.
                        if(Owned(Motion.MotionRoot,Support.transform)&&!Support.isTrigger&&Support.enabled
                            &&TransformOwnership.DiscoverableWhenActivated(Owner,Support.transform))
                            if(Support is BoxCollider||Support is SphereCollider||Support is CapsuleCollider||Support is MeshCollider
                                &&((Support as MeshCollider)==null||((Support as MeshCollider).convex&&(Support as MeshCollider).sharedMesh)))
                                continue;
                        return "Physical Pivot needs owned solid primitive or convex compound collision.";
                    }
                }
            }
            // With no breakable component, reaching here means every earlier rule passed.
            if(!Break)return null;
            // With a vine, NativeMaximumPeople must be at least 2 and capacity must stay below it,
            // e.g. a maximum of 4 allows capacities 1 to 3.
            if(Break.Capacity<=0||Break.BridgeCapacity!=JalletixBridgeCapacity.SourceContract&&Break.BridgeCapacity!=JalletixBridgeCapacity.Fixed
                ||Vine&&(Break.NativeMaximumPeople<2||Break.Capacity>=Break.NativeMaximumPeople))
                return "Prop capacity must be positive and below the native exclusive capacity limit.";
            // A breakable vine skips the intact model, trigger and support checks and validates
            // only the optional presentation.
            if(Vine)return OptionalFailure(Owner,Break);
            if(!Break.IntactModel||Break.IntactModel.transform==Owner||!Owned(Owner,Break.IntactModel.transform)
                ||!TransformOwnership.DiscoverableWhenActivated(Owner,Break.IntactModel.transform)||Break.SupportColliders==null||Break.SupportColliders.Length==0)
                return "Breakable Prop needs an owned intact model and explicit support colliders.";
            // Manual needs no extra value, and SupportLoad accepts an overload duration of zero.
            if(Break.Trigger!=JalletixPropBreakTrigger.Impact&&Break.Trigger!=JalletixPropBreakTrigger.SupportLoad&&Break.Trigger!=JalletixPropBreakTrigger.Manual
                ||(Break.Trigger==JalletixPropBreakTrigger.Impact&&!Positive(Break.ImpactSpeed))
                ||(Break.Trigger==JalletixPropBreakTrigger.SupportLoad&&!Nonnegative(Break.OverloadSeconds)))
                return "Break trigger needs a supported profile and valid speed or overload duration.";
            // Seen.Add returns false for a repeated entry, so a collider listed twice fails; a
            // mesh collider needs a mesh and must be convex only under a Physical Pivot.
            var Seen=new System.Collections.Generic.HashSet<Collider>();foreach(Collider Support in Break.SupportColliders)
                if(Support&&Support.enabled&&!Support.isTrigger&&Owned(Owner,Support.transform)&&Seen.Add(Support)
                    &&TransformOwnership.DiscoverableWhenActivated(Owner,Support.transform)
                    &&(Support is BoxCollider||Support is SphereCollider||Support is CapsuleCollider||Support is MeshCollider
                    &&((Support as MeshCollider)==null||(Support as MeshCollider).sharedMesh&&(!Motion||Motion.Profile!=JalletixPropMotion.PhysicalPivot||(Support as MeshCollider).convex))))
                    continue;
                else return "Breakable support must contain unique enabled owned solid colliders, convex when moving.";
            // Every collider under Owner, inactive ones included, must be one of the declared
            // supports.
            foreach(Collider Collision in Owner.GetComponentsInChildren<Collider>(true))if(!Seen.Contains(Collision))
                return "Breakable Prop cannot retain undeclared intact collision.";
            // The allowed body location is the motion root under a Physical Pivot and Owner
            // otherwise.
            foreach(Rigidbody Body in Owner.GetComponentsInChildren<Rigidbody>(true))if(Body.transform!=(Motion&&Motion.Profile==JalletixPropMotion.PhysicalPivot?Motion.MotionRoot:Owner)||!Body.isKinematic||Body.useGravity)
                return "Breakable Prop admits one nongravitating kinematic collision body.";
            return OptionalFailure(Owner,Break);
        }
        /// <summary>
        /// Checks only the optional presentation references: null fields pass, and references that
        /// DestroyedReference flags fail.
        /// </summary>
        private static string OptionalFailure(UnityEngine.Transform Owner,JalletixBreakablePropAuthoring Break)
        {
            if(JalletixAuthoringValueContract.DestroyedReference(Break.BrokenModel)||JalletixAuthoringValueContract.DestroyedReference(Break.BreakParticles)
                ||JalletixAuthoringValueContract.DestroyedReference(Break.BreakClip))
                return "Break presentation contains a destroyed asset.";
            // The broken model must be owned, differ from and not overlap the intact model, start
            // inactive, and have no collider or rigidbody below it.
            if(Break.BrokenModel&&(!Owned(Owner,Break.BrokenModel.transform)||Break.BrokenModel==Break.IntactModel||Break.BrokenModel.activeSelf
                ||Break.IntactModel&&TransformOwnership.Overlaps(Break.IntactModel.transform,Break.BrokenModel.transform)
                ||Break.BrokenModel.GetComponentInChildren<Collider>(true)||Break.BrokenModel.GetComponentInChildren<Rigidbody>(true)))
                return "Broken Model must be a separate inactive owned collision-free presentation.";
            // Particles must be owned, lie outside the intact model, not loop, not play on awake,
            // and carry no collider.
            if(Break.BreakParticles&&(!Owned(Owner,Break.BreakParticles.transform)||Break.IntactModel&&TransformOwnership.Contains(Break.IntactModel.transform,Break.BreakParticles.transform)
                ||Break.BreakParticles.main.loop||Break.BreakParticles.main.playOnAwake||Break.BreakParticles.GetComponentInChildren<Collider>(true)))
                return "Break particles must be owned, collision-free, nonlooping and stopped at creation.";
            return null;
        }
        /// <summary>
        /// A null value is never owned, so a missing reference fails wherever Owned is required.
        /// </summary>
        private static bool Owned(UnityEngine.Transform Owner,UnityEngine.Transform Value)=>Value&&TransformOwnership.Contains(Owner,Value);
        private static bool Finite(float Value)=>JalletixAuthoringValueContract.CanEncode(Value);
        private static bool Finite(UnityEngine.Vector3 Value)=>Finite(Value.x)&&Finite(Value.y)&&Finite(Value.z);
        /// <summary>
        /// Zero fails Positive but passes Nonnegative.
        /// </summary>
        private static bool Positive(float Value)=>Finite(Value)&&Value>0f;
        private static bool Nonnegative(float Value)=>Finite(Value)&&Value>=0f;
    }
}
