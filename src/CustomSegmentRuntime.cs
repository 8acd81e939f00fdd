/*
 * Holds one custom segment's scene references: the parent object, the campfire, an optional fog
 * origin and cutout, and a progress point. They are exposed through read-only properties, along
 * with a registration flag that Freeze sets and Unfreeze clears.
 */
using Photon.Pun;
using UnityEngine;
using UnityEngine.Serialization;
using Zorro.Core;

namespace JALLETIX.Library;


[DisallowMultipleComponent]
public sealed class CustomSegmentRuntime : MonoBehaviour
{
    /// <summary>
    /// The null-forgiving operator does no check, so these getters return null if the serialized
    /// field was left unassigned.
    /// </summary>
    public GameObject SegmentParent => segmentParent!;

    public GameObject SegmentCampfire => segmentCampfire!;

    public FogSphereOrigin? FogOrigin => fogOrigin;

    public FogCutoutZone? FogCutout => fogCutout;

    public MountainProgressHandler.ProgressPoint? ProgressPoint => BundleProgressPoint;

    internal bool Registered => registered;

    [SerializeField]
    private GameObject? segmentParent;

    [SerializeField]
    private GameObject? segmentCampfire;

    [SerializeField]
    private FogSphereOrigin? fogOrigin;

    [SerializeField]
    private FogCutoutZone? fogCutout;

    /// <summary>
    /// Serialized by reference and hidden from the inspector, so only code or stored data can set
    /// it.
    /// </summary>
    [SerializeReference, HideInInspector]
    private MountainProgressHandler.ProgressPoint? BundleProgressPoint;

    private bool registered;

    internal void Freeze()
    {
        registered = true;
    }

    internal void Unfreeze()
    {
        registered = false;
    }
}
