/*
 * Holds a fog zone's authored settings and checks them before use. The volume is rebuilt from four
 * hidden fields on each read, and the cover delay is wrapped into a transition value the same way.
 * ValidateSettings throws an ArgumentException at the first rule that fails, in this order:
 * identity, volume, visibility distance, color, boundary blend distance, cover delay, and then the
 * world transform. ValidateTransform is static and takes the transform and shape as arguments, so
 * it needs no component instance.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Effects/Fog Zone")]
    public sealed class JalletixFogZoneAuthoring : MonoBehaviour
    {
        [SerializeField] [HideInInspector] JalletixZoneShape BundleShape = JalletixZoneShape.Box;
        [SerializeField] [HideInInspector] Vector3 BundleCenter = Vector3.zero;
        [SerializeField] [HideInInspector] Vector3 BundleSize;
        [SerializeField] [HideInInspector] float BundleRadius;
        [SerializeField] bool InitiallyEnabledValue = true;
        [SerializeField] [Min(0)] float VisibilityDistanceValue = 10f;
        [SerializeField] Color ColorValue = Color.white;
        [SerializeField] [Min(0)] float BoundaryBlendDistanceValue;
        [SerializeField] int PriorityValue;
        [SerializeField] [HideInInspector] string StableIdValue = string.Empty;
        [SerializeField] [HideInInspector] float BundleCoverDelaySeconds;
        public string StableId => StableIdValue ?? string.Empty;
        /// <summary>
        /// Each read builds a new JalletixZoneVolume from the current shape, center, size and
        /// radius fields.
        /// </summary>
        public JalletixZoneVolume Volume => new JalletixZoneVolume(BundleShape, BundleCenter, BundleSize, BundleRadius);
        public bool InitiallyEnabled => InitiallyEnabledValue;
        public float VisibilityDistance => VisibilityDistanceValue;
        /// <summary>
        /// Alpha is always 1 whatever the stored color holds, so ValidateSettings checks only the
        /// RGB channels.
        /// </summary>
        public Color Color => new Color(ColorValue.r, ColorValue.g, ColorValue.b, 1f);
        public float BoundaryBlendDistance => BoundaryBlendDistanceValue;
        public int Priority => PriorityValue;
        public JalletixPresentationTransition Transition => new JalletixPresentationTransition(BundleCoverDelaySeconds);
        public void ValidateSettings()
        {
            // The "N" format is 32 hex digits with no hyphens. The round-trip compare also rejects
            // IDs that parse but are not written the way ToString("N") writes them, such as
            // uppercase hex, because ToString("N") emits lowercase.
            if (!Guid.TryParseExact(StableId, "N", out Guid identity) || identity == Guid.Empty
                || !string.Equals(identity.ToString("N"), StableId, StringComparison.Ordinal))
                throw new ArgumentException("Fog Zone identity must be a nonempty canonical source ID.");
            (string Field, string Message)? volumeFailure = JalletixAuthoringValueContract.ZoneVolumeFailure(Volume);
            if (volumeFailure.HasValue) throw new ArgumentException(volumeFailure.Value.Message);
            // Zero is rejected here even though the inspector's Min(0) allows it.
            if (!JalletixAuthoringValueContract.CanEncode(VisibilityDistance) || VisibilityDistance <= 0f)
                throw new ArgumentException("Fog Zone visibility distance must be finite positive meters.");
            if (!JalletixAuthoringValueContract.CanEncode(Color.r) || !JalletixAuthoringValueContract.CanEncode(Color.g) || !JalletixAuthoringValueContract.CanEncode(Color.b))
                throw new ArgumentException("Fog Zone color must have finite RGB values.");
            // Unlike visibility distance, a blend distance of zero passes.
            if (!JalletixAuthoringValueContract.CanEncode(BoundaryBlendDistance) || BoundaryBlendDistance < 0f)
                throw new ArgumentException("Fog Zone boundary blend distance must be finite nonnegative meters.");
            if (!JalletixAuthoringValueContract.CanEncode(Transition.CoverDelaySeconds) || Transition.CoverDelaySeconds < 0f)
                throw new ArgumentException("Cover Delay must be finite nonnegative seconds.");
            ValidateTransform(transform, Volume.Shape);
        }
        public static void ValidateTransform(Transform Root, JalletixZoneShape Shape)
        {
            // Columns 0 to 2 are the world axis vectors with scale applied, and column 3 is the
            // world position. The axis magnitudes therefore give the world scale along each axis.
            Matrix4x4 world = Root.localToWorldMatrix;
            Vector3 X = world.GetColumn(0), Y = world.GetColumn(1), Z = world.GetColumn(2), Origin = world.GetColumn(3);
            float determinant = world.determinant, sizeX = X.magnitude, sizeY = Y.magnitude, sizeZ = Z.magnitude;
            // A zero or non-finite determinant means collapsed or broken axes. A negative
            // determinant (a mirrored transform) passes. The positive-size checks also keep the
            // divisions by sizeX, sizeY and sizeZ below nonzero.
            if (!float.IsFinite(determinant) || determinant == 0f || !float.IsFinite(sizeX) || !float.IsFinite(sizeY)
                || !float.IsFinite(sizeZ) || !float.IsFinite(Origin.x) || !float.IsFinite(Origin.y)
                || !float.IsFinite(Origin.z) || sizeX <= 0f || sizeY <= 0f || sizeZ <= 0f)
                throw new ArgumentException("Fog Zone transform must be finite and nonsingular.");
            // Non-sphere shapes only need the nonsingular check.
            if (Shape != JalletixZoneShape.Sphere) return;
            float scale = Mathf.Max(sizeX, Mathf.Max(sizeY, sizeZ));
            // Scales must match within 0.0001 of the largest scale, and unit axes must be
            // perpendicular within 0.0001. Example: scales (1, 1, 1.01) differ by 0.01, which is
            // more than 1.01 × 0.0001 = 0.000101, so this throws.
            if (Mathf.Abs(sizeX - sizeY) > scale * 0.0001f || Mathf.Abs(sizeX - sizeZ) > scale * 0.0001f
                || Mathf.Abs(Vector3.Dot(X / sizeX, Y / sizeY)) > 0.0001f
                || Mathf.Abs(Vector3.Dot(X / sizeX, Z / sizeZ)) > 0.0001f
                || Mathf.Abs(Vector3.Dot(Y / sizeY, Z / sizeZ)) > 0.0001f)
                throw new ArgumentException("Sphere Fog Zone requires uniform world scale without shear.");
        }
    }
}
