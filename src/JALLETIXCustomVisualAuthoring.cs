/*
 * Visual authoring that exposes a placement space, a position offset and a reposition distance. It
 * also builds a presentation transition afresh on each read from a hidden cover delay in seconds.
 */
namespace JALLETIX.Library;

using UnityEngine;

[AddComponentMenu("JALLETIX/Visuals/Custom Visual")]
[DisallowMultipleComponent]
public sealed class JalletixCustomVisualAuthoring : MonoBehaviour
{
    /// <summary>
    /// Defaults to ObservedPlayer when the component is first added.
    /// </summary>
    [SerializeField]
    private JalletixCustomVisualSpace space = JalletixCustomVisualSpace.ObservedPlayer;
    [SerializeField]
    private Vector3 positionOffset;
    [SerializeField, Min(0f)]
    private float repositionDistance = 10f;

    [SerializeField, HideInInspector]
    private float BundleCoverDelaySeconds;

    public JalletixPresentationTransition Transition
    {
        get
        {
            return new JalletixPresentationTransition(BundleCoverDelaySeconds);
        }
    }
    public JalletixCustomVisualSpace Space => space;
    public Vector3 PositionOffset => positionOffset;
    public float RepositionDistance => repositionDistance;
}
