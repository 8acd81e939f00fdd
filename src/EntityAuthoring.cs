using UnityEngine;

namespace JALLETIX.Library;

[System.Serializable]
public abstract class JalletixEntityBehavior
{
    /// <summary>
    /// Private protected limits subclasses to this assembly, so the set of entity behaviors is
    /// closed to outside code.
    /// </summary>
    private protected JalletixEntityBehavior() { }
}

[System.Serializable]
public sealed class JalletixBeetleBehavior : JalletixEntityBehavior
{
    [SerializeReference]
    public JalletixNativeEntityAppearance Appearance;
}

/// <summary>Enemy family constructed through JALLETIX's verified native body-install operation.</summary>
[System.Serializable]
public sealed class JalletixMushroomZombieBehavior : JalletixEntityBehavior;

[System.Serializable]
public sealed class JalletixCondorBehavior : JalletixEntityBehavior
{
    [SerializeReference]
    public JalletixNativeEntityAppearance Appearance;
    public Vector3 NestOffset = new Vector3(0f, 0f, 10f);
}

/// <summary>
/// Declares first-class runtime materialization for an enemy family. JALLETIX selects the exact native
/// configuration and shape-derived behavior after the live scene contract has been revalidated.
/// </summary>
[DisallowMultipleComponent]
[AddComponentMenu("JALLETIX/Spawning/Entity")]
public sealed class JalletixEntityAuthoring : MonoBehaviour
{
    [SerializeField, HideInInspector] string IdValue = string.Empty;
    [SerializeField] GameObject ModelRootValue;
    [SerializeField] bool InitiallyEnabledValue = true;
    /// <summary>
    /// Stored untyped and cast on read; Behavior throws when this is null or holds something other
    /// than a JalletixEntityBehavior.
    /// </summary>
    [SerializeReference, HideInInspector] object BundleBehavior;
    internal EntityBinding Binding;

    public string Id => IdValue;
    public GameObject ModelRoot => ModelRootValue;
    public bool InitiallyEnabled => InitiallyEnabledValue;
    public JalletixEntityBehavior Behavior =>
        BundleBehavior as JalletixEntityBehavior ?? throw JalletixBundleSerialization.Missing(nameof(BundleBehavior));

    /// <summary>
    /// Binding is null until assigned internally, and until then these lifecycle hooks do nothing.
    /// </summary>
    void OnDisable() { Binding?.Suspend(); }
    void OnEnable() { Binding?.Resume(); }
    void OnDestroy() { Binding?.Retire(); }
}
