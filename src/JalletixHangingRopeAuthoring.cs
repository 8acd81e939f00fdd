/*
 * Stores the authored data of a hanging rope and exposes each field through a read-only property:
 * segment and spool timing, the model and ghost roots, the anchor, the rope rig's renderer path,
 * bone paths and fingerprint, its rest endpoints, meshes, materials and bounds, and break timing
 * with warning and break hook names. The class has no logic of its own. Readers take these values
 * as they are stored.
 */
using System;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Climbing/Hanging Rope")]
    public sealed class JalletixHangingRopeAuthoring : MonoBehaviour
    {
        /// <summary>
        /// The constant is public, so other code can read it. Nothing in this class applies it to
        /// Segments.
        /// </summary>
        public const int MaximumSegments = 40;
        /// <summary>
        /// The segment count is stored as a float, and the inspector keeps it at 1 or more.
        /// </summary>
        [SerializeField] [Min(1)] float SegmentsValue = 30f;
        [SerializeField] [Min(0)] float SpoolOutSecondsValue = 5f;
        [SerializeField] GameObject ModelRootValue;
        [SerializeField] GameObject GhostRootValue;
        [SerializeField] Transform AnchorPointValue;
        [SerializeField] string RopeRendererPathValue = string.Empty;
        [SerializeField] string[] RopeBonePathsValue = Array.Empty<string>();
        [SerializeField] string RopeNativeRigFingerprintValue = string.Empty;
        /// <summary>
        /// By default the rest pose runs one unit along local Y, from the origin to Vector3.up.
        /// </summary>
        [SerializeField] Vector3 RopeRestStartValue = Vector3.zero;
        [SerializeField] Vector3 RopeRestEndValue = Vector3.up;
        [SerializeField] JalletixRopeAppearance RopeAppearanceValue;
        [SerializeField] Mesh RopeMeshValue;
        [SerializeField] Mesh RopeRestMeshValue;
        [SerializeField] Material RopeMaterialValue;
        [SerializeField] Material RopeGhostMaterialValue;
        [SerializeField] Bounds RopeBoundsValue;
        [SerializeField] string IdValue = string.Empty;
        [SerializeField] JalletixRopeAnchorBehavior AnchorBehaviorValue;
        /// <summary>
        /// The break-time bounds are limited only to nonnegative values by the attributes.
        /// </summary>
        [SerializeField] [Min(0)] float BreakTimeMinimumValue = 3f;
        [SerializeField] [Min(0)] float BreakTimeMaximumValue = 8f;
        [SerializeField] [Min(0)] float BreakAnimationSecondsValue = 3f;
        [SerializeField] [Min(0)] float DropSegmentsValue = 1f;
        [SerializeField] string WarningHookValue = string.Empty;
        [SerializeField] string BreakHookValue = string.Empty;
        /// <summary>
        /// Unlike the fog zone's StableId, these getters return the fields unchanged, with no
        /// substitute for a null string.
        /// </summary>
        public string Id => IdValue;
        public GameObject ModelRoot => ModelRootValue;
        public GameObject GhostRoot => GhostRootValue;
        public Transform AnchorPoint => AnchorPointValue;
        public float Segments => SegmentsValue;
        public float SpoolOutSeconds => SpoolOutSecondsValue;
        public JalletixRopeAppearance RopeAppearance => RopeAppearanceValue;
        public Mesh RopeMesh => RopeMeshValue;
        public Mesh RopeRestMesh => RopeRestMeshValue;
        public Material RopeMaterial => RopeMaterialValue;
        public Material RopeGhostMaterial => RopeGhostMaterialValue;
        public string RopeRendererPath => RopeRendererPathValue;
        /// <summary>
        /// This returns the serialized array itself, so writing to its elements changes the
        /// component's data.
        /// </summary>
        public string[] RopeBonePaths => RopeBonePathsValue;
        public string RopeNativeRigFingerprint => RopeNativeRigFingerprintValue;
        public Bounds RopeBounds => RopeBoundsValue;
        public Vector3 RopeRestStart => RopeRestStartValue;
        public Vector3 RopeRestEnd => RopeRestEndValue;
        public JalletixRopeAnchorBehavior AnchorBehavior => AnchorBehaviorValue;
        public float BreakTimeMinimum => BreakTimeMinimumValue;
        public float BreakTimeMaximum => BreakTimeMaximumValue;
        public float BreakAnimationSeconds => BreakAnimationSecondsValue;
        public float DropSegments => DropSegmentsValue;
        public string WarningHook => WarningHookValue;
        public string BreakHook => BreakHookValue;
    }
}
