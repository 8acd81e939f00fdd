/*
 * Shader-visual settings authored on a prefab: a root object, shader or material, a property name
 * with a trigger value, and a default enabled state, all exposed read-only.
 */
namespace JALLETIX.Library;
using UnityEngine;

/// <summary>Declarative shader visual component authored on a prefab.</summary>
[AddComponentMenu("JALLETIX/Visuals/Shader Visual")]
public sealed class JalletixVisualAuthoring : MonoBehaviour
{
    [SerializeField] private GameObject? root;
    [SerializeField] private Shader? shader;
    [SerializeField] private Material? material;
    [SerializeField] private string propertyName = "";
    [SerializeField] private float triggerValue = 1f;
    [SerializeField] private bool enabledByDefault;
    [SerializeField, HideInInspector] private float BundleCoverDelaySeconds;

    /// <summary>
    /// Builds a new transition value on each call from the hidden cover delay.
    /// </summary>
    public JalletixPresentationTransition Transition => new(BundleCoverDelaySeconds);
    public GameObject? Root => root;
    public Shader? Shader => shader;
    public Material? Material => material;
    /// <summary>
    /// Falls back to an empty string, so callers never receive null.
    /// </summary>
    public string PropertyName => propertyName ?? "";
    public float TriggerValue => triggerValue;
    public bool EnabledByDefault => enabledByDefault;
}
