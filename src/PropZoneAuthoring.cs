/*
 * Declares authoring components for prop spawning zones and rest points. The zone component
 * exposes a root, a hidden bundle volume rebuilt on each read, an inversion flag and its spawners.
 * The constraint copies a root, a volume and a flag into its own serialized fields and accepts a
 * spawn position inside the volume, or outside it when inverted. The rest point component only
 * stores serialized settings behind read-only properties.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace JALLETIX.Library
{
    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Spawning/Prop Zone")]
    public sealed class JalletixPropZoneAuthoring:MonoBehaviour
    {
        [SerializeField]GameObject root;
        [SerializeField][HideInInspector]JalletixZoneShape BundleShape;
        [SerializeField][HideInInspector]Vector3 BundleCenter;
        [SerializeField][HideInInspector]Vector3 BundleSize;
        [SerializeField][HideInInspector]float BundleRadius;
        [SerializeField]bool inverted;

        public GameObject Root => root;
        /// <summary>
        /// Builds a new volume from the hidden bundle fields on every access, so edits to those
        /// fields show on the next read.
        /// </summary>
        public JalletixZoneVolume Volume=>new JalletixZoneVolume(BundleShape,BundleCenter,BundleSize,BundleRadius);
        /// <summary>
        /// A null serialized array reads as empty, so callers never receive null.
        /// </summary>
        public IReadOnlyList<PropSpawner> Spawners => spawners??Array.Empty<PropSpawner>();
        public bool Inverted => inverted;
        [SerializeField]PropSpawner[] spawners=Array.Empty<PropSpawner>();
    }

    [Serializable]
    public sealed class JalletixPropZoneConstraint:PropSpawnerConstraint
    {
        [SerializeField]Transform root;
        [SerializeField][HideInInspector]JalletixZoneShape ShapeValue;
        [SerializeField][HideInInspector]Vector3 CenterValue;
        [SerializeField][HideInInspector]Vector3 SizeValue;
        [SerializeField][HideInInspector]float RadiusValue;
        [SerializeField]bool inverted;

        /// <summary>
        /// Copies the volume's fields into the constraint's own serialized storage, so the
        /// constraint keeps its own snapshot of the zone.
        /// </summary>
        public JalletixPropZoneConstraint(Transform root,JalletixZoneVolume volume,bool inverted)
        {
            this.root=root;ShapeValue=volume.Shape;CenterValue=volume.Center;SizeValue=volume.Size;RadiusValue=volume.Radius;
            this.inverted=inverted;
        }

        internal Transform Root => root;
        internal JalletixZoneVolume Volume=>new JalletixZoneVolume(ShapeValue,CenterValue,SizeValue,RadiusValue);
        internal bool Inverted => inverted;

        public override bool CheckConstraint(PropSpawner.SpawnData data)
        {
            // Containment is tested with root as the frame; with inverted true, a position is
            // accepted only when Contains returns false.
            bool Inside=JalletixZoneMath.Contains(root,Volume,data.pos);
            return inverted?!Inside:Inside;
        }
    }

    [DisallowMultipleComponent]
    [AddComponentMenu("JALLETIX/Climbing/Rest Point")]
    public sealed class JalletixRestPointAuthoring:MonoBehaviour
    {
        [SerializeField]string IdValue=string.Empty;
        [SerializeField]GameObject ModelRootValue;
        [SerializeField]Transform HoldAnchorValue;
        [SerializeField]Vector3 InteractionCenterValue=Vector3.zero;
        /// <summary>
        /// The default interaction box is 0.35 units on each side, centered on the local origin.
        /// </summary>
        [SerializeField]Vector3 InteractionSizeValue=new Vector3(.35f,.35f,.35f);
        [SerializeField]JalletixRestPointProfile ProfileValue;
        [SerializeField]JalletixMountedToolModel MountedModelValue;
        [SerializeField]GameObject CrackRootValue;
        [SerializeField]GameObject BreakVfxRootValue;
        [SerializeField]JalletixFixturePresentation CrackPresentationValue;
        [SerializeField]JalletixFixturePresentation BreakPresentationValue;
        [SerializeField]string HangHookValue=string.Empty;
        [SerializeField]string WarningHookValue=string.Empty;
        [SerializeField]string BreakHookValue=string.Empty;
        [SerializeField]JalletixRestPointPlacement PlacementValue;
        [SerializeField]float InsertionOffsetValue;

        public string Id=>IdValue;public GameObject ModelRoot=>ModelRootValue;public Transform HoldAnchor=>HoldAnchorValue;
        public Vector3 InteractionCenter=>InteractionCenterValue;public Vector3 InteractionSize=>InteractionSizeValue;
        public JalletixRestPointProfile Profile=>ProfileValue;public JalletixMountedToolModel MountedModel=>MountedModelValue;
        public GameObject CrackRoot=>CrackRootValue;public GameObject BreakVfxRoot=>BreakVfxRootValue;
        public JalletixFixturePresentation CrackPresentation=>CrackPresentationValue;public JalletixFixturePresentation BreakPresentation=>BreakPresentationValue;
        public string HangHook=>HangHookValue;public string WarningHook=>WarningHookValue;public string BreakHook=>BreakHookValue;
        public JalletixRestPointPlacement Placement=>PlacementValue;public float InsertionOffset=>InsertionOffsetValue;
    }
}
