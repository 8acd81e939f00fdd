/*
 * Loads the game's networked hanging rope prefab and checks that its simulation, Photon sync and
 * visual components form the expected graph. It then reduces the values that shape the rope's
 * behaviour and appearance to one fingerprint. NativeHangingRopeSource.Capture validates first and
 * constructs only afterwards, so the constructor and WriteSegment read components without null
 * checks. The fingerprint is computed once in the constructor, and WriteManifest emits it with a
 * length prefix. NativeLightSnapshot copies the transform and presentation fields of a Light and
 * validates their ranges. It can then reapply them to another Light or write them into a manifest.
 */
using System;
using System.IO;
using UnityEngine;
using Photon.Pun;

namespace JALLETIX.Library;

/// <summary>Captures and fingerprints PEAK's native hanging rope resource.</summary>
internal sealed class NativeHangingRopeSource
{
    /// <summary>
    /// This address is used to load the prefab and is also written into the fingerprint, so
    /// changing it changes every fingerprint.
    /// </summary>
    internal const string ResourceAddress = "RopeDynamic";
    /// <summary>
    /// Capture requires Rope.MaxSegments to equal this value and passes the same count to
    /// RequireSkin.
    /// </summary>
    private const int NativeSegmentCount = 40;
    /// <summary>
    /// Hash of the prefab plus everything written in the constructor's callback. It is set once and
    /// not changed afterwards.
    /// </summary>
    private readonly byte[] Fingerprint;
    private NativeHangingRopeSource(GameObject Prefab, Rope Rope, RopeBoneVisualizer Visual)
    {
        this.Prefab = Prefab;
        SkinDescriptor = NativeEntitySkinDescriptor.Capture(Prefab);
        RopeMaterial = Visual.ropeMaterial;
        GhostMaterial = Visual.ghostMaterial;
        // Passing true lets the lookup include inactive children. The renderer's local bounds are
        // both exposed and written into the fingerprint.
        VisualBounds = Prefab.GetComponentInChildren<SkinnedMeshRenderer>(true).localBounds;
        // The callback's writes are folded into the fingerprint under the versioned tag. Their
        // order defines the hash, so adding, removing or reordering a write changes it for every
        // capture.
        Fingerprint = NativeNetworkPrefabGraph.Fingerprint(Prefab,
            "JALLETIX/NativeHangingRope/v1", Writer =>
        {
            Writer.Write(ResourceAddress);
            Writer.Write(Rope.MaxSegments);
            ManifestEncoding.WriteVector(Writer, VisualBounds.center);
            ManifestEncoding.WriteVector(Writer, VisualBounds.extents);
            SkinDescriptor.WriteManifest(Writer);
            ManifestEncoding.WriteScalar(Writer, Rope.spacing);
            ManifestEncoding.WriteScalar(Writer, Rope.climberGravity);
            ManifestEncoding.WriteScalar(Writer, Rope.slurpTime);
            Writer.Write(Rope.antigrav);
            Writer.Write(Rope.isHelicopterRope);
            ManifestEncoding.WriteScalar(Writer, Visual.segmentMod);
            Writer.Write(Visual.withRotOfStartPos);
            // Records where the bone root sits relative to the prefab root, as
            // DeterministicObjectIdentity returns it.
            Writer.Write(DeterministicObjectIdentity.RelativeComponentStructuralPath(
                Visual.boneRoot.transform, Prefab.transform));
            // These locals shadow the GhostMaterial and RopeMaterial properties and hold hashes of
            // the serialized materials. Each hash is written after its length, so the byte stream
            // stays unambiguous whatever size the hashes have.
            byte[] GhostMaterial = VisualFingerprintWriter.HashSerializedObject(
                Visual.ghostMaterial, "JALLETIX/RopeMaterial/v1");
            byte[] RopeMaterial = VisualFingerprintWriter.HashSerializedObject(
                Visual.ropeMaterial, "JALLETIX/RopeMaterial/v1");
            Writer.Write(GhostMaterial.Length); Writer.Write(GhostMaterial);
            Writer.Write(RopeMaterial.Length); Writer.Write(RopeMaterial);
            // Both segment prefabs go through WriteSegment. Capture has already required a
            // Collider and a RopeSegment on each, and WriteSegment reads both without checking.
            WriteSegment(Writer, Rope.ropeSegmentPrefab);
            WriteSegment(Writer, Rope.remoteSegmentPrefab);
        });
    }
    internal GameObject Prefab { get; }
    internal NativeEntitySkinDescriptor SkinDescriptor { get; }
    internal Material RopeMaterial { get; }
    internal Material GhostMaterial { get; }
    internal Bounds VisualBounds { get; }
    internal static NativeHangingRopeSource Capture()
    {
        // Any of these lookups may return null. The single combined check below rejects the prefab
        // before the constructor dereferences any of them.
        GameObject Prefab = NativeNetworkPrefabGraph.Resource(ResourceAddress);
        Rope Rope = Prefab.GetComponent<Rope>();
        PhotonView PhotonView = Prefab.GetComponent<PhotonView>();
        RopeSyncer Syncer = Prefab.GetComponent<RopeSyncer>();
        RopeBoneVisualizer Visual = Prefab.GetComponent<RopeBoneVisualizer>();
        // The rope must be enabled, unattached, not a helicopter rope, with antigrav off and
        // exactly NativeSegmentCount segments. Its only PhotonView must have fixed ownership and
        // observe just the RopeSyncer. The climbing and visual parts must be present, with the
        // bone root inside the prefab, and the segment prefabs must carry their physics parts.
        // Spacing and slurpTime must be positive. Any failure throws instead of capturing a
        // partial source.
        if (!Rope || !Rope.enabled || Rope.isHelicopterRope || Rope.antigrav
            || Rope.creatorLeft || Rope.attachmenState != Rope.ATTACHMENT.NONE
            || Rope.MaxSegments != NativeSegmentCount || !PhotonView || !PhotonView.enabled
            || PhotonView.OwnershipTransfer != OwnershipOption.Fixed
            || PhotonView.ObservedComponents.Count != 1
            || PhotonView.ObservedComponents[0] != Syncer
            || Prefab.GetComponentsInChildren<PhotonView>(true).Length != 1
            || !Syncer || !Syncer.enabled || !Prefab.GetComponent<RopeClimbingAPI>()
            || !Visual || !Visual.enabled || !Visual.boneRoot || !Visual.ghostMaterial
            || !Visual.ropeMaterial || !TransformOwnership.Contains(Prefab.transform,
                Visual.boneRoot.transform) || !Rope.ropeSegmentPrefab
            || !Rope.remoteSegmentPrefab
            || !Rope.ropeSegmentPrefab.GetComponent<RopeSegment>()
            || !Rope.ropeSegmentPrefab.GetComponent<Rigidbody>()
            || !Rope.ropeSegmentPrefab.GetComponent<ConfigurableJoint>()
            || !Rope.ropeSegmentPrefab.GetComponent<Collider>()
            || !Rope.remoteSegmentPrefab.GetComponent<Collider>()
            || !Rope.remoteSegmentPrefab.GetComponent<RopeSegment>()
            || Rope.spacing <= 0f || Rope.slurpTime <= 0f)
            throw new InvalidOperationException("PEAK's hanging rope resource has an incomplete native simulation, sync or visual graph.");
        // The skin check runs only after the component check passes, and construction follows only
        // when both succeed.
        NativeNetworkPrefabGraph.RequireSkin(Prefab, NativeSegmentCount);
        return new NativeHangingRopeSource(Prefab, Rope, Visual);
    }
    /// <summary>
    /// Appends one segment prefab's hierarchy hash, then its collider and RopeSegment values, then
    /// its Rigidbody and ConfigurableJoint settings when they exist. Capture does not require a
    /// body or joint on the remote segment, and nothing is written in place of an absent one.
    /// </summary>
    private static void WriteSegment(BinaryWriter Writer, GameObject Prefab)
    {
        byte[] Hash = DeterministicObjectIdentity.HashObjectHierarchy(
            Prefab.transform, "JALLETIX/NativeRopeSegment/v1");
        Writer.Write(Hash.Length); Writer.Write(Hash);
        Collider Collider = Prefab.GetComponent<Collider>();
        Writer.Write(Collider.includeLayers.value); Writer.Write(Collider.excludeLayers.value);
        Writer.Write(Collider.layerOverridePriority);
        Writer.Write(Collider.providesContacts);
        RopeSegment RopeSegment = Prefab.GetComponent<RopeSegment>();
        Writer.Write(RopeSegment.angle); Writer.Write(RopeSegment.displayName);
        if (Prefab.TryGetComponent(out Rigidbody Body))
        {
            Writer.Write(Body.linearDamping); Writer.Write(Body.angularDamping);
            Writer.Write(Body.automaticCenterOfMass);
            ManifestEncoding.WriteVector(Writer, Body.centerOfMass);
            Writer.Write(Body.automaticInertiaTensor);
            ManifestEncoding.WriteVector(Writer, Body.inertiaTensor);
            // A quaternion is written by wrapping it in a Pose with zero position, so the existing
            // pose encoder handles it.
            ManifestEncoding.WritePose(Writer, new Pose(Vector3.zero,
                Body.inertiaTensorRotation));
            Writer.Write(Body.includeLayers.value);
            Writer.Write(Body.excludeLayers.value);
            // Enums are cast to int so that their underlying numeric values are written.
            Writer.Write((int)Body.constraints);
            Writer.Write((int)Body.collisionDetectionMode);
            Writer.Write((int)Body.interpolation);
            Writer.Write(Body.solverIterations);
            Writer.Write(Body.solverVelocityIterations);
        }
        // A prefab without a joint ends its section here, right after the body values.
        if (!Prefab.TryGetComponent(out ConfigurableJoint Joint))
            return;
        ManifestEncoding.WriteVector(Writer, Joint.anchor);
        ManifestEncoding.WriteVector(Writer, Joint.connectedAnchor);
        Writer.Write(Joint.autoConfigureConnectedAnchor);
        ManifestEncoding.WriteVector(Writer, Joint.axis);
        ManifestEncoding.WriteVector(Writer, Joint.secondaryAxis);
        Writer.Write((int)Joint.xMotion); Writer.Write((int)Joint.yMotion);
        Writer.Write((int)Joint.zMotion); Writer.Write((int)Joint.angularXMotion);
        Writer.Write((int)Joint.angularYMotion); Writer.Write((int)Joint.angularZMotion);
        WriteLimit(Writer, Joint.linearLimit);
        WriteLimit(Writer, Joint.lowAngularXLimit);
        WriteLimit(Writer, Joint.highAngularXLimit);
        WriteLimit(Writer, Joint.angularYLimit);
        WriteLimit(Writer, Joint.angularZLimit);
        // Spring and damper values, like the values in WriteLimit and WriteDrive, are written
        // directly as raw binary floats rather than through ManifestEncoding.
        Writer.Write(Joint.linearLimitSpring.spring);
        Writer.Write(Joint.linearLimitSpring.damper);
        Writer.Write(Joint.angularXLimitSpring.spring);
        Writer.Write(Joint.angularXLimitSpring.damper);
        Writer.Write(Joint.angularYZLimitSpring.spring);
        Writer.Write(Joint.angularYZLimitSpring.damper);
        ManifestEncoding.WriteVector(Writer, Joint.targetPosition);
        ManifestEncoding.WriteVector(Writer, Joint.targetVelocity);
        ManifestEncoding.WritePose(Writer, new Pose(Vector3.zero,
            Joint.targetRotation));
        ManifestEncoding.WriteVector(Writer, Joint.targetAngularVelocity);
        Writer.Write((int)Joint.rotationDriveMode);
        WriteDrive(Writer, Joint.xDrive);
        WriteDrive(Writer, Joint.yDrive);
        WriteDrive(Writer, Joint.zDrive);
        WriteDrive(Writer, Joint.angularXDrive);
        WriteDrive(Writer, Joint.angularYZDrive);
        WriteDrive(Writer, Joint.slerpDrive);
        Writer.Write((int)Joint.projectionMode);
        Writer.Write(Joint.projectionDistance);
        Writer.Write(Joint.projectionAngle);
        Writer.Write(Joint.configuredInWorldSpace);
        Writer.Write(Joint.swapBodies);
        Writer.Write(Joint.breakForce);
        Writer.Write(Joint.breakTorque);
        Writer.Write(Joint.enableCollision);
        Writer.Write(Joint.enablePreprocessing);
        ManifestEncoding.WriteScalar(Writer, Joint.massScale);
        ManifestEncoding.WriteScalar(Writer, Joint.connectedMassScale);
    }
    private static void WriteLimit(BinaryWriter Writer, SoftJointLimit Limit)
    {
        Writer.Write(Limit.limit); Writer.Write(Limit.bounciness);
        Writer.Write(Limit.contactDistance);
    }
    /// <summary>
    /// Writes the four drive settings in a fixed order; useAcceleration is a bool, so it adds a
    /// single byte.
    /// </summary>
    private static void WriteDrive(BinaryWriter Writer, JointDrive Drive)
    {
        Writer.Write(Drive.positionSpring); Writer.Write(Drive.positionDamper);
        Writer.Write(Drive.maximumForce); Writer.Write(Drive.useAcceleration);
    }
    /// <summary>
    /// Emits the precomputed fingerprint with its length first, so a reader can compare it or skip
    /// it without knowing the hash size.
    /// </summary>
    internal void WriteManifest(BinaryWriter Writer)
    { Writer.Write(Fingerprint.Length); Writer.Write(Fingerprint); }
}

/// <summary>
/// Immutable copy of a Light's local transform and presentation fields, validated when it is
/// captured.
/// </summary>
internal sealed class NativeLightSnapshot
{
    private NativeLightSnapshot(Light Source)
    {
        LocalPosition = Source.transform.localPosition;
        LocalRotation = Source.transform.localRotation;
        LocalScale = Source.transform.localScale;
        Active = Source.gameObject.activeSelf; Enabled = Source.enabled;
        Type = Source.type; Color = Source.color;
        ColorTemperature = Source.colorTemperature;
        UseColorTemperature = Source.useColorTemperature;
        Intensity = Source.intensity; BounceIntensity = Source.bounceIntensity;
        Range = Source.range; SpotAngle = Source.spotAngle;
        InnerSpotAngle = Source.innerSpotAngle; Shadows = Source.shadows;
        ShadowStrength = Source.shadowStrength;
        ShadowResolution = Source.shadowResolution;
        ShadowCustomResolution = Source.shadowCustomResolution;
        ShadowBias = Source.shadowBias;
        ShadowNormalBias = Source.shadowNormalBias;
        ShadowNearPlane = Source.shadowNearPlane; CullingMask = Source.cullingMask;
        RenderingLayerMask = Source.renderingLayerMask;
        RenderMode = Source.renderMode;
        this.Flare = Source.flare; Cookie = Source.cookie;
        CookieSize = Source.cookieSize2D;
        // Validate runs after every field has been copied, so an out-of-range light throws inside
        // Capture and no snapshot with bad values is ever returned.
        Validate();
    }
    private Vector3 LocalPosition { get; }
    private Quaternion LocalRotation { get; }
    private Vector3 LocalScale { get; }
    private bool Active { get; }
    private bool Enabled { get; }
    private LightType Type { get; }
    private Color Color { get; }
    private float ColorTemperature { get; }
    private bool UseColorTemperature { get; }
    private float Intensity { get; }
    private float BounceIntensity { get; }
    private float Range { get; }
    private float SpotAngle { get; }
    private float InnerSpotAngle { get; }
    private LightShadows Shadows { get; }
    private float ShadowStrength { get; }
    private UnityEngine.Rendering.LightShadowResolution ShadowResolution { get; }
    private int ShadowCustomResolution { get; }
    private float ShadowBias { get; }
    private float ShadowNormalBias { get; }
    private float ShadowNearPlane { get; }
    private int CullingMask { get; }
    private int RenderingLayerMask { get; }
    private LightRenderMode RenderMode { get; }
    private UnityEngine.Flare Flare { get; }
    private Texture Cookie { get; }
    private Vector2 CookieSize { get; }
    internal static NativeLightSnapshot Capture(Light Source)
    {
        // Unity's overloaded bool check rejects destroyed lights as well as null references.
        if (!Source)
            throw new ArgumentNullException(nameof(Source));
        return new(Source);
    }
    internal void CopyTo(Light Target)
    {
        if (!Target)
            throw new ArgumentNullException(nameof(Target));
        // The target is deactivated and disabled before its fields are overwritten. The captured
        // enabled and active flags are restored only at the end.
        Target.gameObject.SetActive(false); Target.enabled = false;
        Target.transform.localPosition = LocalPosition;
        Target.transform.localRotation = LocalRotation;
        Target.transform.localScale = LocalScale;
        Target.type = Type; Target.color = Color;
        Target.colorTemperature = ColorTemperature;
        Target.useColorTemperature = UseColorTemperature;
        Target.intensity = Intensity; Target.bounceIntensity = BounceIntensity;
        Target.range = Range; Target.spotAngle = SpotAngle;
        Target.innerSpotAngle = InnerSpotAngle; Target.shadows = Shadows;
        Target.shadowStrength = ShadowStrength;
        Target.shadowResolution = ShadowResolution;
        Target.shadowCustomResolution = ShadowCustomResolution;
        Target.shadowBias = ShadowBias;
        Target.shadowNormalBias = ShadowNormalBias;
        Target.shadowNearPlane = ShadowNearPlane; Target.cullingMask = CullingMask;
        Target.renderingLayerMask = RenderingLayerMask;
        Target.renderMode = RenderMode; Target.flare = this.Flare;
        Target.cookie = Cookie; Target.cookieSize2D = CookieSize;
        // Enabled is set before SetActive, so the component is already in its final state when the
        // object becomes active again.
        Target.enabled = Enabled; Target.gameObject.SetActive(Active);
    }
    internal void WriteManifest(BinaryWriter Writer)
    {
        ManifestEncoding.WriteVector(Writer, LocalPosition);
        // The rotation is written as four separate scalars, unlike the pose-wrapped quaternions
        // used for the rope joints.
        ManifestEncoding.WriteScalar(Writer, LocalRotation.x);
        ManifestEncoding.WriteScalar(Writer, LocalRotation.y);
        ManifestEncoding.WriteScalar(Writer, LocalRotation.z);
        ManifestEncoding.WriteScalar(Writer, LocalRotation.w);
        ManifestEncoding.WriteVector(Writer, LocalScale); Writer.Write(Active);
        Writer.Write(Enabled); Writer.Write((int)Type);
        ManifestEncoding.WriteColor(Writer, Color);
        ManifestEncoding.WriteScalar(Writer, ColorTemperature);
        Writer.Write(UseColorTemperature);
        ManifestEncoding.WriteScalar(Writer, Intensity);
        ManifestEncoding.WriteScalar(Writer, BounceIntensity);
        ManifestEncoding.WriteScalar(Writer, Range);
        ManifestEncoding.WriteScalar(Writer, SpotAngle);
        ManifestEncoding.WriteScalar(Writer, InnerSpotAngle);
        Writer.Write((int)Shadows); ManifestEncoding.WriteScalar(Writer, ShadowStrength);
        Writer.Write((int)ShadowResolution); Writer.Write(ShadowCustomResolution);
        ManifestEncoding.WriteScalar(Writer, ShadowBias);
        ManifestEncoding.WriteScalar(Writer, ShadowNormalBias);
        ManifestEncoding.WriteScalar(Writer, ShadowNearPlane);
        Writer.Write(CullingMask); Writer.Write(RenderingLayerMask);
        Writer.Write((int)RenderMode);
        // The flare and the cookie are each written as a presence flag, followed by a
        // length-prefixed hash of the asset when one exists.
        WriteResource(Writer, Flare); WriteResource(Writer, Cookie);
        ManifestEncoding.WriteScalar(Writer, CookieSize.x);
        ManifestEncoding.WriteScalar(Writer, CookieSize.y);
    }
    /// <summary>
    /// Enforces a finite transform and a non-zero rotation quaternion. Color temperature,
    /// intensities, range, biases, near plane and cookie size must be finite and non-negative. The
    /// spot angle must lie between 0 and 179, with the inner angle no larger than the spot angle.
    /// Shadow strength must lie between 0 and 1, and the custom resolution must be at least -1. For
    /// example, a spot angle of 60 with an inner angle of 70 throws.
    /// </summary>
    private void Validate()
    {
        if (!UnityValueContract.Finite(LocalPosition)
            || !UnityValueContract.Finite(LocalRotation)
            || (LocalRotation.x == 0f && LocalRotation.y == 0f
                && LocalRotation.z == 0f && LocalRotation.w == 0f)
            || !UnityValueContract.Finite(LocalScale)
            || !UnityValueContract.Finite(Color)
            || !float.IsFinite(ColorTemperature) || ColorTemperature < 0f
            || !FiniteNonnegative(Intensity) || !FiniteNonnegative(BounceIntensity)
            || !FiniteNonnegative(Range)
            || !float.IsFinite(SpotAngle) || SpotAngle < 0f || SpotAngle > 179f
            || !float.IsFinite(InnerSpotAngle) || InnerSpotAngle < 0f
            || InnerSpotAngle > SpotAngle
            || !float.IsFinite(ShadowStrength) || ShadowStrength < 0f
            || ShadowStrength > 1f || ShadowCustomResolution < -1
            || !FiniteNonnegative(ShadowBias) || !FiniteNonnegative(ShadowNormalBias)
            || !FiniteNonnegative(ShadowNearPlane)
            || !FiniteNonnegative(CookieSize.x) || !FiniteNonnegative(CookieSize.y))
            throw new InvalidOperationException(
                "A native SpecialDay Light has invalid presentation values.");
    }
    private static void WriteResource(BinaryWriter Writer, UnityEngine.Object Value)
    {
        // Writes Unity's implicit bool conversion, so a destroyed asset is recorded as false, the
        // same as null.
        Writer.Write((bool)Value);
        if (!Value)
            return;
        byte[] Hash = VisualFingerprintWriter.HashSerializedObject(Value,
            "JALLETIX/NativeSpecialDayLightResource/v1");
        Writer.Write(Hash.Length); Writer.Write(Hash);
    }
    /// <summary>
    /// NaN fails the &gt;= 0 comparison, and positive infinity is then caught by IsFinite.
    /// </summary>
    private static bool FiniteNonnegative(float Value) => Value >= 0f
        && float.IsFinite(Value);
}
