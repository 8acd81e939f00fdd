/*
 * Prefab-authored settings for one vine or hanging bridge, exposed through read-only properties
 * over serialized fields. These include the anchors, the distance and height-difference limits,
 * the sag amount, the collider offset and box shape, appearance, and a span mesh with its
 * model-space start, end and up vectors. Reference fields may be unassigned, so their getters are
 * nullable.
 */
namespace JALLETIX.Library;
using UnityEngine;

/// <summary>Places a vine/bridge segment between two anchors.</summary>
[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Climbing/Vine / Hanging Bridge")]
public sealed class JalletixVineAuthoring : MonoBehaviour
{
    /// <summary>
    /// Published as a constant. BundleSpanVersion reads a separately stored per-instance number.
    /// </summary>
    public const int SpanNormalizationVersion = 1;

    [SerializeField, HideInInspector] private string IdValue = string.Empty;
    [SerializeField] private JalletixVineProfile ProfileValue;
    [SerializeField] private JalletixVineEndpoints EndpointsValue;
    [SerializeField] private Transform StartAnchorValue;
    [SerializeField] private Transform EndAnchorValue;
    /// <summary>
    /// Min(0) only constrains inspector edits. Values written another way are not clamped here.
    /// </summary>
    [SerializeField, Min(0f)] private float MinimumDistanceValue = 1f;
    [SerializeField, Min(0f)] private float MaximumDistanceValue = 50f;
    [SerializeField, Min(0f)] private float MaximumHeightDifferenceValue = 100f;
    [SerializeField, Min(0f)] private float HangAmountValue = 5f;
    [SerializeField] private float ColliderOffsetValue;
    [SerializeField] private Vector2 BoxShapeValue = Vector2.one;
    [SerializeField] private JalletixVineAppearance AppearanceValue;
    [SerializeField] private Mesh SpanMeshValue;
    /// <summary>
    /// The default model axis runs from the origin along +Z with +Y as up.
    /// </summary>
    [SerializeField] private Vector3 ModelStartValue = Vector3.zero;
    [SerializeField] private Vector3 ModelEndValue = Vector3.forward;
    [SerializeField] private Vector3 ModelUpValue = Vector3.up;
    [SerializeField, HideInInspector] private int BundleSpanVersionValue;

    /// <summary>
    /// Not a serialized field, so it stays null until runtime code assigns it.
    /// </summary>
    internal PropInteractionRuntime? Binding;

    public string Id => IdValue;
    public JalletixVineProfile? Profile => ProfileValue;
    public JalletixVineEndpoints? Endpoints => EndpointsValue;
    public Transform? StartAnchor => StartAnchorValue;
    public Transform? EndAnchor => EndAnchorValue;
    public float MinimumDistance => MinimumDistanceValue;
    public float MaximumDistance => MaximumDistanceValue;
    public float MaximumHeightDifference => MaximumHeightDifferenceValue;
    public float HangAmount => HangAmountValue;
    public float ColliderOffset => ColliderOffsetValue;
    public Vector2 BoxShape => BoxShapeValue;
    public JalletixVineAppearance? Appearance => AppearanceValue;
    public Mesh? SpanMesh => SpanMeshValue;
    public Vector3 ModelStart => ModelStartValue;
    public Vector3 ModelEnd => ModelEndValue;
    public Vector3 ModelUp => ModelUpValue;
    public int BundleSpanVersion => BundleSpanVersionValue;
}
