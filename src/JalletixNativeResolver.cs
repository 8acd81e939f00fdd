/*
 * Holds one object's serialized fluid and flow authoring data and checks it before anything uses
 * it. Read-only properties hand out the fields, with null arrays replaced by empty ones, and
 * hidden bundle fields are assembled on demand into flow settings, a zone volume and a transition.
 * The Validate methods only read state and throw ArgumentException at the first rule broken.
 * ValidateAuthoredSurface runs ValidateContactArrays before it indexes ContactRegion, so the
 * parallel contact arrays are known to match the frames by then. ValidateContactMesh is shared by
 * the lava surface check and by mesh collider proxies, while ValidateEmitterModel stands on its
 * own.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace JALLETIX.Library
{
    /// <summary>
    /// At most one resolver per GameObject; the class defines no Unity messages, so all behaviour
    /// runs when callers invoke its properties and Validate methods.
    /// </summary>
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Effects/Native Resolver")]
    public sealed class JALLETIXNativeResolver : MonoBehaviour
    {
        [SerializeField]
        private GameObject root;

        [SerializeField]
        private JALLETIXNativeResolverKind kind;

        /// <summary>
        /// New components start with the SimulatedSpline profile unless another is authored.
        /// </summary>
        [SerializeField]
        private JalletixNativeFlowProfile SourceProfileValue = JalletixNativeFlowProfile.SimulatedSpline;

        /// <summary>
        /// Shape, center, size and radius below are combined only by the Volume property into a
        /// JalletixZoneVolume.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private JalletixZoneShape BundleShape;

        [SerializeField]
        [HideInInspector]
        private Vector3 BundleCenter;

        [SerializeField]
        [HideInInspector]
        private Vector3 BundleSize;

        [SerializeField]
        [HideInInspector]
        private float BundleRadius;

        [SerializeField]
        private MeshRenderer surfaceRenderer;

        /// <summary>
        /// Parallel to SurfaceSlotsValue: entry i names material slot SurfaceSlotsValue[i] of
        /// renderer SurfaceRenderersValue[i], so a renderer with three materials needs three
        /// entries.
        /// </summary>
        [SerializeField]
        private MeshRenderer[] SurfaceRenderersValue = Array.Empty<MeshRenderer>();

        [SerializeField]
        private int[] SurfaceSlotsValue = Array.Empty<int>();

        [SerializeField]
        private Material generatedSurfaceMaterial;

        [SerializeField]
        private JalletixEffectAuthoring presentation;

        [SerializeField]
        private JalletixNativeResolverForm FormValue;

        /// <summary>
        /// Each hidden BundleFlow field, plus the four flow outputs further down, is copied
        /// one-to-one into JalletixNativeFlowSettings by ReadBundleSourceSettings.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float BundleFlowSpawnVelocity;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowGravity;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowWallStick;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowDrag;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowTimeStep;

        [SerializeField]
        [HideInInspector]
        private int BundleFlowMaxSteps;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowMaxLength;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowPreferredDistancePerFrame;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowSpawnLights;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowGenerateSplash;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowGenerateAlongSpline;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowGenerateDetails;

        [SerializeField]
        [HideInInspector]
        private GameObject BundleFlowEndRock;

        [SerializeField]
        [HideInInspector]
        private GameObject BundleFlowSplash;

        [SerializeField]
        [HideInInspector]
        private GameObject BundleFlowSpawnAlongSpline;

        [SerializeField]
        [HideInInspector]
        private GameObject[] BundleFlowDetailsAlongSpline;

        [SerializeField]
        [HideInInspector]
        private int BundleFlowStepsAlongSpline;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowRadius;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowSegmentsPerUnit;

        [SerializeField]
        [HideInInspector]
        private int BundleFlowSides;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowCapped;

        [SerializeField]
        [HideInInspector]
        private Transform BundleFlowRayStart;

        [SerializeField]
        [HideInInspector]
        private Transform BundleFlowRayEnd;

        [SerializeField]
        [HideInInspector]
        private Transform BundleFlowEndpoint;

        [SerializeField]
        [HideInInspector]
        private JalletixNativeFlowLandingPolicy BundleFlowLandingPolicy;

        [SerializeField]
        [HideInInspector]
        private Material BundleFlowMaterial;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowWaterForce;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowWaterDrag;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowWaterRagdollLength;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowWaterRagdoll;

        [SerializeField]
        [HideInInspector]
        private bool BundleFlowEnablePusher;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowPusherFallTime;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowPusherKnockback;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowPusherDownwardKnockback;

        [SerializeField]
        [HideInInspector]
        private float BundleFlowPusherCooldown;

        [SerializeField]
        [HideInInspector]
        private SFX_Instance BundleFlowPusherSfx;

        [SerializeField]
        [HideInInspector]
        private JalletixFlowOutput BundleLandingModel;

        [SerializeField]
        [HideInInspector]
        private JalletixFlowOutput BundleSplashPresentation;

        [SerializeField]
        [HideInInspector]
        private JalletixFlowOutput BundleSamplePresentation;

        [SerializeField]
        [HideInInspector]
        private JalletixFlowOutput BundleDetailPresentation;

        [SerializeField]
        private JalletixFluidDefinition FluidDefinitionValue;

        [SerializeField]
        private GameObject EmitterModelValue;

        /// <summary>
        /// Stored as a disable flag and negated by InitiallyEnabled, so the default false means
        /// enabled.
        /// </summary>
        [SerializeField]
        private bool InitiallyDisabledValue;

        [SerializeField]
        private JalletixFluidContactMode ContactModeValue;

        /// <summary>
        /// The Contact shape, center, size and radius arrays are parallel to this one; index i of
        /// each describes the region placed in frame i.
        /// </summary>
        [SerializeField]
        private Transform[] ContactFramesValue = Array.Empty<Transform>();

        [SerializeField]
        private JalletixZoneShape[] ContactShapesValue = Array.Empty<JalletixZoneShape>();

        [SerializeField]
        private Vector3[] ContactCentersValue = Array.Empty<Vector3>();

        [SerializeField]
        private Vector3[] ContactSizesValue = Array.Empty<Vector3>();

        [SerializeField]
        private float[] ContactRadiiValue = Array.Empty<float>();

        /// <summary>
        /// Proxies are counted apart from regions and need not match the frames.
        /// </summary>
        [SerializeField]
        private Collider[] ContactProxiesValue = Array.Empty<Collider>();

        /// <summary>
        /// These four non-negative modifiers are only passed through by their properties here.
        /// </summary>
        [SerializeField]
        [Min(0f)]
        private float movementModifierShallow = 0.6f;

        [SerializeField]
        [Min(0f)]
        private float movementModifierDeep = 0.3f;

        [SerializeField]
        [Min(0f)]
        private float animModifierShallow = 0.7f;

        [SerializeField]
        [Min(0f)]
        private float animModifierDeep = 0.25f;

        /// <summary>
        /// Read only by Transition.
        /// </summary>
        [SerializeField]
        [HideInInspector]
        private float BundleCoverDelaySeconds;

        [SerializeField]
        [Min(0f)]
        private float LavaHeatRateValue = 0.1f;

        [SerializeField]
        [Min(0f)]
        private float LavaHeatValue = 0.008f;

        [SerializeField]
        private bool LavaIsKilnValue;

        public GameObject Root =>
            root;

        public JALLETIXNativeResolverKind Kind =>
            kind;

        public JalletixNativeResolverForm Form =>
            FormValue;

        public JalletixNativeFlowProfile SourceProfile =>
            SourceProfileValue;

        public JalletixFluidDefinition FluidDefinition =>
            FluidDefinitionValue;

        public GameObject EmitterModel =>
            EmitterModelValue;

        public bool InitiallyEnabled =>
            !InitiallyDisabledValue;

        /// <summary>
        /// A null array, possible through serialization, is handed out as an empty list so callers
        /// can count and iterate without a null check.
        /// </summary>
        public IReadOnlyList<MeshRenderer> SurfaceRenderers =>
            SurfaceRenderersValue ?? Array.Empty<MeshRenderer>();

        public IReadOnlyList<int> SurfaceSlots =>
            SurfaceSlotsValue ?? Array.Empty<int>();

        public JalletixFluidContactMode ContactMode =>
            ContactModeValue;

        public IReadOnlyList<Transform> ContactFrames =>
            ContactFramesValue ?? Array.Empty<Transform>();

        public IReadOnlyList<Collider> ContactProxies =>
            ContactProxiesValue ?? Array.Empty<Collider>();

        /// <summary>
        /// Region count comes from the frames alone; ValidateContactArrays checks that the other
        /// contact arrays agree with it.
        /// </summary>
        public int ContactRegionCount =>
            ContactFrames.Count;

        /// <summary>
        /// Index must be below ContactRegionCount and the arrays must have passed
        /// ValidateContactArrays, or a shorter array throws IndexOutOfRangeException.
        /// </summary>
        public JalletixZoneVolume ContactRegion(int Index) =>
            new JalletixZoneVolume(ContactShapesValue[Index], ContactCentersValue[Index], ContactSizesValue[Index], ContactRadiiValue[Index]);

        public void ValidateContactArrays()
        {
            // A null array counts as length 0, so with two frames and a null radius array the
            // check fails; 256 caps both regions and proxies.
            if (ContactRegionCount > 256
                || ContactProxies.Count > 256
                || ((ContactShapesValue?.Length ?? 0) != ContactRegionCount
                    || ((ContactCentersValue?.Length ?? 0) != ContactRegionCount
                        || ((ContactSizesValue?.Length ?? 0) != ContactRegionCount
                            || (ContactRadiiValue?.Length ?? 0) != ContactRegionCount))))
            {
                throw new ArgumentException("Authored fluid contact arrays do not match their frames or exceed 256 regions.");
            }
        }

        /// <summary>
        /// Returns an axis-aligned box in this component's local space around every corner of every
        /// surface mesh's bounds; with no renderers it returns the default Bounds, centered at zero
        /// with zero size.
        /// </summary>
        public Bounds AuthoredSurfaceBounds()
        {
            var bounds = new Bounds();
            var initialized = false;
            foreach (var renderer in SurfaceRenderers)
            {
                var localBounds = renderer.GetComponent<MeshFilter>().sharedMesh.bounds;
                for (var corner = 0; corner < 8; ++corner)
                {
                    // The three low bits of corner pick the sign per axis: corner 5 is binary 101,
                    // giving x +1, y -1, z +1 times the extents.
                    var localCorner = localBounds.center + Vector3.Scale(localBounds.extents, new Vector3((corner & 1) == 0 ? -1f : 1f, (corner & 2) == 0 ? -1f : 1f, (corner & 4) == 0 ? -1f : 1f));
                    // Goes from renderer local space to world and back into this transform's
                    // space, so rotated or scaled renderers are boxed by their transformed
                    // corners.
                    localCorner = transform.InverseTransformPoint(renderer.transform.TransformPoint(localCorner));
                    if (initialized)
                    {
                        bounds.Encapsulate(localCorner);
                    }
                    else
                    {
                        // The first corner seeds the box so the origin is not included by
                        // accident.
                        bounds = new Bounds(localCorner, Vector3.zero);
                        initialized = true;
                    }
                }
            }

            return bounds;
        }

        /// <summary>
        /// Checks the optional emitter model, returning early when none is set; otherwise it
        /// applies the ownership, separation and component rules in order.
        /// </summary>
        public void ValidateEmitterModel()
        {
            if (!EmitterModel)
            {
                return;
            }
            // The model may not be this object itself and must pass TransformOwnership.Contains
            // against this transform.
            if (EmitterModel == gameObject || !TransformOwnership.Contains(transform, EmitterModel.transform))
            {
                throw new ArgumentException("Fluid emitter model must be an owned child.");
            }
            // Both the single surface renderer and every listed surface renderer are rejected if
            // they sit under the emitter model.
            if (surfaceRenderer && TransformOwnership.Contains(EmitterModel.transform, surfaceRenderer.transform))
            {
                throw new ArgumentException("Fluid surface must be separate from its emitter model.");
            }
            foreach (var renderer in SurfaceRenderers)
            {
                if (renderer && TransformOwnership.Contains(EmitterModel.transform, renderer.transform))
                {
                    throw new ArgumentException("Fluid surface must be separate from its emitter model.");
                }
            }
            // Passing true includes inactive children, so disabled objects are checked too.
            foreach (var component in EmitterModel.GetComponentsInChildren<Component>(true))
            {
                // Only the listed component types are allowed; any other type throws, including
                // scripts.
                if (!(component is Transform || component is MeshFilter || component is MeshRenderer || component is MeshCollider || component is BoxCollider
                    || component is SphereCollider || component is CapsuleCollider || component is LODGroup || component is ParticleSystem
                    || component is ParticleSystemRenderer || component is AudioSource || component is AudioLoop || component is Light))
                {
                    throw new ArgumentException("Fluid emitter model contains an unsupported component.");
                }
                if (component is ParticleSystem particles)
                {
                    // A non-null string is the failure message and is thrown as is.
                    var particleFailure = JalletixAuthoringValueContract.ParticleCallbackFailure(particles);
                    if (particleFailure != null)
                    {
                        throw new ArgumentException(particleFailure);
                    }
                    if (particles.main.playOnAwake)
                    {
                        throw new ArgumentException("Fluid emitter particles must disable Play On Awake.");
                    }
                }
                if (component is AudioSource source && source.playOnAwake)
                {
                    throw new ArgumentException("Fluid emitter audio must disable Play On Awake.");
                }
                // The AudioLoop's loop field must be set and lie under the emitter model.
                if (component is AudioLoop loop && (!loop.loop || !TransformOwnership.Contains(EmitterModel.transform, loop.loop.transform)))
                {
                    throw new ArgumentException("Fluid emitter audio loop must own its AudioSource.");
                }
                // Any bake type other than Realtime throws, mixed as well as baked.
                if (component is Light light && light.bakingOutput.lightmapBakeType != LightmapBakeType.Realtime)
                {
                    throw new ArgumentException("Fluid emitter lights must use realtime lighting.");
                }
            }
        }

        /// <summary>
        /// Checks an ordered renderer/slot surface and its contact payload for the given behaviour,
        /// throwing at the first broken rule.
        /// </summary>
        public void ValidateAuthoredSurface(JalletixFluidBehavior Behavior)
        {
            // Turns a failure from ZoneVolumeFailure into an ArgumentException carrying its
            // message.
            static void ValidateVolume(JalletixZoneShape Shape, Vector3 Center, Vector3 Size, float Radius)
            {
                if (JalletixAuthoringValueContract.ZoneVolumeFailure(Shape, Center, Size, Radius) is { } failure)
                {
                    throw new ArgumentException(failure.Message);
                }
            }

            // Runs first so the ContactRegion calls in the frame loop below index arrays of
            // matching length.
            ValidateContactArrays();
            // Despite its name, this is true when the form is not Source or a single
            // surfaceRenderer is set, and either case is rejected.
            var hasSingleRuleset = Form != JalletixNativeResolverForm.Source || surfaceRenderer;
            var hasOrderedRenderers = SurfaceRenderers.Count is >= 1 and <= 256;
            // Passes only for the Source form with no single renderer, 1 to 256 list entries and
            // as many slots as renderers.
            if (hasSingleRuleset || !hasOrderedRenderers || SurfaceSlots.Count != SurfaceRenderers.Count)
            {
                throw new ArgumentException("Authored Surface needs one ordered renderer/slot list.");
            }
            // claims rejects a repeated renderer/slot pair; declaredMaterials caches each
            // renderer's material array and counts how many of its slots the list names.
            var claims = new HashSet<(MeshRenderer Renderer, int Slot)>();
            var declaredMaterials =
                new Dictionary<MeshRenderer, (Material[] Materials, int CoveredSlots)>();
            for (var entry = 0; entry < SurfaceRenderers.Count; ++entry)
            {
                var renderer = SurfaceRenderers[entry];
                var slot = SurfaceSlots[entry];
                if (!renderer)
                {
                    throw new ArgumentException("Authored Surface renderer is missing.");
                }
                // Renderer-level checks run once, on a renderer's first entry.
                if (!declaredMaterials.TryGetValue(renderer, out var rendererInfo))
                {
                    var filter = renderer.GetComponent<MeshFilter>();
                    if (!renderer.enabled || renderer.forceRenderingOff || !TransformOwnership.Contains(transform, renderer.transform) || !filter || !filter.sharedMesh)
                    {
                        throw new ArgumentException("Authored Surface has a hidden, unowned or missing static mesh.");
                    }
                    JalletixNativeFlowSettings.ValidateTransform(renderer.transform);
                    // For lava with visual contact the surface mesh itself serves as the contact
                    // mesh, so it must meet the triangle rules.
                    if (Behavior == JalletixFluidBehavior.Lava && ContactMode == JalletixFluidContactMode.Visual)
                    {
                        ValidateContactMesh(filter.sharedMesh);
                    }
                    // The cover count starts at 0 and is incremented for each accepted entry
                    // below.
                    rendererInfo = (renderer.sharedMaterials, 0);
                }
                // The slot must be within the renderer's materials, hold a material and not be
                // claimed already; listing slot 0 of one renderer twice fails at claims.Add.
                if (slot < 0 || slot >= rendererInfo.Materials.Length || !rendererInfo.Materials[slot] || !claims.Add((renderer, slot)))
                {
                    throw new ArgumentException("Authored Surface material slot is missing or duplicated.");
                }
                declaredMaterials[renderer] = (rendererInfo.Materials, rendererInfo.CoveredSlots + 1);
            }
            // A renderer with three materials and entries for slots 0 and 2 has a cover count of
            // 2, not 3, and throws.
            foreach (var rendererInfo in declaredMaterials.Values)
            {
                if (rendererInfo.CoveredSlots != rendererInfo.Materials.Length)
                {
                    throw new ArgumentException("Fluid renderer must declare every material slot. Separate non-fluid geometry.");
                }
            }
            // Any region or any proxy counts as contact usage.
            var contactUsage = ContactRegionCount != 0 || ContactProxies.Count != 0;
            var validSelection = ContactMode is JalletixFluidContactMode.Visual or JalletixFluidContactMode.Authored;
            // VisualOnly and Visual mode forbid all contact data; water never takes proxies and,
            // when authored, needs regions; lava never takes regions and, when authored, needs
            // proxies.
            var missingRequiredPayload = (Behavior == JalletixFluidBehavior.VisualOnly && contactUsage)
                || (Behavior == JalletixFluidBehavior.Water && ContactProxies.Count != 0)
                || (Behavior == JalletixFluidBehavior.Lava && ContactRegionCount != 0)
                || (ContactMode == JalletixFluidContactMode.Visual && contactUsage)
                || (ContactMode == JalletixFluidContactMode.Authored && Behavior == JalletixFluidBehavior.Water && ContactRegionCount == 0)
                || (ContactMode == JalletixFluidContactMode.Authored && Behavior == JalletixFluidBehavior.Lava && ContactProxies.Count == 0);
            if (!validSelection || missingRequiredPayload)
            {
                throw new ArgumentException("Authored Surface contact selection has a conflicting or missing payload.");
            }
            // Each frame must be set, pass the ownership check and the transform rules, and its
            // region must pass ZoneVolumeFailure.
            for (var index = 0; index < ContactRegionCount; ++index)
            {
                var frame = ContactFrames[index];
                if (!frame || !TransformOwnership.Contains(transform, frame))
                {
                    throw new ArgumentException("Water contact frame is unowned.");
                }
                JalletixNativeFlowSettings.ValidateTransform(frame);
                if (JalletixAuthoringValueContract.ZoneVolumeFailure(ContactRegion(index)) is { } failure)
                {
                    throw new ArgumentException(failure.Message);
                }
            }
            // The set catches the same collider being listed twice.
            var proxies = new HashSet<Collider>();
            foreach (var collider in ContactProxies)
            {
                // A proxy must be a non-trigger, enabled collider with no attached Rigidbody,
                // under this transform, unique, of box, sphere, capsule or mesh type, and a mesh
                // proxy must be non-convex with a mesh.
                if (!collider || collider.isTrigger || !collider.enabled || collider.attachedRigidbody || !TransformOwnership.Contains(transform, collider.transform) || !proxies.Add(collider)
                    || !(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider || collider is MeshCollider)
                    || (collider is MeshCollider meshProxy && (meshProxy.convex || !meshProxy.sharedMesh)))
                {
                    throw new ArgumentException("Lava contact proxy must be a unique owned static solid collider.");
                }
                JalletixNativeFlowSettings.ValidateTransform(collider.transform);
                switch (collider)
                {
                    case BoxCollider box:
                        ValidateVolume(JalletixZoneShape.Box, box.center, box.size, 0f);
                        break;
                    case SphereCollider sphere:
                        ValidateVolume(JalletixZoneShape.Sphere, sphere.center, Vector3.zero, sphere.radius);
                        break;
                    case CapsuleCollider capsule:
                        // A capsule is checked as a sphere of its radius, then its direction must
                        // be 0 to 2 and its height at least twice the radius, so radius 0.5 needs
                        // height 1 or more, and the height must pass CanEncode.
                        ValidateVolume(JalletixZoneShape.Sphere, capsule.center, Vector3.zero, capsule.radius);
                        if (capsule.direction is < 0 or > 2 || capsule.height < capsule.radius * 2f
                            || !JalletixAuthoringValueContract.CanEncode(capsule.height))
                        {
                            throw new ArgumentException("Lava capsule height or direction is invalid.");
                        }
                        break;
                    case MeshCollider mesh:
                        ValidateContactMesh(mesh.sharedMesh);
                        break;
                }
            }
        }

        /// <summary>
        /// Requires at least 3 vertices and one submesh, and every submesh must use triangle
        /// topology with a nonzero index count.
        /// </summary>
        internal static void ValidateContactMesh(Mesh Mesh)
        {
            if (Mesh.vertexCount < 3 || Mesh.subMeshCount == 0)
            {
                throw new ArgumentException("Lava contact mesh has no triangle surface.");
            }
            for (var subMesh = 0; subMesh < Mesh.subMeshCount; ++subMesh)
            {
                if (Mesh.GetTopology(subMesh) != MeshTopology.Triangles || Mesh.GetIndexCount(subMesh) == 0u)
                {
                    throw new ArgumentException("Lava contact mesh requires nonempty triangle submeshes.");
                }
            }
        }

        /// <summary>
        /// Builds a fresh settings object on each read, turning an empty details array into null
        /// while a null one stays null.
        /// </summary>
        public JalletixNativeFlowSettings SourceSettings
        {
            get
            {
                var Settings = ReadBundleSourceSettings();
                if (Settings.DetailsAlongSpline is { Length: 0 })
                {
                    Settings.DetailsAlongSpline = null;
                }
                return Settings;
            }
        }

        /// <summary>
        /// Built from the hidden cover delay on each read.
        /// </summary>
        public JalletixPresentationTransition Transition =>
            new(BundleCoverDelaySeconds);

        public float MovementModifierShallow =>
            movementModifierShallow;

        public float MovementModifierDeep =>
            movementModifierDeep;

        public float AnimModifierShallow =>
            animModifierShallow;

        public float AnimModifierDeep =>
            animModifierDeep;

        public float LavaHeatRate =>
            LavaHeatRateValue;

        public float LavaHeat =>
            LavaHeatValue;

        public bool LavaIsKiln =>
            LavaIsKilnValue;

        public JalletixZoneVolume Volume =>
            new(BundleShape, BundleCenter, BundleSize, BundleRadius);

        /// <summary>
        /// Copies the hidden bundle fields one-to-one without any checks.
        /// </summary>
        private JalletixNativeFlowSettings ReadBundleSourceSettings()
        {
            return new JalletixNativeFlowSettings
            {
                SpawnVelocity = BundleFlowSpawnVelocity,
                Gravity = BundleFlowGravity,
                WallStick = BundleFlowWallStick,
                Drag = BundleFlowDrag,
                TimeStep = BundleFlowTimeStep,
                MaxSteps = BundleFlowMaxSteps,
                MaxLength = BundleFlowMaxLength,
                PreferredDistancePerFrame = BundleFlowPreferredDistancePerFrame,
                SpawnLights = BundleFlowSpawnLights,
                GenerateSplash = BundleFlowGenerateSplash,
                GenerateAlongSpline = BundleFlowGenerateAlongSpline,
                GenerateDetails = BundleFlowGenerateDetails,
                EndRock = BundleFlowEndRock,
                Splash = BundleFlowSplash,
                SpawnAlongSpline = BundleFlowSpawnAlongSpline,
                DetailsAlongSpline = BundleFlowDetailsAlongSpline,
                StepsAlongSpline = BundleFlowStepsAlongSpline,
                Radius = BundleFlowRadius,
                SegmentsPerUnit = BundleFlowSegmentsPerUnit,
                Sides = BundleFlowSides,
                Capped = BundleFlowCapped,
                RayStart = BundleFlowRayStart,
                RayEnd = BundleFlowRayEnd,
                Endpoint = BundleFlowEndpoint,
                LandingPolicy = BundleFlowLandingPolicy,
                Material = BundleFlowMaterial,
                WaterForce = BundleFlowWaterForce,
                WaterDrag = BundleFlowWaterDrag,
                WaterRagdollLength = BundleFlowWaterRagdollLength,
                WaterRagdoll = BundleFlowWaterRagdoll,
                EnablePusher = BundleFlowEnablePusher,
                PusherFallTime = BundleFlowPusherFallTime,
                PusherKnockback = BundleFlowPusherKnockback,
                PusherDownwardKnockback = BundleFlowPusherDownwardKnockback,
                PusherCooldown = BundleFlowPusherCooldown,
                PusherSfx = BundleFlowPusherSfx,
                LandingModel = BundleLandingModel,
                SplashPresentation = BundleSplashPresentation,
                SamplePresentation = BundleSamplePresentation,
                DetailPresentation = BundleDetailPresentation
            };
        }

        public MeshRenderer SurfaceRenderer =>
            surfaceRenderer;

        public Material GeneratedSurfaceMaterial =>
            generatedSurfaceMaterial;

        public JalletixEffectAuthoring Presentation =>
            presentation;
    }
}
