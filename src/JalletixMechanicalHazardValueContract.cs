/*
 * Validates authored mechanical hazards, returning a readable failure message or null when the
 * definition passes. Failure first requires the model to lie under the owner transform, then
 * dispatches on the behavior's runtime type to the arrow, saw or spike check; any other behavior
 * type is rejected. Each check tests ownership of referenced transforms, then structure, then
 * numeric values, returning on the first problem found, so the order of tests decides which
 * message a definition with several problems gets. Shared helpers cover moving bodies,
 * presentation prefabs and sound clip arrays.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library;

internal static class JalletixMechanicalHazardValueContract
{
    /// <summary>
    /// Convenience overload that reads the owner, model and behavior from an authoring component.
    /// </summary>
    public static string Failure(JalletixHazardAuthoring Source) =>
        Failure(Source.transform, Source.ModelRoot, Source.Behavior);

    public static string Failure(
        Transform Owner, GameObject Model, JalletixHazardBehavior Behavior)
    {
        // A missing or destroyed model fails here, before any behavior-specific test runs.
        if (!Model || !TransformOwnership.Contains(Owner, Model.transform))
            return "Mechanical hazard model must belong to its definition.";
        return Behavior switch
        {
            JalletixArrowShooterBehavior Arrow => ArrowFailure(Owner, Arrow),
            JalletixMovingSawBehavior Saw => SawFailure(Owner, Saw),
            JalletixSpikeTrapBehavior Spike => SpikeFailure(Owner, Spike),
            _ => "Mechanical hazard behavior is unsupported.",
        };
    }

    private static string ArrowFailure(
        Transform Owner, JalletixArrowShooterBehavior Arrow)
    {
        if (!Owned(Owner, Arrow.Muzzle))
            return "Arrow muzzle must belong to its definition.";
        // The true argument includes inactive children, and the search covers the whole owner
        // hierarchy, not just the muzzle or prefab.
        foreach (var Body in Owner.GetComponentsInChildren<Rigidbody>(true))
        {
            if (!Body.isKinematic)
                return "Arrow Shooter cannot contain a dynamic rigidbody.";
        }
        // Nonnegative also requires CanEncode, and range additionally rejects zero: Range 0 passes
        // Nonnegative but fails the equality test. InitialAmmo is an int, so only its sign is
        // checked.
        if (!Nonnegative(Arrow.Range) || Arrow.Range == 0f ||
            !Nonnegative(Arrow.ReloadSeconds) || !Nonnegative(Arrow.Knockback) ||
            Arrow.InitialAmmo < 0)
        {
            return "Arrow range must be positive; reload, knockback and " +
                "initial ammo must be nonnegative.";
        }
        // Unassigned fields pass this test; only a reference to a destroyed object fails.
        if (JalletixAuthoringValueContract.DestroyedReference(Arrow.ArrowPrefab) ||
            JalletixAuthoringValueContract.DestroyedReference(Arrow.TrailParticles) ||
            JalletixAuthoringValueContract.DestroyedReference(Arrow.FiredParticles) ||
            JalletixAuthoringValueContract.DestroyedReference(Arrow.EmptyParticles) ||
            JalletixAuthoringValueContract.DestroyedReference(Arrow.WarningLineMaterial) ||
            JalletixAuthoringValueContract.DestroyedReference(Arrow.ColorblindLineMaterial))
        {
            return "Arrow presentation contains a destroyed asset.";
        }
        var ClipFailure = ClipsFailure(Arrow.ShotClips);
        if (ClipFailure != null)
            return ClipFailure;
        // The arrow prefab is checked with Particles false, so any particle system on it is
        // rejected, while the three particle assets below are checked with particles allowed.
        if (Arrow.ArrowPrefab)
        {
            var PresentationProblem =
                PresentationFailure(Arrow.ArrowPrefab, false);
            if (PresentationProblem != null)
                return PresentationProblem;
        }
        // All three checks run first, but failures are reported in trail, fired, empty order.
        var TrailProblem = ParticleFailure(Arrow.TrailParticles);
        var FiredProblem = ParticleFailure(Arrow.FiredParticles);
        var EmptyProblem = ParticleFailure(Arrow.EmptyParticles);
        if (TrailProblem != null)
            return TrailProblem;
        if (FiredProblem != null)
            return FiredProblem;
        if (EmptyProblem != null)
            return EmptyProblem;
        // The trail must be a one-shot effect that starts by itself when its object becomes
        // active.
        if (Arrow.TrailParticles)
        {
            var Main = Arrow.TrailParticles.main;
            if (Main.loop || !Main.playOnAwake)
                return "Arrow trail particles must be nonlooping and play on awake.";
        }
        return null;
    }

    private static string SawFailure(
        Transform Owner, JalletixMovingSawBehavior Saw)
    {
        // Every transform must be present and owned by its parent in the chain owner, rail, then
        // blade, and the hitbox must be a trigger on the blade itself.
        if (!Owned(Owner, Saw.Rail) || !Owned(Saw.Rail, Saw.RailStart) ||
            !Owned(Saw.Rail, Saw.RailEnd) || !Owned(Saw.Rail, Saw.Blade) ||
            !Owned(Saw.Blade, Saw.BladeVisual) || !Saw.Hitbox ||
            Saw.Hitbox.transform != Saw.Blade || !Saw.Hitbox.isTrigger)
        {
            return "Saw rail must own its endpoints, blade, visual and " +
                "trigger hitbox.";
        }
        // Blade and both endpoints must be direct rail children, and neither endpoint may sit
        // under the blade.
        if (Saw.Blade.parent != Saw.Rail ||
            Saw.RailStart.parent != Saw.Rail ||
            Saw.RailEnd.parent != Saw.Rail ||
            Saw.RailStart == Saw.RailEnd ||
            Saw.Blade == Saw.BladeVisual ||
            Owned(Saw.Blade, Saw.RailStart) ||
            Owned(Saw.Blade, Saw.RailEnd))
        {
            return "Saw blade must be a direct rail child, separate from " +
                "both endpoints and its visual.";
        }
        if (!Saw.Hitbox.enabled ||
            !TransformOwnership.DiscoverableWhenActivated(Owner, Saw.Blade) ||
            !TransformOwnership.DiscoverableWhenActivated(
                Owner, Saw.BladeVisual))
        {
            return "Saw blade, visual and enabled hitbox must be active " +
                "when the definition activates.";
        }
        // Endpoints and blade are compared in rail-local space. Example: start (0,1,0), end
        // (0,3,0) and blade at (0,2,0) pass; end (0.1,3,0) fails on x, and start and end both at y
        // 1 fail because the path would have zero length. Comparisons are exact, with no
        // tolerance.
        var Start = Saw.RailStart.localPosition;
        var End = Saw.RailEnd.localPosition;
        if (!Start.x.Equals(End.x) || !Start.z.Equals(End.z) ||
            Start.y.Equals(End.y) ||
            !Start.x.Equals(Saw.Blade.localPosition.x) ||
            !Start.z.Equals(Saw.Blade.localPosition.z) ||
            !JalletixAuthoringValueContract.CanEncode(Start) ||
            !JalletixAuthoringValueContract.CanEncode(End))
        {
            return "Saw endpoints must define a finite nonzero rail-local " +
                "Y path.";
        }
        // OscillateSpeed only has to be encodable, so it may be negative. Buffer may be exactly
        // zero or one, and trace speed must be above zero.
        if (!Nonnegative(Saw.TimeoutSeconds) ||
            !JalletixAuthoringValueContract.CanEncode(Saw.OscillateSpeed) ||
            !Nonnegative(Saw.TraceSpeed) || Saw.TraceSpeed == 0f ||
            !Nonnegative(Saw.ConstantInjury) ||
            !Nonnegative(Saw.InitialInjury) ||
            !Nonnegative(Saw.InitialInjuryCooldownSeconds) ||
            !Nonnegative(Saw.Buffer) || Saw.Buffer > 1f)
        {
            return "Saw settings must be finite, with positive trace speed " +
                "and buffer between zero and one.";
        }
        if (JalletixAuthoringValueContract.DestroyedReference(Saw.HitClip))
            return "Saw hit sound contains a destroyed clip.";
        // Blade checks run last and apply to the blade's whole subtree.
        return MovingBodyFailure(Saw.Blade);
    }

    private static string SpikeFailure(
        Transform Owner, JalletixSpikeTrapBehavior Spike)
    {
        // Poses and colliders are checked with Owned, so a missing reference fails with the
        // ownership message.
        if (!Owned(Owner, Spike.Spikes) || !Owned(Owner, Spike.ActivePose) ||
            !Owned(Owner, Spike.ReadyPose) || !Owned(Owner, Spike.RestPose) ||
            !Spike.SupportCollider ||
            !Owned(Owner, Spike.SupportCollider.transform) ||
            Spike.SupportCollider.isTrigger ||
            !Spike.DetectionTrigger ||
            !Owned(Owner, Spike.DetectionTrigger.transform) ||
            !Spike.DetectionTrigger.isTrigger)
        {
            return "Spike trap must own its spikes, phase poses, solid " +
                "support and detection trigger.";
        }
        // Unlike the support collider, the detection trigger may not sit on a child; it must be on
        // the root transform itself.
        if (Spike.DetectionTrigger.transform != Owner)
            return "Spike detection trigger must be attached to its " +
                "definition root.";
        // The spikes cannot be the root, the three poses must be distinct, and none of the poses
        // or colliders may lie under the moving spikes.
        if (Spike.Spikes == Owner || Spike.ActivePose == Spike.ReadyPose ||
            Spike.ActivePose == Spike.RestPose ||
            Spike.ReadyPose == Spike.RestPose ||
            Owned(Spike.Spikes, Spike.ActivePose) ||
            Owned(Spike.Spikes, Spike.ReadyPose) ||
            Owned(Spike.Spikes, Spike.RestPose) ||
            Owned(Spike.Spikes, Spike.SupportCollider.transform) ||
            Owned(Spike.Spikes, Spike.DetectionTrigger.transform))
        {
            return "Spike phase poses and support must remain outside " +
                "the moving spikes.";
        }
        if (!Spike.SupportCollider.enabled ||
            !Spike.DetectionTrigger.enabled ||
            !TransformOwnership.DiscoverableWhenActivated(
                Owner, Spike.SupportCollider.transform) ||
            !TransformOwnership.DiscoverableWhenActivated(
                Owner, Spike.DetectionTrigger.transform))
        {
            return "Spike support and enabled detection trigger must be " +
                "active when the definition activates.";
        }
        // Owner.up and Vector3.up are unit vectors, so a dot product of at least 0.9999 allows a
        // tilt of only about 0.81 degrees.
        if (Vector3.Dot(Owner.up, Vector3.up) < .9999f)
            return "Native spike traps require an upright source.";
        // With the defaults, a hitbox window of 0.1 seconds within an attack wait of 1 second
        // passes; a window of 1.5 seconds would fail.
        if (!Nonnegative(Spike.SpikeWaitSeconds) ||
            !Nonnegative(Spike.AttackWaitSeconds) ||
            !Nonnegative(Spike.ReadyTweenSeconds) ||
            !Nonnegative(Spike.AttackTweenSeconds) ||
            !Nonnegative(Spike.ReturnTweenSeconds) ||
            !Nonnegative(Spike.HitboxActiveSeconds) ||
            Spike.HitboxActiveSeconds > Spike.AttackWaitSeconds)
        {
            return "Spike timings must be finite and nonnegative; the " +
                "hitbox window cannot exceed attack wait.";
        }
        // The first non-null message wins: body problems, then attack clips, then rest clips.
        return MovingBodyFailure(Spike.Spikes) ??
            ClipsFailure(Spike.AttackClips) ?? ClipsFailure(Spike.RestClips);
    }

    /// <summary>
    /// Rejects any non-kinematic rigidbody and any non-convex mesh collider under the moving
    /// transform, inactive objects included.
    /// </summary>
    private static string MovingBodyFailure(Transform Body)
    {
        foreach (var Rigidbody in Body.GetComponentsInChildren<Rigidbody>(true))
        {
            if (!Rigidbody.isKinematic)
                return "Mechanical moving bodies cannot contain dynamic " +
                    "rigidbodies.";
        }
        foreach (var Collider in Body.GetComponentsInChildren<MeshCollider>(true))
        {
            if (!Collider.convex)
                return "Mechanical moving bodies cannot contain concave " +
                    "mesh colliders.";
        }
        return null;
    }

    /// <summary>
    /// Walks every component on the prefab and its children, the root's own Transform included,
    /// allowing only transforms, mesh filters and mesh renderers, plus particle systems and their
    /// renderers when Particles is true.
    /// </summary>
    public static string PresentationFailure(
        GameObject Prefab, bool Particles)
    {
        foreach (var Component in Prefab.GetComponentsInChildren<Component>(true))
        {
            bool Unsupported = Component is not Transform
                and not MeshFilter and not MeshRenderer;
            // Only components already flagged unsupported can be pardoned, and only when particles
            // are allowed.
            if (Unsupported && Particles &&
                Component is ParticleSystem or ParticleSystemRenderer)
            {
                Unsupported = false;
            }
            if (Unsupported)
                return "Arrow presentation accepts only meshes, renderers " +
                    "and particle systems.";
        }
        return null;
    }

    /// <summary>
    /// An unassigned particle field passes; an assigned one must meet the particle-enabled
    /// presentation rules.
    /// </summary>
    private static string ParticleFailure(ParticleSystem Value) =>
        Value ? PresentationFailure(Value.gameObject, true) : null;

    /// <summary>
    /// A null array fails while an empty array passes; any missing or destroyed entry fails.
    /// </summary>
    private static string ClipsFailure(AudioClip[] Clips)
    {
        if (Clips == null)
            return "Mechanical sound clips must be an array.";
        foreach (var Clip in Clips)
        {
            if (!Clip)
                return "Mechanical sound clips cannot contain missing assets.";
        }
        return null;
    }

    /// <summary>
    /// Null or destroyed values count as not owned, so each ownership test also serves as a
    /// required-reference test.
    /// </summary>
    private static bool Owned(Transform Owner, Transform Value) =>
        Value && TransformOwnership.Contains(Owner, Value);

    /// <summary>
    /// Rejects negative values and anything CanEncode refuses, which the messages treat as
    /// non-finite.
    /// </summary>
    private static bool Nonnegative(float Value) =>
        Value >= 0f && JalletixAuthoringValueContract.CanEncode(Value);
}
