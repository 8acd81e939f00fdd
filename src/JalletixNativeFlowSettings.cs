/*
 * Holds the authoring settings for a native water or lava flow and checks them before use.
 * CreateDefault fills in preset values for a resolver kind. Validate checks the numbers against
 * the chosen flow profile, and ValidateOutputSelections checks that each output choice agrees with
 * its prefab field and the fluid definition. The static helpers check material override values,
 * source and zone transforms, and the component make-up of output prefabs, and each reports
 * failure by throwing ArgumentException.
 */
using HarmonyLib;
using Photon.Pun;
using JALLETIX.Library;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace JALLETIX.Library;

[Serializable]
public struct JalletixNativeFlowSettings
{
    /// <summary>
    /// The trajectory parameters are range-checked by Validate only for profiles other than
    /// RayWaterfall and AuthoredSurface.
    /// </summary>
    public float SpawnVelocity;
    public float Gravity;
    public float WallStick;
    public float Drag;
    public float TimeStep;
    public int MaxSteps;
    public float MaxLength;
    public float PreferredDistancePerFrame;

    /// <summary>
    /// Each prefab field pairs with one output selection below, which ValidateOutputSelections
    /// checks: EndRock with LandingModel, Splash with SplashPresentation, SpawnAlongSpline with
    /// SamplePresentation, and DetailsAlongSpline with DetailPresentation.
    /// </summary>
    public bool SpawnLights;
    public bool GenerateSplash;
    public bool GenerateAlongSpline;
    public bool GenerateDetails;
    public GameObject? EndRock;
    public GameObject? Splash;
    public GameObject? SpawnAlongSpline;
    public GameObject[]? DetailsAlongSpline;
    public int StepsAlongSpline;

    /// <summary>
    /// Radius, SegmentsPerUnit and Sides must satisfy the lower bounds in Validate, with Sides
    /// between 3 and 256.
    /// </summary>
    public float Radius;
    public float SegmentsPerUnit;
    public int Sides;
    public bool Capped;

    /// <summary>
    /// RayStart and RayEnd are required by RayWaterfall, and Endpoint is required when
    /// LandingPolicy is AuthoredEndpoint.
    /// </summary>
    public Transform? RayStart;
    public Transform? RayEnd;
    public Transform? Endpoint;
    public JalletixNativeFlowLandingPolicy LandingPolicy;

    /// <summary>
    /// The water and pusher values must be nonnegative for every accepted profile, and
    /// AuthoredSurface checks only the first three.
    /// </summary>
    public Material? Material;
    public float WaterForce;
    public float WaterDrag;
    public float WaterRagdollLength;
    public bool WaterRagdoll;
    public bool EnablePusher;
    public float PusherFallTime;
    public float PusherKnockback;
    public float PusherDownwardKnockback;
    public float PusherCooldown;
    public SFX_Instance? PusherSfx;

    public JalletixFlowOutput LandingModel;
    public JalletixFlowOutput SplashPresentation;
    public JalletixFlowOutput SamplePresentation;
    public JalletixFlowOutput DetailPresentation;

    /// <summary>
    /// A null Definition means there is no fluid definition to inherit from, and Payload is whether
    /// the matching prefab field is set.
    /// </summary>
    public readonly void ValidateOutputSelections(JalletixFluidDefinition? Definition)
    {
        So(LandingModel, EndRock != null, "landing model");
        So(SplashPresentation, Splash != null, "splash");
        So(SamplePresentation, SpawnAlongSpline != null, "samples");
        So(DetailPresentation, DetailsAlongSpline is { Length: > 0 }, "details");

        void So(JalletixFlowOutput Choice, bool Payload, string Name)
        {
            // A fluid default accepts no prefab when a definition exists, and with no definition
            // the selection is accepted as it is.
            if (Choice == JalletixFlowOutput.UseFluidDefault)
            {
                if (Definition != null && Payload)
                    throw new ArgumentException($"Fluid default {Name} cannot carry a source-local prefab.");
                return;
            }

            // Custom needs a payload, Native and None forbid one, and Audio accepts either. For
            // example, Custom with a null Splash throws here.
            if (Choice is not (JalletixFlowOutput.Native or JalletixFlowOutput.None or JalletixFlowOutput.Custom or JalletixFlowOutput.Audio) ||
                (Choice == JalletixFlowOutput.UseFluidDefault && (Definition == null || Payload)) ||
                (Choice == JalletixFlowOutput.Custom && !Payload) ||
                ((Choice == JalletixFlowOutput.Native || Choice == JalletixFlowOutput.None) && Payload))
                throw new ArgumentException($"Flow {Name} selection has a conflicting or missing payload.");

            // This check runs after the payload checks, so a VisualOnly definition with Native
            // fails even when no prefab is set.
            if (Definition != null && Definition.Behavior == JalletixFluidBehavior.VisualOnly
                && Choice == JalletixFlowOutput.Native)
                throw new ArgumentException($"Visual Only fluid cannot use native {Name}.");
        }
    }

    /// <summary>
    /// Fields not listed keep their default values: WallStick is 0, EnablePusher is false and every
    /// reference is null. Water gets velocity 20 and radius 4 with splash, samples and details
    /// every 3 steps; lava gets velocity 10 and radius 1.25 with lights.
    /// </summary>
    public static JalletixNativeFlowSettings CreateDefault(JALLETIXNativeResolverKind Kind) =>
        Kind is JALLETIXNativeResolverKind.Water or JALLETIXNativeResolverKind.Lava
            ? new()
            {
                SpawnVelocity = Kind == JALLETIXNativeResolverKind.Water ? 20f : 10f,
                Gravity = 10f,
                Drag = .95f,
                TimeStep = .05f,
                MaxSteps = 10_000,
                MaxLength = 500f,
                PreferredDistancePerFrame = 7f,
                SpawnLights = Kind == JALLETIXNativeResolverKind.Lava,
                GenerateSplash = Kind == JALLETIXNativeResolverKind.Water,
                GenerateAlongSpline = Kind == JALLETIXNativeResolverKind.Water,
                GenerateDetails = Kind == JALLETIXNativeResolverKind.Water,
                StepsAlongSpline = Kind == JALLETIXNativeResolverKind.Water ? 3 : 0,
                Radius = Kind == JALLETIXNativeResolverKind.Water ? 4f : 1.25f,
                SegmentsPerUnit = .5f,
                Sides = 8,
                Capped = true,
                WaterForce = 300f,
                WaterDrag = .8f,
                WaterRagdoll = true,
                WaterRagdollLength = .5f,
                PusherFallTime = .5f,
                PusherKnockback = 500f,
                PusherDownwardKnockback = 50f,
                PusherCooldown = 1f
            }
            : throw new ArgumentOutOfRangeException(nameof(Kind));

    public readonly void Validate(JALLETIXNativeResolverKind Kind, JalletixNativeFlowProfile Profile)
    {
        // Kind and profile are checked first, so an unsupported enum value never reaches the field
        // checks. Lava may use SimulatedSpline or AuthoredSurface but not RayWaterfall.
        if (Kind is not (JALLETIXNativeResolverKind.Water or JALLETIXNativeResolverKind.Lava) ||
            Profile is not (JalletixNativeFlowProfile.RayWaterfall or JalletixNativeFlowProfile.SimulatedSpline
                or JalletixNativeFlowProfile.AuthoredSurface) ||
            (Kind == JALLETIXNativeResolverKind.Lava &&
             Profile == JalletixNativeFlowProfile.RayWaterfall))
            throw new ArgumentException("The flow kind and profile are unsupported.");

        // An authored surface has no trajectory or landing, so only its contact values matter and
        // the method returns early.
        if (Profile == JalletixNativeFlowProfile.AuthoredSurface)
        {
            if (!Nonnegative(WaterForce) || !Nonnegative(WaterDrag) ||
                !Nonnegative(WaterRagdollLength))
                throw new ArgumentException("The authored water contact settings are invalid.");
            return;
        }

        // The endpoint test uses Unity's object truthiness, so a destroyed Transform counts as
        // missing. SimulatedSpline must land at Start.
        if ((LandingPolicy is not
             (JalletixNativeFlowLandingPolicy.Start
             or JalletixNativeFlowLandingPolicy.AuthoredEndpoint)) ||
            (Profile == JalletixNativeFlowProfile.SimulatedSpline &&
             LandingPolicy != JalletixNativeFlowLandingPolicy.Start) ||
            (LandingPolicy == JalletixNativeFlowLandingPolicy.AuthoredEndpoint
             && !Endpoint))
            throw new ArgumentException("The flow landing policy has no supported endpoint.");
        if (Profile == JalletixNativeFlowProfile.RayWaterfall)
        {
            // The ray anchors are compared by reference, so two different Transforms at the same
            // position still pass.
            if (!RayStart || !RayEnd ||
                RayStart == RayEnd)
                throw new ArgumentException("The waterfall needs distinct ray anchors.");
        }
        else
        {
            // The else branch is reached only for SimulatedSpline, since the two other profiles
            // return early or take the ray branch.
            if (!Positive(SpawnVelocity))
                throw new ArgumentOutOfRangeException(nameof(SpawnVelocity), SpawnVelocity,
                    "Flow spawn velocity must be finite and positive.");
            if (!Nonnegative(Gravity))
                throw new ArgumentOutOfRangeException(nameof(Gravity), Gravity,
                    "Flow gravity must be finite and nonnegative.");
            if (!Nonnegative(WallStick))
                throw new ArgumentOutOfRangeException(nameof(WallStick), WallStick,
                    "Flow wall stick must be finite and nonnegative.");
            // Drag is limited to the range zero to one inclusive, so the default .95 passes.
            if (!Nonnegative(Drag) || Drag > 1f)
                throw new ArgumentOutOfRangeException(nameof(Drag), Drag,
                    "Flow drag must be finite and between zero and one.");
            if (!Positive(TimeStep))
                throw new ArgumentOutOfRangeException(nameof(TimeStep), TimeStep,
                    "Flow time step must be finite and positive.");
            if (MaxSteps is < 2 or > 65_536)
                throw new ArgumentOutOfRangeException(nameof(MaxSteps), MaxSteps,
                    "Flow maximum steps must be between 2 and 65536.");
            if (!Positive(MaxLength))
                throw new ArgumentOutOfRangeException(nameof(MaxLength), MaxLength,
                    "Flow maximum length must be finite and positive.");
            if (!Positive(PreferredDistancePerFrame))
                throw new ArgumentOutOfRangeException(nameof(PreferredDistancePerFrame), PreferredDistancePerFrame,
                    "Flow frame spacing must be finite and positive.");
            if (!Positive(Radius) || Radius < .00001f)
                throw new ArgumentOutOfRangeException(nameof(Radius), Radius,
                    "Flow radius must be finite and at least 0.00001.");
            if (!Positive(SegmentsPerUnit) || SegmentsPerUnit < .0001f)
                throw new ArgumentOutOfRangeException(nameof(SegmentsPerUnit), SegmentsPerUnit,
                    "Flow extrusion density must be finite and at least 0.0001.");
            if (Sides is < 3 or > 256)
                throw new ArgumentOutOfRangeException(nameof(Sides), Sides,
                    "Flow extrusion sides must be between 3 and 256.");
            if (GenerateDetails && StepsAlongSpline <= 0)
                throw new ArgumentOutOfRangeException(nameof(StepsAlongSpline), StepsAlongSpline,
                    "Enabled flow details require a positive step interval.");
            // Casting WallStick to double makes the whole product double, so a large MaxSteps
            // cannot overflow float before the result is tested. Water defaults give 20 + 10000 ×
            // 10 × .05 = 5020, and the length bound gives 500 + 5020 × .05 = 751.
            var Estimated = SpawnVelocity + MaxSteps * (Gravity + (double)WallStick) * TimeStep;
            if (!JalletixAuthoringValueContract.CanEncode((float)Estimated) ||
                !JalletixAuthoringValueContract.CanEncode((float)(MaxLength + Estimated * TimeStep)))
                throw new ArgumentException("The flow simulation exceeds its numeric range.");
        }

        // This runs for RayWaterfall and SimulatedSpline after their own checks.
        if (!Nonnegative(WaterForce) || !Nonnegative(WaterDrag) ||
            !Nonnegative(WaterRagdollLength) || !Nonnegative(PusherFallTime) ||
            !Nonnegative(PusherKnockback) || !Nonnegative(PusherDownwardKnockback) ||
            !Nonnegative(PusherCooldown))
            throw new ArgumentException("The waterfall contact settings are invalid.");
    }

    /// <summary>
    /// Every property the shader declares is read from the material, and Int properties are
    /// accepted without a value check.
    /// </summary>
    public static void ValidateMaterialOverridesPayload(Material Overrides)
    {
        // The object truthiness test rejects both a null and a destroyed material, as well as a
        // material with no shader.
        if (!Overrides || !Overrides.shader)
            throw new ArgumentException("Material Overrides has no property schema.");
        var Shader = Overrides.shader;
        for (var I = 0; I < Shader.GetPropertyCount(); ++I)
        {
            var Name = Shader.GetPropertyName(I);
            switch (Shader.GetPropertyType(I))
            {
                case UnityEngine.Rendering.ShaderPropertyType.Int:
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Color:
                case UnityEngine.Rendering.ShaderPropertyType.Vector:
                    var V = Overrides.GetVector(Name);
                    if (!JalletixAuthoringValueContract.CanEncode(V.x) ||
                        !JalletixAuthoringValueContract.CanEncode(V.y) ||
                        !JalletixAuthoringValueContract.CanEncode(V.z) ||
                        !JalletixAuthoringValueContract.CanEncode(V.w))
                        throw new ArgumentException("Material Overrides contains an invalid color or vector.");
                    break;
                case UnityEngine.Rendering.ShaderPropertyType.Float:
                case UnityEngine.Rendering.ShaderPropertyType.Range:
                    if (!JalletixAuthoringValueContract.CanEncode(Overrides.GetFloat(Name)))
                        throw new ArgumentException("Material Overrides contains an invalid scalar.");
                    break;
                // For textures only the scale and offset are checked, not the assigned texture.
                case UnityEngine.Rendering.ShaderPropertyType.Texture:
                    var Scale = Overrides.GetTextureScale(Name);
                    var Offset = Overrides.GetTextureOffset(Name);
                    if (!JalletixAuthoringValueContract.CanEncode(Scale.x) ||
                        !JalletixAuthoringValueContract.CanEncode(Scale.y) ||
                        !JalletixAuthoringValueContract.CanEncode(Offset.x) ||
                        !JalletixAuthoringValueContract.CanEncode(Offset.y))
                        throw new ArgumentException("Material Overrides contains an invalid texture transform.");
                    break;
                // Any property type not handled above rejects the whole material.
                default:
                    throw new ArgumentException("Material Overrides contains an unsupported property type.");
            }
        }
    }

    /// <summary>
    /// NaN fails the comparison, so it is rejected before CanEncode is consulted.
    /// </summary>
    private static bool Positive(float Value) => Value > 0f && JalletixAuthoringValueContract.CanEncode(Value);
    private static bool Nonnegative(float Value) => Value >= 0f && JalletixAuthoringValueContract.CanEncode(Value);

    /// <summary>
    /// TransformVector includes scale, so each axis image must have unit length and be
    /// perpendicular to the others. The images must also match right, up and forward, which hold
    /// rotation only. A localScale of (2,1,1) gives X a squared length of 4, and a scale of
    /// (-1,1,1) makes X point against right, so both are rejected.
    /// </summary>
    public static void ValidateTransform(Transform Root)
    {
        var X = Root.TransformVector(Vector3.right);
        var Y = Root.TransformVector(Vector3.up);
        var Z = Root.TransformVector(Vector3.forward);
        // The Rigidbody lookup includes inactive components, so a disabled body anywhere up the
        // parent chain still fails.
        if (!Finite(X) || !Finite(Y) || !Finite(Z) || !Finite(Root.position) ||
            Root.GetComponentInParent<Rigidbody>(true) != null ||
            Mathf.Abs(X.sqrMagnitude - 1f) > .0001f ||
            Mathf.Abs(Y.sqrMagnitude - 1f) > .0001f ||
            Mathf.Abs(Z.sqrMagnitude - 1f) > .0001f ||
            Mathf.Abs(Vector3.Dot(X, Y)) > .0001f ||
            Mathf.Abs(Vector3.Dot(X, Z)) > .0001f ||
            Mathf.Abs(Vector3.Dot(Y, Z)) > .0001f ||
            (X - Root.right).sqrMagnitude > .0001f ||
            (Y - Root.up).sqrMagnitude > .0001f ||
            (Z - Root.forward).sqrMagnitude > .0001f)
            throw new ArgumentException("Native flow sources require a static unit world transform without shear or reflection.");
    }

    /// <summary>
    /// Only the zone's own right vector is tested, so parent rotations count through the
    /// world-space axes.
    /// </summary>
    public static void ValidateZoneTransform(Transform Root)
    {
        ValidateTransform(Root);
        var X = Root.right;
        // Up must lie within .01 degrees of world up, and right must lie almost entirely along
        // world X or Z. A 45 degree yaw gives |x| = |z| ≈ .707, which is below .99999 and is
        // rejected.
        if (Vector3.Angle(Root.up, Vector3.up) > .01f ||
            Mathf.Max(Mathf.Abs(X.x), Mathf.Abs(X.z)) < .99999f)
            throw new ArgumentException("Fluid gameplay Box Zones require a horizontal, world-axis-aligned transform.");
    }

    private static bool Finite(Vector3 Value) =>
        !float.IsNaN(Value.x) && !float.IsInfinity(Value.x) &&
        !float.IsNaN(Value.y) && !float.IsInfinity(Value.y) &&
        !float.IsNaN(Value.z) && !float.IsInfinity(Value.z);

    /// <summary>
    /// Returns the number of Transforms in the prefab, inactive children included, after every
    /// component has passed the checks.
    /// </summary>
    public static int ValidateOutput(GameObject Prefab)
    {
        if (!Prefab)
            throw new ArgumentException(
                "A flow output prefab is missing.");
        var Components = Prefab.GetComponentsInChildren<Component>(true);
        var Transforms = 0;
        foreach (var Node in Components)
        {
            if (Node is Transform) ++Transforms;
            // The budget is tested on every component, so the prefab fails as soon as the 65,537th
            // Transform is counted.
            if (Transforms > 65_536)
                throw new ArgumentException(
                    "A flow output prefab exceeds the node budget.");
            if (Node is ParticleSystem System)
            {
                var Failure = JalletixAuthoringValueContract.ParticleCallbackFailure(System);
                // A non-null failure string from the contract becomes the exception message
                // unchanged.
                if (Failure is not null) throw new ArgumentException(Failure);
            }
            // BakedVolumeLight skips the allow-list below and the status emitter check.
            if (Node is BakedVolumeLight) continue;
            if (Node is
                not (Transform or MeshFilter or MeshRenderer or MeshCollider or CapsuleCollider or
                     LODGroup or ParticleSystem or ParticleSystemRenderer or AudioSource or AudioLoop or
                     Light or WaterfallTrigger or WaterfallPusher or StatusEmitter or SFX_PlayOneShot or
                     IgnoreRenderersActive))
                throw new ArgumentException("A flow output prefab contains an unsupported component.");
            // The type equality rejects subclasses of StatusEmitter, which would otherwise pass
            // the allow-list.
            if (Node is StatusEmitter && Node.GetType() != typeof(StatusEmitter))
                throw new ArgumentException("A flow output prefab contains an unsupported status emitter.");
        }
        return Transforms;
    }
}
